namespace NorroNix.Engine.Cos;

using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;

/// <summary>
/// Operator-level edits to existing content streams, applied as an incremental update.
/// </summary>
internal static partial class ContentEditor
{
    private static Outcome Fail(string problem) => new Outcome(null, problem);

    /// <summary>Removes the BDC/BMC...EMC marks whose tags aren't in <paramref name="keep"/> (optional-content /OC marks always stay) from every page's content, leaving the marked content itself. Returns the input unchanged when nothing is stripped or the file is encrypted.</summary>
    public static byte[] StripStructureMarks(byte[] pdf, IReadOnlySet<string> keep)
    {
        var cos = CosDocument.Load(pdf);
        if (cos.IsEncrypted) return pdf; // can't rewrite the streams of an encrypted file
        int objectCount = cos.Size;
        var replaced = new SortedDictionary<int, (int Generation, byte[] Body)>();
        foreach (CosRef p in cos.PageRefs(PdfDocument.MaxPages))
        {
            if (cos.ResolveDict(p) is not { } page) continue;
            CosObject? contents = page["Contents"] is CosRef cr && cos.Resolve(cr) is CosArray array ? array : page["Contents"];
            // Concatenate decoded content blocks - one stream ref or an array of them. Any block
            // that isn't a stream skips the page.
            List<CosObject> blocks = contents is CosRef r ? [r] : contents is CosArray a ? a.Items : [];
            var buf = new MemoryStream();
            bool ok = blocks.Count > 0;
            foreach (CosObject b in blocks)
            {
                // A block that resolves to anything but a stream abandons the whole page, so half
                // a page is never re-emitted.
                if (cos.Resolve(b) is not CosStream st) { ok = false; break; }
                // The newline keeps the last token of one block from joining the first token of
                // the next.
                buf.Write(cos.DecodeStream(st)); buf.WriteByte((byte)'\n');
            }
            if (!ok) continue;
            byte[] content = buf.ToArray();
            var ops = new List<ContentOp>();
            var stack = new Stack<bool>(); // per BDC/BMC: is the element kept (so its EMC stays too)?
            foreach (ContentOp op in ContentLexer.Parse(content))
            {
                if (op.Operator is "BDC" or "BMC")
                {
                    // A mark with no operands gets an empty tag, which is kept only if the keep
                    // set contains the empty string.
                    string tag = op.Operands.Count > 0 ? op.Operands[0].Text.TrimStart('/') : "";
                    // && binds tighter than ||, so an /OC tag is forced to stay only on BDC; a BMC
                    // tagged OC stays only when keep lists it.
                    bool kept = op.Operator == "BDC" && tag == "OC" || keep.Contains(tag);
                    stack.Push(kept);
                    if (!kept) ops.Add(op);
                }
                else if (op.Operator == "EMC")
                {
                    // The stack mirrors nesting, so each EMC takes the decision of its own opening
                    // mark; with the stack empty, the EMC is removed.
                    if (stack.Count == 0 || !stack.Pop()) ops.Add(op); // an unmatched EMC goes too
                }
            }
            if (ops.Count == 0) continue; // nothing to remove from this page
            // Re-emit as one stream: each removed operator's span becomes a single space, so its
            // neighbours are never welded together.
            var wrote = new MemoryStream(content.Length);
            int pos = 0;
            // Removed spans are spliced out in file order; pos only moves forward, so Start must
            // never fall below the previous End.
            foreach (ContentOp op in ops.OrderBy(op => op.Start))
            {
                wrote.Write(content, pos, op.Start - pos);
                wrote.WriteByte((byte)' ');
                pos = op.End;
            }
            wrote.Write(content, pos, content.Length - pos);
            // The new stream gets the next unused object number, and objectCount grows past it so
            // the update's size covers every added object.
            int number = objectCount++;
            replaced[number] = (0, CompressedStream(wrote.ToArray()));
            var updated = page.ShallowCopy();
            updated["Contents"] = new CosRef(number, 0);
            // Only the page dictionary is rewritten, with its original generation; the old content
            // streams stay in the file as earlier revisions.
            replaced[p.Number] = (p.Generation, CosUpdate.Text(CosWriter.Write(updated)));
        }
        return replaced.Count > 0 ? CosUpdate.Append(pdf, cos, replaced, objectCount).Bytes : pdf;
    }

    private static byte[] CompressedStream(byte[] content)
    {
        using var compressed = new MemoryStream();
        using (var z = new ZLibStream(compressed, CompressionLevel.Optimal, true))
            z.Write(content);
        // Length is the deflated size, not the raw size, because readers count stream bytes before
        // decoding.
        return Encoding.ASCII.GetBytes($"<</Filter/FlateDecode/Length {compressed.Length}>>\nstream\n").Concat(compressed.ToArray()).Concat("\nendstream"u8.ToArray()).ToArray();
    }

    /// <summary>Outcome of an edit: <c>Pdf</c> is the new revision bytes, or
    /// <c>Problem</c> names the problem id to raise.</summary>
    public sealed record Outcome(byte[]? Pdf, string? Problem);
}
