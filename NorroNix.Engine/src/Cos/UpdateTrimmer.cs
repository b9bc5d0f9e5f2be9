using System.Buffers;
using System.Globalization;
using System.IO.Compression;
using System.Text;

namespace NorroNix.Engine.Cos;

/// <summary>
/// Reduces the form-fill amendment to what the filling actually changed: objects defined
/// in the appended section that are equivalent to their original versions are dropped,
/// and the cross-reference and trailer of the amendment are rewritten to cover only what
/// remains.
///
/// Trimming is strictly an optimization pass: it copies the original PDF bytes through
/// untouched and only ever drops objects and rewrites the cross-reference and trailer of
/// the amendment section. Every failure path, and any case that cannot be proved safe,
/// returns the input unchanged. Losing this pass costs size, never correctness.
/// </summary>
internal static class UpdateTrimmer
{
    // The ceiling keeps the recursive comparison from running away on pathological input.
    private const int MaxDepth = 64;

    /// <summary>
    /// Returns <paramref name="pdf"/> trimmed back to an amendment containing only the
    /// objects that differ from the first <paramref name="originalLength"/> bytes, or returns
    /// <paramref name="pdf"/> unchanged when trimming is unsafe or not worthwhile.
    /// </summary>
    public static byte[] Trim(byte[] pdf, int originalLength)
    {
        // Zero means no original section exists, and a length reaching the end means nothing was
        // appended, so there is no amendment to trim.
        if (originalLength <= 0 || originalLength >= pdf.Length)
        {
            return pdf;
        }

        try
        {
            // The original is parsed from a prefix of the same buffer, so both documents share
            // byte offsets for everything before the amendment.
            CosDocument original = CosDocument.Load(pdf.AsMemory(0, originalLength));
            CosDocument current = CosDocument.Load(pdf);

            // Encrypted documents are decoded document-wide; re-serializing their objects
            // literally is never attempted.
            if (original.IsEncrypted || current.IsEncrypted)
            {
                return pdf;
            }

            var changed = new SortedDictionary<int, (int Generation, byte[] Body)>();
            // Only objects defined at or after the original length are candidates; objects the
            // amendment never redefined are kept by leaving the original bytes intact.
            foreach (int number in current.ObjectsDefinedFrom(originalLength))
            {
                CosObject? now = current.GetObject(number);
                if (now is null)
                {
                    continue;
                }

                CosObject? then = original.GetObject(number);
                // An object with no earlier version is new and is always kept; an equivalent
                // redefinition is dropped so the original definition stays in force.
                if (then is not null && Same(then, now, original, current, 0))
                {
                    continue;
                }

                // The sorted dictionary keeps object numbers ascending, which the contiguous-run
                // grouping of the cross-reference relies on.
                changed[number] = (Generation(current, number), Body(now, current));
            }

            // Nothing the filling touched changed after all. Leave the bytes alone rather
            // than appending a section that only says so.
            if (changed.Count == 0
                && Same(original.Trailer["Root"], current.Trailer["Root"], original, current, 0)
                && Same(original.Trailer["Info"], current.Trailer["Info"], original, current, 0))
            {
                // Returning only the original prefix drops the whole appended section, which is
                // only valid when the catalog and info entries also still match.
                return pdf[..originalLength];
            }

            // The trimmed section is built from the original prefix plus the kept objects; the
            // input's own appended bytes are not reused.
            return Append(pdf.AsSpan(0, originalLength), original, current, changed);
        }
        catch (Exception ex) when (ex is CosException or FormatException or OverflowException
            or ArgumentException or IndexOutOfRangeException or InvalidDataException or KeyNotFoundException)
        {
            // Anything the parser is not certain about means trimming is off the table.
            return pdf;
        }
    }

    private static int Generation(CosDocument document, int number) => document.GenerationOf(number);

    /// <summary>
    /// The object body exactly as it must appear between <c>N G obj</c> and
    /// <c>endobj</c>. Streams keep their raw data and their dictionary, with the length
    /// set to the data written.
    /// </summary>
    private static byte[] Body(CosObject obj, CosDocument document)
    {
        if (obj is not CosStream stream)
        {
            return Encoding.Latin1.GetBytes(CosWriter.Write(obj));
        }

        // Raw data is copied still encoded, so the dictionary's filter entries remain accurate for
        // it.
        byte[] data = document.RawData(stream).ToArray();
        CosDict header = stream.Dictionary.ShallowCopy();

        // The length is rewritten because the copied data may differ in size from what the old
        // dictionary declared, for example 120 raw bytes under a stale length of 118.
        header["Length"] = CosNumber.Of(data.Length);
        return [.. Encoding.Latin1.GetBytes(CosWriter.Write(header) + "\nstream\n"),
                .. data,
                .. "\nendstream"u8.ToArray()];
    }

    private static byte[] Append(ReadOnlySpan<byte> originalBytes, CosDocument original, CosDocument current,
        SortedDictionary<int, (int Generation, byte[] Body)> updates)
    {
        using var output = new MemoryStream();
        output.Write(originalBytes);

        // Everything up to and including the original %%EOF is kept byte for byte; that is
        // the contract an incremental update makes with every other reader of the file.
        if (originalBytes.Length == 0 || (originalBytes[originalBytes.Length - 1] is not (10 or 13)))
        {
            output.WriteByte((byte)'\n');
        }

        // Declare where each replaced object now lives before anything references it.
        var offsets = new Dictionary<int, long>();
        foreach ((int number, (int generation, byte[] body)) in updates)
        {
            // Offsets are absolute positions in the final file because the original bytes were
            // written to the stream first.
            offsets[number] = output.Position;
            output.Write(Encoding.ASCII.GetBytes($"{number} {generation} obj\n"));
            output.Write(body);
            output.Write("\nendobj\n"u8);
        }

        // The new section matches the form of the newest prior section, so a file that used a
        // cross-reference stream keeps one.
        if (original.NewestXrefIsStream)
        {
            AppendXrefStream(output, original, current, updates, offsets);
            return output.ToArray();
        }

        long xrefOffset = output.Position;
        output.Write("xref\n"u8);

        // Contiguous runs, one subsection each.
        List<int> declared = [.. updates.Keys];
        for (int i = 0; i < declared.Count;)
        {
            int run = 1;
            // Numbers 4, 5, 6 and 9 give two subsections, "4 3" and "9 1".
            while (i + run < declared.Count && declared[i + run] == declared[i] + run)
            {
                run++;
            }

            output.Write(Encoding.ASCII.GetBytes($"{declared[i]} {run}\n"));
            for (int j = 0; j < run; j++)
            {
                int number = declared[i + j];
                // Each classic entry is exactly 20 bytes: ten-digit offset, five-digit generation,
                // "n" and a two-byte end of line.
                output.Write(Encoding.ASCII.GetBytes($"{offsets[number]:D10} {updates[number].Generation:D5} n\r\n"));
            }

            i += run;
        }

        // An empty update section still gets a subsection header.
        if (declared.Count == 0)
        {
            output.Write("0 0\n"u8);
        }

        var trailer = new CosDict
        {
            ["Size"] = CosNumber.Of(Math.Max(original.Size, Math.Max(current.Size, declared.Count == 0
                ? 0 : declared[declared.Count - 1] + 1))),
            ["Root"] = current.Trailer["Root"] ?? original.Trailer["Root"]
                ?? throw new CosException("No catalog."),
            ["Prev"] = CosNumber.Of(original.StartXref),
        };

        // Keep the identity of the document and its metadata record.
        CosObject? info = current.Trailer["Info"] ?? original.Trailer["Info"];
        if (info is not null)
        {
            trailer["Info"] = info;
        }

        CosObject? id = current.Trailer["ID"] ?? original.Trailer["ID"];
        if (id is not null)
        {
            trailer["ID"] = id;
        }

        // A newline separates the "trailer" keyword from the dictionary.
        output.Write(Encoding.ASCII.GetBytes($"trailer\n{CosWriter.Write(trailer)}\nstartxref\n{xrefOffset}\n%%EOF\n"));
        return output.ToArray();
    }

    /// <summary>
    /// A cross-reference stream (PDF 1.5) in place of the classic table, for a document
    /// whose newest prior section was written as a stream.
    ///
    /// The stream is written without a Flate payload: an uncompressed table of seven bytes
    /// per entry, which also lists the stream object itself.
    /// </summary>
    private static void AppendXrefStream(MemoryStream output, CosDocument original, CosDocument current,
        SortedDictionary<int, (int Generation, byte[] Body)> updates, Dictionary<int, long> offsets)
    {
        // The stream object takes number size, one past every number in use, which is why its Size
        // entry is size + 1.
        int size = Math.Max(original.Size, Math.Max(current.Size,
            updates.Count == 0 ? 0 : updates.Keys.Max() + 1));
        long streamOffset = output.Position;

        // Rows in number order, one subsection per contiguous run.
        var rows = updates.Select(u => (Number: u.Key, Offset: offsets[u.Key], Field: u.Value.Generation))
            .Append((Number: size, Offset: streamOffset, Field: 0))
            .OrderBy(r => r.Number)
            .ToList();

        var index = new List<CosObject>();
        var entries = new MemoryStream();
        for (int i = 0; i < rows.Count;)
        {
            int run = 1;
            while (i + run < rows.Count && rows[i + run].Number == rows[i].Number + run)
            {
                run++;
            }

            index.Add(CosNumber.Of(rows[i].Number));
            index.Add(CosNumber.Of(run));
            for (int j = 0; j < run; j++)
            {
                var (_, o, f) = rows[i + j];
                // Type 1 marks an in-use object at a byte offset; with W of 1, 4 and 2 each row is
                // seven bytes.
                entries.WriteByte(1);
                Span<byte> offsetBytes = stackalloc byte[4];
                // Offsets are written big-endian in four bytes, so offsets of 4 GiB or more do not
                // fit.
                offsetBytes[0] = (byte)(o >> 24); offsetBytes[1] = (byte)(o >> 16); offsetBytes[2] = (byte)(o >> 8); offsetBytes[3] = (byte)o;
                entries.Write(offsetBytes);
                Span<byte> gen = stackalloc byte[2];
                gen[0] = (byte)(f >> 8); gen[1] = (byte)f;
                entries.Write(gen);
            }

            i += run;
        }

        var header = new CosDict
        {
            ["Type"] = new CosName("XRef"),
            ["Size"] = CosNumber.Of(size + 1),
            ["W"] = new CosArray([CosNumber.Of(1), CosNumber.Of(4), CosNumber.Of(2)]),
            ["Index"] = new CosArray(index),
            ["Prev"] = CosNumber.Of(original.StartXref),
            ["Root"] = current.Trailer["Root"] ?? original.Trailer["Root"] ?? throw new CosException("No catalog."),
            ["Length"] = CosNumber.Of(entries.Length),
        };

        CosObject? info = current.Trailer["Info"] ?? original.Trailer["Info"];
        if (info is not null)
        {
            header["Info"] = info;
        }

        CosObject? id = current.Trailer["ID"] ?? original.Trailer["ID"];
        if (id is not null)
        {
            header["ID"] = id;
        }

        output.Write(Encoding.ASCII.GetBytes(
            $"{size} 0 obj\n{CosWriter.Write(header)}\nstream\n"));
        output.Write(entries.ToArray());
        output.Write(Encoding.ASCII.GetBytes(string.Create(CultureInfo.InvariantCulture,
            $"\nendstream\nendobj\nstartxref\n{streamOffset}\n%%EOF\n")));
    }

    // -- equivalence ----------------------------------------------------------

    private static bool Same(CosObject? a, CosObject? b, CosDocument da, CosDocument db, int depth)
    {
        // Past the depth limit objects are treated as different, which keeps the object rather
        // than risking a wrong drop.
        if (depth > MaxDepth)
        {
            return false;
        }

        switch ((a, b))
        {
            case (null, null):
            case (CosNull, CosNull):
                return true;
            case (CosBool x, CosBool y):
                return x.Value == y.Value;
            case (CosNumber x, CosNumber y):
                // Numbers compare by text first, then by value, so 1 and 1.0 count as equal.
                return x.Text == y.Text || x.AsDouble.Equals(y.AsDouble);
            case (CosName x, CosName y):
                return x.Value == y.Value;
            case (CosString x, CosString y):
                return x.Bytes.AsSpan().SequenceEqual(y.Bytes);
            case (CosRef x, CosRef y):
                // References compare only by number and generation and are not followed; a changed
                // target is caught when that object is compared itself.
                return x.Number == y.Number && x.Generation == y.Generation;
            case (CosArray x, CosArray y):
                return x.Items.Count == y.Items.Count
                    && x.Items.Zip(y.Items).All(pair => Same(pair.First, pair.Second, da, db, depth + 1));
            case (CosDict x, CosDict y):
                return SameDict(x, y, da, db, depth, []);
            case (CosStream x, CosStream y):
                // A stream is equal either byte for byte, or by its decoded content with
                // nothing but the extent and the claim about how it is encoded differing.
                if (da.RawData(x).Span.SequenceEqual(db.RawData(y).Span)
                    && SameDict(x.Dictionary, y.Dictionary, da, db, depth, ["Length"]))
                {
                    return true;
                }

                // A re-encoded stream still counts as equal when its decoded bytes match and only
                // Length, Filter and DecodeParms differ.
                return SameDict(x.Dictionary, y.Dictionary, da, db, depth, ["Length", "Filter", "DecodeParms"])
                    && da.DecodeStream(x).SequenceEqual(db.DecodeStream(y));
            default:
                return false;
        }
    }

    private static bool SameDict(CosDict x, CosDict y, CosDocument da, CosDocument db, int depth, string[] ignore)
    {
        var xs = x.Entries.Where(e => !ignore.Contains(e.Key)).ToList();
        var ys = y.Entries.Where(e => !ignore.Contains(e.Key)).ToDictionary(e => e.Key, e => e.Value);
        // Equal counts after dropping ignored keys, plus every key found with an equal value,
        // means both dictionaries hold the same key set.
        return xs.Count == ys.Count
            && xs.All(e => ys.TryGetValue(e.Key, out CosObject? counterpart) && Same(e.Value, counterpart, da, db, depth + 1));
    }
}
