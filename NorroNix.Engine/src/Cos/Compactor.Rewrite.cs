namespace NorroNix.Engine.Cos;

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;

internal static partial class Compactor
{
    /// <summary>
    /// Writes the document again as one revision with one classic cross-reference table. Every
    /// object keeps its number and generation, so references, anchors and structure stay as they
    /// were; object and cross-reference streams are unpacked into plain objects, and older
    /// revisions are left behind.
    /// </summary>
    /// <param name="pdf">The document to rewrite; it must not be encrypted.</param>
    /// <param name="encryption">When given, every string and stream is encrypted and the trailer
    /// points at its Encrypt dictionary.</param>
    /// <param name="restream">Asked for each stream the file holds: a new dictionary and the
    /// bytes to store, or null to keep the stream as it is. Without it, every stream that carries
    /// no filter is deflated.</param>
    /// <param name="overrides">Objects that replace the stored ones, or are added, by number. A
    /// null object leaves its number free.</param>
    /// <param name="info">The document information the trailer points at instead of the
    /// file's own.</param>
    /// <param name="version">The header version to write; null keeps the file's (at least 1.5).</param>
    /// <returns>The new file, or null when the document can't be read well enough to rewrite.</returns>
    public static byte[]? Compact(byte[] pdf, PdfEncryption? encryption,
        Func<CosDocument, int, CosStream, (CosDict Dictionary, byte[] Bytes)?>? restream,
        IReadOnlyDictionary<int, CosObject>? overrides, CosRef? info, string? version)
    {
        try
        {
            return Rewrite(pdf, encryption, restream, overrides, info, version);
        }
        catch (Exception ex) when (ex is CosException or FormatException or OverflowException
            or ArgumentException or IndexOutOfRangeException or InvalidDataException)
        {
            return null;
        }
    }

    private static byte[] Rewrite(byte[] pdf, PdfEncryption? encryption,
        Func<CosDocument, int, CosStream, (CosDict Dictionary, byte[] Bytes)?>? restream,
        IReadOnlyDictionary<int, CosObject>? overrides, CosRef? info, string? version)
    {
        var cos = CosDocument.Load(pdf);
        // The strings and streams of an encrypted file can't be read here (PDFium decrypts them),
        // so they could not be carried over.
        if (cos.IsEncrypted) throw new CosException("The document is encrypted.");
        var root = cos.Trailer[CosName.Root] as CosRef ?? throw new CosException("The document has no catalog reference.");

        int size = Math.Max(cos.Size, 1);
        if (overrides is { Count: > 0 }) size = Math.Max(size, overrides.Keys.Max() + 1);
        if (size > CosDocument.MaxObjects) throw new CosException("The document has too many objects.");

        // Each number's content, decided in order; the streams to deflate are packed in parallel
        // afterwards, since that is where the time goes.
        var objects = new SortedDictionary<int, (int Generation, CosObject Value)>();
        var toDeflate = new List<(int Number, byte[] Data)>();
        for (int number = 1; number < size; number++)
        {
            CosObject? value = ObjectFor(number, overrides, cos);
            // A missing object, or one an override sets to null, leaves its number free.
            if (value is null || (value is CosNull && overrides?.ContainsKey(number) == true)) continue;
            int generation = cos.GenerationOf(number);
            switch (value)
            {
                case CosStream stream when overrides?.ContainsKey(number) != true:
                    // Object streams and cross-reference streams are what this rewrite replaces;
                    // their contents are written as the plain objects they hold.
                    if (cos.Resolve(stream.Dictionary[CosName.Type]) is CosName { Value: "ObjStm" or "XRef" }) continue;
                    if (restream is not null)
                    {
                        value = restream(cos, number, stream) is { } replaced
                            ? new CosNewStream(replaced.Dictionary, replaced.Bytes)
                            : new CosNewStream(stream.Dictionary, cos.RawData(stream).ToArray());
                    }
                    else
                    {
                        value = new CosNewStream(stream.Dictionary, cos.RawData(stream).ToArray());
                        if (Compressible(cos, stream.Dictionary)) toDeflate.Add((number, ((CosNewStream)value).Data));
                    }
                    break;
                case CosStream stream:
                    value = new CosNewStream(stream.Dictionary, cos.RawData(stream).ToArray());
                    if (Compressible(cos, stream.Dictionary)) toDeflate.Add((number, ((CosNewStream)value).Data));
                    break;
                case CosNewStream added:
                    if (Compressible(cos, added.Dictionary)) toDeflate.Add((number, added.Data));
                    break;
                case CosDict dict when dict.Contains("Linearized") && overrides?.ContainsKey(number) != true:
                    // The linearization hints describe byte offsets of the old file; a rewrite
                    // would make them lie.
                    continue;
            }
            objects[number] = (generation, value);
        }

        var deflated = new ConcurrentDictionary<int, byte[]>();
        Parallel.ForEach(toDeflate, item =>
        {
            byte[] packed = Deflate(item.Data);
            // Kept only when it actually saves space.
            if (packed.Length < item.Data.Length) deflated[item.Number] = packed;
        });
        foreach (var (number, packed) in deflated)
        {
            var stream = (CosNewStream)objects[number].Value;
            var dict = stream.Dictionary.ShallowCopy();
            dict[CosName.Filter] = new CosName(CosName.FlateDecode);
            dict[CosName.DecodeParms] = null;
            objects[number] = (objects[number].Generation, new CosNewStream(dict, packed));
        }

        // The Info the trailer names: the one given, or the file's own. A direct one becomes an
        // object of its own, so its strings are encrypted like every other.
        CosObject? infoEntry = info ?? cos.Trailer["Info"];
        if (infoEntry is CosDict directInfo)
        {
            objects[size] = (0, directInfo);
            infoEntry = new CosRef(size++, 0);
        }

        CosRef? encryptRef = null;
        if (encryption is not null)
        {
            encryptRef = new CosRef(size++, 0);
        }

        using var output = new MemoryStream();
        output.Write(Header(pdf, version));
        var offsets = new Dictionary<int, long>();
        foreach (var (number, (generation, value)) in objects)
        {
            offsets[number] = output.Position;
            output.Write(CosUpdate.Text($"{number} {generation} obj\n"));
            if (value is CosNewStream stream)
            {
                byte[] data = encryption is null ? stream.Data : encryption.Encrypt(stream.Data);
                var dict = stream.Dictionary.ShallowCopy();
                // The length is always written directly: an indirect or stale one would not match
                // the bytes that follow.
                dict[CosName.Length] = CosNumber.Of(data.Length);
                CosObject head = encryption is null ? dict : encryption.EncryptStrings(dict);
                output.Write(CosUpdate.Text(CosWriter.Write(head) + "\nstream\n"));
                output.Write(data);
                output.Write(CosUpdate.Text("\nendstream"));
            }
            else
            {
                output.Write(CosUpdate.Text(CosWriter.Write(encryption is null ? value : encryption.EncryptStrings(value))));
            }
            output.Write(CosUpdate.Text("\nendobj\n"));
        }
        if (encryption is not null && encryptRef is not null)
        {
            // The Encrypt dictionary itself is never encrypted.
            offsets[encryptRef.Number] = output.Position;
            output.Write(CosUpdate.Text($"{encryptRef.Number} 0 obj\n{CosWriter.Write(encryption.Dictionary)}\nendobj\n"));
        }

        long xrefOffset = output.Position;
        output.Write(CosUpdate.Text($"xref\n0 {size}\n0000000000 65535 f\r\n"));
        for (int number = 1; number < size; number++)
        {
            // Every entry is 20 bytes; numbers with no object stay free.
            output.Write(CosUpdate.Text(offsets.TryGetValue(number, out long offset)
                ? $"{offset:D10} {objects.GetValueOrDefault(number).Generation:D5} n\r\n"
                : "0000000000 00000 f\r\n"));
        }

        var trailer = new CosDict
        {
            [CosName.Size] = CosNumber.Of(size),
            [CosName.Root] = root,
        };
        if (infoEntry is CosRef infoRef && offsets.ContainsKey(infoRef.Number)) trailer["Info"] = infoRef;
        if (encryptRef is not null) trailer[CosName.Encrypt] = encryptRef;
        // The first identifier is kept when the file has one; the second is new, since this is a
        // new file. An encrypted file must have one.
        var first = cos.Resolve(cos.Trailer["ID"]) is CosArray id && id.Items.FirstOrDefault() is CosString f
            ? f : new CosString(RandomNumberGenerator.GetBytes(16));
        trailer["ID"] = new CosArray([first, new CosString(RandomNumberGenerator.GetBytes(16))]);
        output.Write(CosUpdate.Text($"trailer\n{CosWriter.Write(trailer)}\nstartxref\n{xrefOffset}\n%%EOF\n"));
        return output.ToArray();
    }

    /// <summary>
    /// Whether a stream is one to deflate: it carries no filter yet and isn't metadata, which
    /// stays readable to tools that look for XMP straight in the file.
    /// </summary>
    private static bool Compressible(CosDocument cos, CosDict dict) =>
        !dict.Contains(CosName.Filter)
        && cos.Resolve(dict[CosName.Type]) is not CosName { Value: "Metadata" };
}
