using System.Security.Cryptography;
using System.Text;

namespace NorroNix.Engine.Cos;

/// <summary>Builds the incremental-update section that carries the changed objects.</summary>
internal static class CosUpdate
{
    /// <summary>Builds an incremental-update section as a complete new file.</summary>
    public static Written Append(byte[] pdf, CosDocument cos,
        SortedDictionary<int, (int Generation, byte[] Body)> updates, int size)
    {
        // The catalog must be named again: the reader needs a `Root` in a new trailer, even
        // though the catalog object itself did not change.
        var root = cos.Trailer["Root"] as CosRef ??
                   throw new CosException("The document has no catalog reference.");

        using var output = new MemoryStream();
        // The original bytes are copied unchanged. An incremental update only appends, so earlier
        // byte offsets stay valid.
        output.Write(pdf);

        // The new objects must start on a fresh line. Otherwise the first `obj` header could merge
        // with the final `%%EOF`.
        if (pdf.Length == 0 || pdf[^1] is not ((byte)'\r' or (byte)'\n'))
        {
            output.WriteByte((byte)'\n');
        }

        var offsets = new Dictionary<int, long>();

        foreach (var (number, (generation, body)) in updates)
        {
            // The offsets are absolute positions in the combined file, because the old bytes were
            // written first. These are the values the xref entries need.
            offsets[number] = output.Position;
            output.Write(Text($"{number} {generation} obj\n"));
            output.Write(body);
            output.Write(Text("\nendobj\n"));
        }

        var xrefOffset = output.Position;

        output.Write(Text("xref\n"));

        // A cross-reference table may hold several subsections; write one per run of
        // consecutive object numbers.
        foreach (var run in Runs(updates.Keys))
        {
            output.Write(Text($"{run[0]} {run.Count}\n"));

            foreach (var number in run)
            {
                // Each entry has a fixed 20-byte layout: 10 offset digits, a space, 5 generation
                // digits, a space, `n`, and CRLF. For example, an offset of 1234 is written as
                // `0000001234 00000 n`.
                output.Write(Text($"{offsets[number]:D10} {updates[number].Generation:D5} n\r\n"));
            }
        }

        var trailer = new CosDict
        {
            ["Size"] = CosNumber.Of(Math.Max(cos.Size, size)),
            ["Root"] = root,
            ["Prev"] = CosNumber.Of(cos.StartXref),
        };

        if (cos.Trailer["Info"] is { } info)
        {
            trailer["Info"] = info;
        }

        // The first identifier is kept when present; the second is new, since the contents changed.
        var first = cos.Resolve(cos.Trailer["ID"]) is CosArray id &&
                    id.Items.FirstOrDefault() is CosString f ? f : new CosString(RandomNumberGenerator.GetBytes(16));

        trailer["ID"] = new CosArray([first, new CosString(RandomNumberGenerator.GetBytes(16))]);

        output.Write(Text($"trailer\n{CosWriter.Write(trailer)}\nstartxref\n{xrefOffset}\n%%EOF\n"));

        return new Written(output.ToArray(), offsets, xrefOffset);
    }

    /// <summary>
    /// The input must be sorted ascending. For example, 3, 4, 5, 9 gives the runs [3,4,5] and [9].
    /// </summary>
    private static IEnumerable<List<int>> Runs(IEnumerable<int> sortedNumbers)
    {
        var run = new List<int>();

        foreach (var number in sortedNumbers)
        {
            if (run.Count > 0 && number != run[^1] + 1)
            {
                yield return run;
                run = [];
            }

            run.Add(number);
        }

        if (run.Count > 0)
        {
            yield return run;
        }
    }

    /// <summary>
    /// Latin-1 maps each char below 256 to one byte, so the text written matches its byte offsets.
    /// </summary>
    public static byte[] Text(string text) => Encoding.Latin1.GetBytes(text);

    /// <summary>
    /// Offsets and XrefOffset are positions in Bytes. Callers can use them to locate the new
    /// objects without parsing again.
    /// </summary>
    public sealed record Written(byte[] Bytes, IReadOnlyDictionary<int, long> Offsets, long XrefOffset);
}
