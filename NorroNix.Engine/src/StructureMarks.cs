using System.IO.Compression;
using System.Text;
using NorroNix.Engine.Cos;

namespace NorroNix.Engine;

/// <summary>
/// Turns the marks tagging puts on page content into the marked content a screen reader follows.
/// While a page is being tagged, each object is marked through PDFium with the engine's own mark,
/// whose properties say which structure role it plays and which marked-content id (MCID) it has;
/// in the saved file that becomes the role as the tag with the MCID as its property
/// (<c>/P &lt;&lt;/MCID 3&gt;&gt; BDC</c>), which the structure tree's elements point at. The
/// engine's other marks (a paragraph's editing layout) carry no role and are left alone.
/// </summary>
internal static class StructureMarks
{
    /// <summary>
    /// <paramref name="pdf"/> with every <paramref name="markName"/> mark that has a Role and an
    /// MCID rewritten as that role's mark, appended as an update that replaces the changed pages'
    /// contents. The input comes back unchanged when no page has such a mark, or the file is
    /// encrypted (its streams can't be rewritten). Throws CosException and the parse exceptions
    /// when the file can't be read.
    /// </summary>
    public static byte[] Apply(byte[] pdf, string markName)
    {
        var cos = CosDocument.Load(pdf);
        if (cos.IsEncrypted) return pdf;
        int objectCount = cos.Size;
        var replaced = new SortedDictionary<int, (int Generation, byte[] Body)>();
        foreach (CosRef pageRef in cos.PageRefs(PdfDocument.MaxPages))
        {
            if (cos.ResolveDict(pageRef) is not { } page) continue;
            var contents = cos.Resolve(page["Contents"]);
            List<CosObject> blocks = contents is CosStream ? [page["Contents"]!] : contents is CosArray a ? a.Items : [];
            var joined = new MemoryStream();
            bool readable = blocks.Count > 0;
            foreach (var block in blocks)
            {
                // A block that isn't a stream leaves the page as it is, never half rewritten.
                if (cos.Resolve(block) is not CosStream stream) { readable = false; break; }
                // The newline keeps the last token of one block off the first of the next.
                joined.Write(cos.DecodeStream(stream));
                joined.WriteByte((byte)'\n');
            }
            if (!readable) continue;
            var content = joined.ToArray();

            var edits = new List<(int Start, int End, string Text)>();
            foreach (var op in ContentLexer.Parse(content))
            {
                if (op.Operator != "BDC" || op.Operands.Count != 2
                    || op.Operands[0].Text != "/" + markName
                    || op.Operands[1].Kind != ContentLexer.Kind.Dictionary) continue;
                if (new CosParser(Encoding.Latin1.GetBytes(op.Operands[1].Text)).ReadObject() is not CosDict properties
                    || (properties["Role"] switch { CosName n => n.Value, CosString s => s.AsText(), _ => "" }) is not { Length: > 0 } role
                    || properties["MCID"] is not CosNumber mcid) continue;
                var mark = new CosDict { ["MCID"] = CosNumber.Of(mcid.AsLong) };
                edits.Add((op.Start, op.End, $"{CosWriter.Write(new CosName(role))} {CosWriter.Write(mark)} BDC"));
            }
            if (edits.Count == 0) continue;

            // The operators are spliced in place; everything between them is copied as it was.
            var rewritten = new MemoryStream(content.Length);
            int at = 0;
            foreach (var (start, end, text) in edits.OrderBy(e => e.Start))
            {
                rewritten.Write(content, at, start - at);
                rewritten.Write(Encoding.Latin1.GetBytes(text));
                at = end;
            }
            rewritten.Write(content, at, content.Length - at);

            // The page gets one new content stream under the next free number; its old streams
            // stay in the file as the earlier revision.
            int number = objectCount++;
            replaced[number] = (0, Deflated(rewritten.ToArray()));
            var updated = page.ShallowCopy();
            updated["Contents"] = new CosRef(number, 0);
            replaced[pageRef.Number] = (pageRef.Generation, CosUpdate.Text(CosWriter.Write(updated)));
        }
        return replaced.Count > 0 ? CosUpdate.Append(pdf, cos, replaced, objectCount).Bytes : pdf;
    }

    /// <summary>A content stream object's body, deflated; Length counts the deflated bytes.</summary>
    private static byte[] Deflated(byte[] content)
    {
        using var compressed = new MemoryStream();
        using (var z = new ZLibStream(compressed, CompressionLevel.Optimal, true))
            z.Write(content);
        return [.. Encoding.ASCII.GetBytes($"<</Filter/FlateDecode/Length {compressed.Length}>>\nstream\n"),
            .. compressed.ToArray(), .. "\nendstream"u8];
    }
}
