/*
 * Checks and rewrites PDF objects so a document can become a PDF/A-2B archive copy. Cleaned and
 * FixAnnotation return altered copies of objects and leave the originals untouched, reporting
 * through null, an added reference or the blockers list. Reachable, FontsUsedForRendering,
 * AllAppearanceStreams and UsedOutsideFieldLooks walk the object table to find which objects,
 * fonts and appearance streams are in use. ArchiveProblems scans a finished document and lists why
 * it fails, LooksAndReadsTheSame compares a page's text and rendering between two documents, and
 * Xmp writes the metadata text that ArchiveProblems searches for. Every member is static and reads
 * everything it needs through the CosDocument passed in.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using NorroNix.Engine.Cos;

namespace NorroNix.Engine;

/// <summary>
/// Reading, rendering and editing a PDF.
/// </summary>
public sealed partial class PdfDocument : IDisposable
{
    /// <summary>
    /// A copy of an object with what an archive copy can't carry taken off:
    /// numbers too large to keep, forbidden actions, alternate images and
    /// interpolation, transfer functions. Null when nothing had to change.
    /// </summary>
    private static CosObject? Cleaned(
        CosDocument cos, CosObject obj, HashSet<int> forbiddenActions, int depth)
    {
        // References are never followed here, so only directly nested arrays and dictionaries
        // count toward the depth; past the limit the object is reported as unchanged.
        if (depth > MaxBookmarkDepth)
        {
            return null;
        }
        switch (obj)
        {
            // Only whole numbers are clamped; a number with a decimal point passes through
            // untouched. For example 5000000000 becomes int.MaxValue, and -3000000000 becomes
            // int.MinValue.
            case CosNumber number when !number.Text.Contains('.') && number.AsLong is < int.MinValue or > int.MaxValue:
                return CosNumber.Of(Math.Clamp(number.AsLong, int.MinValue, int.MaxValue));
            case CosArray array:
                {
                    // Each item is cleaned one level deeper, and a null entry means that item
                    // needed no change.
                    var items = array.Items.Select(i => Cleaned(cos, i, forbiddenActions, depth + 1)).ToList();
                    if (items.Any(i => i is not null))
                    {
                        // A new array is built only when at least one item changed, and unchanged
                        // items are reused, so [1 5000000000] becomes [1 2147483647] with the same
                        // 1 object.
                        return new CosArray(array.Items.Select((x, i) => items[i] ?? x));
                    }
                    break;
                }
            case CosDict dict:
                {
                    // Copy-on-write: the shallow copy is made only the first time a key must
                    // change, so a dictionary that needs nothing keeps copy null and the method
                    // returns null.
                    CosDict? copy = null;
                    CosDict Writable()
                    {
                        return copy ??= dict.ShallowCopy();
                    }
                    // Additional actions are dropped whatever form they take.
                    if (dict["AA"] is not null)
                    {
                        Writable()["AA"] = null;
                    }
                    foreach (var key in new[] { "A", "Next", "OpenAction" })
                    {
                        // An action given by reference is dropped only when its object number is
                        // in the caller's forbiddenActions set.
                        if (dict[key] is CosRef idRef && forbiddenActions.Contains(idRef.Number))
                        {
                            // a bookmark's jump to somewhere forbidden is exactly as bad as the jump itself
                            Writable()[key] = null;
                        }
                        else if (dict[key] is CosDict aDict)
                        {
                            // An action written inline is judged by its S name: dropped when that
                            // name is forbidden, or when it is a Named action that IsAllowedNamed
                            // rejects.
                            if (cos.Resolve(aDict["S"]) is CosName s
                                && (ForbiddenActions.Contains(s.Value)
                                    || (s.Value == "Named" && !IsAllowedNamed(cos, aDict))))
                            {
                                Writable()[key] = null;
                            }
                        }
                    }
                    // Only image dictionaries lose Alternates and OPI; other dictionaries keep
                    // them.
                    if (cos.Resolve(dict["Subtype"]) is CosName subtype && subtype.Value == "Image")
                    {
                        foreach (var key in new[] { "Alternates", "OPI" })
                        {
                            if (dict[key] is not null)
                            {
                                Writable()[key] = null;
                            }
                        }
                        // Interpolate is removed only when it is true; a false value is left in
                        // place.
                        if (cos.Resolve(dict["Interpolate"]) is CosBool interpolate && interpolate.Value)
                        {
                            Writable()["Interpolate"] = null;
                        }
                    }
                    // TR is removed in any form.
                    if (dict["TR"] is not null)
                    {
                        Writable()["TR"] = null;
                    }
                    // TR2 survives only when it resolves to the name Default.
                    if (dict["TR2"] is CosObject tr2 && (cos.Resolve(tr2) is not CosName tr2Name || tr2Name.Value != "Default"))
                    {
                        Writable()["TR2"] = null;
                    }
                    // Second pass: every remaining entry is cleaned recursively and any changed
                    // value is written into the copy.
                    foreach (var (key, value) in dict.Entries)
                    {
                        switch (key)
                        {
                            // Keys handled above are skipped, so a kept inline action under A,
                            // Next or OpenAction is not itself cleaned further.
                            case "AA" or "TR" or "A" or "Next" or "OpenAction" or "Alternates" or "TR2" or "OPI":
                                continue;
                        }
                        // Stops a cleaned child from putting back an entry removed above, such as
                        // Interpolate, which the skip list does not cover.
                        if (copy != null && copy[key] is null)
                        {
                            continue;
                        }
                        // Writing a changed child creates the copy if this is the first change.
                        if (Cleaned(cos, value, forbiddenActions, depth + 1) is { } sanitized)
                        {
                            Writable()[key] = sanitized;
                        }
                    }
                    return copy;
                }

        }
        return null;
    }

    /// <summary>
    /// A copy of an annotation made visible and printable, keeping only its
    /// normal look, or a freshly drawn one for a form field.
    /// </summary>
    private static CosDict FixAnnotation(
        CosDocument cos, CosDict annot, string subtype,
        Func<CosObject, CosRef> add, HashSet<int> looks, List<string> blockers)
    {
        var copy = annot.ShallowCopy();
        // A missing or non-numeric F counts as 0.
        var flags = (int)((cos.Resolve(annot["F"]) as CosNumber)?.AsLong ?? 0);
        // Sets the print flag and clears Invisible (1), Hidden (2), NoView (32) and ToggleNoView
        // (256); for example F 35 is bits 1, 2 and 32, so only the print flag is left.
        copy["F"] = CosNumber.Of((flags | AnnotFlagPrint) & ~(1 | 2 | 32 | 256));
        // Only the normal appearance is kept; any rollover or down appearance is dropped with the
        // rest of the old AP.
        if (cos.ResolveDict(annot["AP"])?["N"] is { } appearance)
        {
            copy["AP"] = new CosDict { ["N"] = appearance };
            switch (cos.Resolve(appearance))
            {
                // A single stream is recorded in looks only when it is referenced, since an inline
                // stream has no object number.
                case CosStream:
                    if (appearance is CosRef apRef)
                    {
                        looks.Add(apRef.Number);
                    }
                    break;
                // A state dictionary records each referenced stream, one per state.
                case CosDict states:
                    foreach (var stateLook in states.Entries.Select(e => e.Value).OfType<CosRef>())
                    {
                        looks.Add(stateLook.Number);
                    }
                    break;
            }
        }
        else if (subtype is "Popup" or "Link")
        {
            // Popups and links with no normal look lose AP entirely.
            copy["AP"] = null;
        }
        else if (subtype == "Widget")
        {
            // whatever it looked like is drawn fresh from where it is
            var rect = (cos.Resolve(annot["Rect"]) as CosArray)?.Items.Select(r => cos.AsNumber(r)).ToArray()
                ?? new double[4];
            // Abs allows the Rect corners in either order; Rect [100 700 300 720] gives 200 by 20.
            // A missing Rect yields four zeros, and a Rect of any other length gives 0 by 0.
            double width = rect.Length == 4 ? Math.Abs(rect[2] - rect[0]) : 0, height = rect.Length == 4 ? Math.Abs(rect[3] - rect[1]) : 0;
            // Each call adds a new form stream through add; its content only sets a clip to the
            // box and paints nothing.
            CosObject Look() => add(new CosNewStream(
                $"q\n0 0 {Number(width)} {Number(height)} re W n\nQ",
                new CosDict { ["Type"] = new CosName("XObject"), ["Subtype"] = new CosName("Form"), ["BBox"] = new CosArray([CosNumber.Of(0), CosNumber.Of(0), CosNumber.Of(width), CosNumber.Of(height)]) }));
            // When AS names a state, N becomes a dictionary holding only that state's look.
            copy["AP"] = new CosDict
            {
                ["N"] = (cos.Resolve(annot["AS"]) is CosName state ? new CosDict { [state.Value] = Look() } : Look()),
            };
        }
        else
        {
            // The copy is still returned; the reason goes to blockers for the caller.
            blockers.Add($"it has a {subtype} annotation with no stored look, which an archive copy needs.");
        }
        // The caller's annotation is unchanged; only this copy carries the new flags and
        // appearance.
        return copy;
    }

    /// <summary>
    /// A number as content-stream text: invariant culture, at most four decimals, so 12.5 is
    /// "12.5" and 3.0 is "3".
    /// </summary>
    private static string Number(double value) => CosNumber.Of(value).Text;

    /// <summary>
    /// True when no font program can be found. Type3 fonts never count, Type0 fonts are judged by
    /// their first descendant alone, and any other font counts when it has no descriptor or none of
    /// FontFile, FontFile2 or FontFile3.
    /// </summary>
    private static bool NotEmbedded(CosDocument cos, CosDict font)
    {
        var sub = (cos.Resolve(font["Subtype"]) as CosName)?.Value;
        if (sub == "Type3")
        {
            return false; // glyph programs, every one
        }
        if (sub == "Type0")
        {
            var descendants = cos.Resolve(font["DescendantFonts"]) as CosArray;
            // A Type0 font with a missing or empty DescendantFonts array counts as embedded.
            return descendants?.Items is { Count: > 0 } items
                && cos.ResolveDict(items[0]) is { } inner
                && NotEmbedded(cos, inner);
        }
        var descriptor = cos.ResolveDict(font["FontDescriptor"]);
        return descriptor is null || (descriptor["FontFile"] is null && descriptor["FontFile2"] is null && descriptor["FontFile3"] is null);
    }

    /// <summary>
    /// The numbers of every object reachable from the catalog and the
    /// document information.
    /// </summary>
    private static HashSet<int> Reachable(CosDocument cos)
    {
        // Depth-first walk with an explicit stack, starting from the trailer's Root and Info; a
        // missing one is pushed as null and ignored.
        var reachable = new HashSet<int>();
        var pending = new Stack<CosObject>();
        pending.Push(cos.Trailer["Root"] ?? CosNull.Instance);
        pending.Push(cos.Trailer["Info"] ?? CosNull.Instance);
        // The walk also stops once the set holds int.MaxValue / 256 numbers.
        while (pending.Count > 0 && reachable.Count < int.MaxValue / 256)
        {
            switch (pending.Pop())
            {
                case CosRef r:
                    // Only references are recorded, and one already seen is not walked again,
                    // which ends the walk on cycles.
                    if (!reachable.Add(r.Number))
                    {
                        continue;
                    }
                    // A reference whose object can't be loaded still counts as reachable.
                    if (cos.GetObject(r.Number) is { } target)
                    {
                        pending.Push(target);
                    }
                    break;
                case CosArray array:
                    array.Items.ForEach(pending.Push);
                    break;
                case CosDict dict:
                    foreach (var (_, child) in dict.Entries)
                    {
                        pending.Push(child);
                    }
                    break;
                // Only the stream's dictionary is walked; references inside its data are not
                // followed.
                case CosStream stream:
                    pending.Push(stream.Dictionary);
                    break;
            }
        }
        return reachable;
    }

    /// <summary>
    /// The fonts named in the resources of any reachable object.
    /// </summary>
    private static HashSet<int> FontsUsedForRendering(CosDocument cos)
    {
        var used = new HashSet<int>();
        var reachable = Reachable(cos);
        // Only numbered objects are examined, and only Font entries that are references are
        // collected, so inline font dictionaries are not listed.
        for (var n = 1; n < cos.Size; n++)
        {
            if (!reachable.Contains(n))
            {
                continue;
            }
            var owner = cos.GetObject(n) switch { CosDict d => d, CosStream s => s.Dictionary, _ => null };
            if (owner is null)
            {
                continue;
            }
            if (cos.ResolveDict(cos.ResolveDict(owner["Resources"])?["Font"]) is {} fonts)
            {
                foreach (var font in fonts.Entries)
                {
                    if (font.Value is CosRef fontRef)
                    {
                        used.Add(fontRef.Number);
                    }
                }
            }
        }
        return used;
    }

    /// <summary>
    /// Numbers of every referenced appearance stream, from every AP entry and state, for each
    /// annotation on the pages PageRefs returns.
    /// </summary>
    private static HashSet<int> AllAppearanceStreams(CosDocument cos)
    {
        var all = new HashSet<int>();
        foreach (var pageRef in cos.PageRefs(MaxPages))
        {
            foreach (var annot in (cos.Resolve(cos.ResolveDict(pageRef)?["Annots"]) as CosArray)?.Items.Select(cos.ResolveDict).OfType<CosDict>() ?? Array.Empty<CosDict>())
            {
                foreach (var look in (cos.ResolveDict(annot["AP"])?.Entries.Select(e => e.Value)) ?? Array.Empty<CosObject>())
                {
                    // An AP entry that points straight at a stream is taken as one look.
                    if (look is CosRef r && cos.GetObject(r.Number) is CosStream)
                    {
                        all.Add(r.Number);
                    }
                    else if (cos.Resolve(look) is CosDict states)
                    {
                        // Otherwise the entry is treated as a state dictionary and each referenced
                        // state stream is added.
                        all.UnionWith(states.Entries.Select(e => e.Value).OfType<CosRef>().Select(x => x.Number));
                    }
                }
            }
        }
        return all;
    }

    /// <summary>
    /// True when a reachable object outside the looks set names the given font by reference in its
    /// own Font resources. Reachable is recomputed on each call.
    /// </summary>
    private static bool UsedOutsideFieldLooks(CosDocument cos, int font, HashSet<int> looks)
    {
        var reachable = Reachable(cos);
        for (var n = 1; n < cos.Size; n++)
        {
            if (looks.Contains(n) || !reachable.Contains(n))
            {
                continue;
            }
            var owner = cos.GetObject(n) switch { CosDict d => d, CosStream s => s.Dictionary, _ => null };
            if (owner is null)
            {
                continue;
            }
            if (cos.ResolveDict(cos.ResolveDict(owner["Resources"])?["Font"]) is {} fonts
                && fonts.Entries.Any(e => e.Value is CosRef f && f.Number == font))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Whatever stops a file being a PDF/A-2B copy, or empty if there's nothing.
    /// </summary>
    internal static List<string> ArchiveProblems(CosDocument cos)
    {
        var problems = new List<string>();
        var catalog = cos.Catalog;
        if (cos.IsEncrypted)
        {
            problems.Add("it's encrypted.");
        }
        // The identifier must be an array of exactly two items.
        if ((cos.Resolve(cos.Trailer["ID"]) as CosArray)?.Items is not [_, _])
        {
            problems.Add("it has no file identifier.");
        }
        // At least one output intent must be present.
        if ((cos.Resolve(catalog["OutputIntents"]) as CosArray)?.Items is not [_, ..])
        {
            problems.Add("it has no colour profile.");
        }
        var metadata = cos.Resolve(catalog["Metadata"]) as CosStream;
        // A missing metadata stream is treated as empty text, so it fails the same ordinal search.
        // Both the part and the conformance level are read, so the copy says it is PDF/A-2b.
        var xmp = metadata is null ? "" : Encoding.UTF8.GetString(cos.DecodeStream(metadata));
        if (!xmp.Contains("<pdfaid:part>2</pdfaid:part>", StringComparison.Ordinal)
            || !xmp.Contains("<pdfaid:conformance>B</pdfaid:conformance>", StringComparison.Ordinal))
        {
            problems.Add("its metadata doesn't say it's PDF/A.");
        }
        // Either an XFA entry or a true NeedAppearances is reported.
        if (cos.ResolveDict(catalog["AcroForm"]) is { } form && (form["XFA"] is not null || (cos.Resolve(form["NeedAppearances"]) is CosBool need && need.Value)))
        {
            problems.Add("its form still asks to be redrawn.");
        }
        // Every object number is scanned here, reachable or not, unlike FontsUsedForRendering.
        for (var n = 1; n < cos.Size; n++)
        {
            var owner = cos.GetObject(n) switch { CosDict d => d, CosStream s => s.Dictionary, _ => null };
            if (owner is null)
            {
                continue;
            }
            if (cos.ResolveDict(cos.ResolveDict(owner["Resources"])?["Font"]) is not { } fonts)
            {
                continue;
            }
            foreach (var entry in fonts.Entries)
            {
                if (cos.ResolveDict(entry.Value) is { } font && NotEmbedded(cos, font))
                {
                    // A font without a BaseFont name gives a message with a blank name.
                    problems.Add($"the font {(cos.Resolve(font["BaseFont"]) as CosName)?.Value} isn't embedded.");
                }
            }
        }
        foreach (var pageRef in cos.PageRefs(MaxPages))
        {
            foreach (var annot in (cos.Resolve(cos.ResolveDict(pageRef)?["Annots"]) as CosArray)?.Items.Select(cos.ResolveDict).OfType<CosDict>() ?? Array.Empty<CosDict>())
            {
                var sub = (cos.Resolve(annot["Subtype"]) as CosName)?.Value;
                // Popups and links are exempt from needing a stored look.
                if (sub != "Popup" && sub != "Link" && cos.ResolveDict(annot["AP"])?["N"] is null)
                {
                    problems.Add($"a {sub} annotation has no stored look.");
                }
            }
        }
        for (var n = 1; n < cos.Size; n++)
        {
            // The first LZW stream found ends the scan, so this message appears at most once.
            if (cos.GetObject(n) is CosStream stream && Filters(cos, stream.Dictionary).Any(f => f is "LZWDecode" or "LZW"))
            {
                problems.Add("it still has LZW-packed data.");
                break;
            }
        }
        // Distinct drops repeated lines, such as one unembedded font shared by two pages'
        // resources, keeping the first occurrence's order.
        return problems.Distinct().ToList();
    }

    /// <summary>
    /// Whether the copy reads as well and looks like the same page.
    /// </summary>
    private static bool LooksAndReadsTheSame(PdfDocument original, PdfDocument copy, int index)
    {
        // Text is compared first; two missing texts count as equal.
        if (original.GetPageText(index)?.Text != copy.GetPageText(index)?.Text)
        {
            return false;
        }
        var a = original.RenderPage(index, 300);
        // The copy is rendered only when the original rendered, and both are rendered at 300.
        var b = a is null ? null : copy.RenderPage(index, 300);
        if (a is not { } before || b is not { } after || a.Width != b.Width || a.Height != b.Height)
        {
            return false;
        }
        // Measure how far apart the pages end up.
        double total = 0;
        // Sum of absolute differences, element by element, over the two images.
        for (var i = 0; i < a.Pixels.Length; i++)
        {
            total += Math.Abs(a.Pixels[i] - b.Pixels[i]);
        }
        // Mean difference must be under 6: 1,000,000 elements totalling 5,000,000 give 5 and pass,
        // while 6,000,000 gives 6 and fails. An empty buffer gives 0/0, which is NaN, and NaN < 6
        // is false.
        return total / a.Pixels.Length < 6;
    }

    private static string Xmp(string? title, string? author, string? subject, string? keywords, string? creator, DateTimeOffset created, DateTimeOffset modified)
    {
        // Escapes the XML special characters in each value.
        static string Esc(string text) => System.Security.SecurityElement.Escape(text) ?? "";
        var sb = new StringBuilder();
        sb.Append("<?xpacket begin=\"\uFEFF\" id=\"W5M0MpCehiHzreSzNTczkc9d\"?>\n");
        sb.Append("<x:xmpmeta xmlns:x=\"adobe:ns:meta/\">\n <rdf:RDF xmlns:rdf=\"http://www.w3.org/1999/02/22-rdf-syntax-ns#\">\n");
        sb.Append("  <rdf:Description rdf:about=\"\" xmlns:pdfaid=\"http://www.aiim.org/pdfa/ns/id/\" xmlns:dc=\"http://purl.org/dc/elements/1.1/\" ");
        sb.Append("xmlns:xmp=\"http://ns.adobe.com/xap/1.0/\" xmlns:pdf=\"http://ns.adobe.com/pdf/1.3/\">\n");
        // Part 2 and conformance B are written exactly as ArchiveProblems searches for them.
        sb.Append("   <pdfaid:part>2</pdfaid:part>\n   <pdfaid:conformance>B</pdfaid:conformance>\n   <dc:format>application/pdf</dc:format>\n");
        // Each optional field is written only when non-null; an empty string is still written as
        // an empty element.
        if (title != null)
        {
            sb.Append($"   <dc:title><rdf:Alt><rdf:li xml:lang=\"x-default\">{Esc(title)}</rdf:li></rdf:Alt></dc:title>\n");
        }
        if (author != null)
        {
            sb.Append($"   <dc:creator><rdf:Seq><rdf:li>{Esc(author)}</rdf:li></rdf:Seq></dc:creator>\n");
        }
        if (subject != null)
        {
            sb.Append($"   <dc:description><rdf:Alt><rdf:li xml:lang=\"x-default\">{Esc(subject)}</rdf:li></rdf:Alt></dc:description>\n");
        }
        if (keywords != null)
        {
            sb.Append($"   <pdf:Keywords>{Esc(keywords)}</pdf:Keywords>\n");
        }
        if (creator != null)
        {
            sb.Append($"   <xmp:CreatorTool>{Esc(creator)}</xmp:CreatorTool>\n");
        }
        sb.Append("   <pdf:Producer>NorroNix</pdf:Producer>\n");
        sb.Append($"   <xmp:CreateDate>{IsoDate(created)}</xmp:CreateDate>\n   <xmp:ModifyDate>{IsoDate(modified)}</xmp:ModifyDate>\n");
        sb.Append("  </rdf:Description>\n </rdf:RDF>\n</x:xmpmeta>\n");
        // The padding leaves room to change the packet in place, and end="w" marks it as writable.
        sb.Append(new string(' ', 2048)).Append("\n<?xpacket end=\"w\"?>");
        return sb.ToString();
    }

    /// <summary>
    /// zzz writes the offset with a colon, such as +02:00, and the invariant culture keeps digits
    /// and separators fixed.
    /// </summary>
    private static string IsoDate(DateTimeOffset date) => date.ToString("yyyy-MM-dd'T'HH:mm:sszzz", System.Globalization.CultureInfo.InvariantCulture);
}
