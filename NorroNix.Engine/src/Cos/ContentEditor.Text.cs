namespace NorroNix.Engine.Cos;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

// The paragraph editor's two content edits: taking the old text of a replaced paragraph out of
// its page, and joining a page's split content streams into one.
internal static partial class ContentEditor
{
    /// <summary>
    /// Takes the given text objects and paths out of one page's content, each counted by its
    /// ordinal among the page's text-showing and path-painting operators, the order PDFium lists
    /// them in. A removed <c>'</c> or <c>"</c> leaves its line move behind and a removed path
    /// paint leaves an <c>n</c>, so clipping and later lines stay where they were. The page's
    /// content is written back as one stream in an incremental update.
    /// </summary>
    public static Outcome Remove(byte[] pdf, int pageIndex, IReadOnlySet<int> ordinals, IReadOnlySet<int> pathOrdinals)
    {
        try { return RemoveFrom(pdf, pageIndex, ordinals, pathOrdinals); }
        catch (Exception e) when (e is CosException or FormatException or OverflowException or ArgumentException
            or IndexOutOfRangeException or InvalidDataException)
        { return Fail("NorroNix couldn't read how this page is drawn, so it couldn't take the old text out."); }
    }

    private static Outcome RemoveFrom(byte[] pdf, int pageIndex, IReadOnlySet<int> ordinals, IReadOnlySet<int> pathOrdinals)
    {
        var cos = CosDocument.Load(pdf);
        if (cos.IsEncrypted) return Fail("This PDF is encrypted, so NorroNix can't rewrite how its pages are drawn.");
        var pageRef = cos.PageRefs(pageIndex + 1).Skip(pageIndex).FirstOrDefault();
        if (pageRef is null || cos.ResolveDict(pageRef) is not { } page)
            return Fail("NorroNix couldn't find the page in the PDF.");
        if (ReadContent(cos, page) is not { } content)
            return Fail("NorroNix couldn't read how this page is drawn.");

        var cut = new List<ContentOp>();
        int text = 0, path = 0;
        foreach (ContentOp op in ContentLexer.Parse(content))
        {
            if (op.MakesTextObject)
            {
                if (ordinals.Contains(text)) cut.Add(op);
                text++;
            }
            else if (op.IsPathPaint)
            {
                if (pathOrdinals.Contains(path)) cut.Add(op);
                path++;
            }
        }
        // Every object asked for must be found, or the count has gone astray and what would be
        // cut isn't the old paragraph.
        if (cut.Count != ordinals.Count + pathOrdinals.Count)
            return Fail("NorroNix couldn't find all of the old text in the instructions that draw this page.");

        var wrote = new MemoryStream(content.Length);
        int pos = 0;
        foreach (ContentOp op in cut.OrderBy(op => op.Start))
        {
            wrote.Write(content, pos, op.Start - pos);
            // Spaces either side keep the replacement from running into its neighbours.
            wrote.Write(System.Text.Encoding.ASCII.GetBytes(" " + op.Replacement + " "));
            pos = op.End;
        }
        wrote.Write(content, pos, content.Length - pos);
        return new Outcome(WritePage(pdf, cos, pageRef, page, wrote.ToArray()), null);
    }

    /// <summary>
    /// Joins every page whose content is an array of several streams into one stream, so each page
    /// is drawn by a single stream. Returns the input unchanged when no page is split, or when the
    /// file is encrypted.
    /// </summary>
    public static byte[] JoinContents(byte[] pdf)
    {
        var cos = CosDocument.Load(pdf);
        if (cos.IsEncrypted) return pdf;
        int objectCount = cos.Size;
        var replaced = new SortedDictionary<int, (int Generation, byte[] Body)>();
        foreach (CosRef p in cos.PageRefs(PdfDocument.MaxPages))
        {
            if (cos.ResolveDict(p) is not { } page) continue;
            if (cos.Resolve(page["Contents"]) is not CosArray { Items.Count: > 1 }) continue;
            if (ReadContent(cos, page) is not { } content) continue;
            int number = objectCount++;
            replaced[number] = (0, CompressedStream(content));
            var updated = page.ShallowCopy();
            updated["Contents"] = new CosRef(number, 0);
            replaced[p.Number] = (p.Generation, CosUpdate.Text(CosWriter.Write(updated)));
        }
        return replaced.Count > 0 ? CosUpdate.Append(pdf, cos, replaced, objectCount).Bytes : pdf;
    }

    /// <summary>A page's content streams decoded and joined, a newline between each; null when any block isn't a stream.</summary>
    private static byte[]? ReadContent(CosDocument cos, CosDict page)
    {
        CosObject? contents = page["Contents"] is CosRef cr && cos.Resolve(cr) is CosArray array ? array : page["Contents"];
        List<CosObject> blocks = contents is CosRef r ? [r] : contents is CosArray a ? a.Items : [];
        if (blocks.Count == 0) return null;
        var buf = new MemoryStream();
        foreach (CosObject b in blocks)
        {
            if (cos.Resolve(b) is not CosStream st) return null;
            buf.Write(cos.DecodeStream(st));
            buf.WriteByte((byte)'\n');
        }
        return buf.ToArray();
    }

    /// <summary>The file with one page's content replaced by <paramref name="content"/>, as an incremental update.</summary>
    private static byte[] WritePage(byte[] pdf, CosDocument cos, CosRef pageRef, CosDict page, byte[] content)
    {
        int objectCount = cos.Size;
        var replaced = new SortedDictionary<int, (int Generation, byte[] Body)>();
        int number = objectCount++;
        replaced[number] = (0, CompressedStream(content));
        var updated = page.ShallowCopy();
        updated["Contents"] = new CosRef(number, 0);
        replaced[pageRef.Number] = (pageRef.Generation, CosUpdate.Text(CosWriter.Write(updated)));
        return CosUpdate.Append(pdf, cos, replaced, objectCount).Bytes;
    }
}
