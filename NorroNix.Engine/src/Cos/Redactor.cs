using System.Text;
using System.Text.RegularExpressions;

namespace NorroNix.Engine.Cos;

/// <summary>
/// The structural part of redaction: erasing the recognized words from every string
/// in the file, not only from the page drawing; removing the annotations and interactive form
/// fields behind the redacted pages; stripping scripts, tags, embedded files, and identifying
/// metadata. The result is a set of replacement objects, keyed by object number.
/// </summary>
/// <remarks>
/// The erasure works on string objects only: stream data is copied as it is, so text drawn by
/// pages that weren't redacted keeps its words; the page raster is what carries the guarantee.
/// </remarks>
internal static class Redactor
{
    public const int MinScrubLength = 3;

    /// <summary>
    /// The replacement objects: each redacted page becomes one image drawn over its whole box,
    /// the catalog loses its tags, metadata, scripts, and embedded files, the Info dictionary
    /// keeps only the producer, and every other object with a recognized string is cleaned.
    /// </summary>
    public static IReadOnlyDictionary<int, CosObject> Overrides(
        CosDocument cos,
        IReadOnlyList<FlattenedPage> pages,
        IReadOnlyCollection<string> words)
    {
        var overrides = new Dictionary<int, CosObject>();
        // New objects take numbers from cos.Size upward. Because of that they can't collide with
        // source objects, and the sweep below, which stops before cos.Size, never revisits them.
        // Math.Max keeps number 0 from being handed out when Size is 0.
        int nextNumber = Math.Max(cos.Size, 1);

        // Annotations on the redacted pages are gone as objects; the form fields that point
        // at them are pruned further down.
        var removedWidgets = new HashSet<int>();
        var redactedPages = new HashSet<int>();
        foreach (FlattenedPage page in pages)
        {
            CosRef pageRef = cos.PageRef(page.PageIndex);
            redactedPages.Add(pageRef.Number);
            CosDict pageDict = cos.ResolveDict(pageRef) ?? throw new CosException("A page couldn't be read.");
            if (cos.Resolve(pageDict["Annots"]) is CosArray annots)
            {
                foreach (CosRef widget in annots.Items.OfType<CosRef>())
                    removedWidgets.Add(widget.Number);
            }

            // Each redacted page uses two fresh numbers. With Size 40 and two pages, the first
            // page gets 40 (image) and 41 (content), the second gets 42 and 43.
            int imageNumber = nextNumber++;
            int contentNumber = nextNumber++;
            overrides[imageNumber] = new CosNewStream(new CosDict
            {
                ["Type"] = new CosName("XObject"),
                ["Subtype"] = new CosName("Image"),
                ["Width"] = CosNumber.Of(page.PixelWidth),
                ["Height"] = CosNumber.Of(page.PixelHeight),
                ["ColorSpace"] = new CosName(page.Gray ? "DeviceGray" : "DeviceRGB"),
                ["BitsPerComponent"] = CosNumber.Of(8),
                ["Filter"] = new CosName("DCTDecode"),
            }, page.Jpeg);
            // An invariant culture and at most three decimals keep the operands valid in a content
            // stream; 612.5 becomes "612.5" and never "612,5". The same strings are reused as
            // MediaBox numbers so the image covers exactly the box.
            string width = page.WidthPoints.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
            string height = page.HeightPoints.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
            overrides[contentNumber] = new CosNewStream(new CosDict(),
                System.Text.Encoding.ASCII.GetBytes($"q {width} 0 0 {height} 0 0 cm /R0 Do Q"));

            var bounds = new CosArray([CosNumber.Of(0), CosNumber.Of(0), new CosNumber(width), new CosNumber(height)]);
            // The page dictionary is rebuilt from scratch, so Annots, inherited resources and
            // everything else the old page carried are dropped. Only Parent is kept, which holds
            // the page in the tree.
            overrides[pageRef.Number] = new CosDict
            {
                ["Type"] = new CosName("Page"),
                ["Parent"] = pageDict["Parent"] ?? CosNull.Instance,
                ["MediaBox"] = bounds,
                ["CropBox"] = new CosArray(bounds.Items),
                ["Rotate"] = CosNumber.Of(0),
                ["Resources"] = new CosDict { ["XObject"] = new CosDict { ["R0"] = new CosRef(imageNumber) } },
                ["Contents"] = new CosRef(contentNumber),
            };
        }

        // The catalog: the tag tree, metadata, document actions, named scripts (the JavaScript
        // name tree, embedded files), the open action — a tainted file may say JS there.
        CosRef root = cos.Trailer["Root"] as CosRef ?? throw new CosException("No catalog.");
        CosDict catalog = cos.Catalog.ShallowCopy();
        foreach (string key in (string[])["StructTreeRoot", "MarkInfo", "Metadata", "AA", "PieceInfo"])
            catalog[key] = null;
        // Only a JavaScript open action is removed; a plain go-to action survives.
        if (cos.Resolve(catalog["OpenAction"]) is CosDict openAction
            && cos.Resolve(openAction["S"]) is CosName { Value: "JavaScript" })
        {
            catalog["OpenAction"] = null;
        }
        if (cos.ResolveDict(catalog["Names"]) is { } names)
        {
            var cleanedNames = names.ShallowCopy();
            cleanedNames["EmbeddedFiles"] = null;
            cleanedNames["JavaScript"] = null;
            catalog["Names"] = cleanedNames;
        }

        Regex? pattern = Pattern(words);
        bool needAppearances = false;
        if (cos.ResolveDict(catalog["AcroForm"]) is { } acroForm)
        {
            var cleaned = acroForm.ShallowCopy();
            cleaned["XFA"] = null; // the XML twin of the same form; /NeedAppearances covers the rest
            if (cos.Resolve(acroForm["Fields"]) is CosArray fields)
                cleaned["Fields"] = new CosArray(KeepFields(cos, fields.Items, removedWidgets, redactedPages, overrides, pattern, 0));
            if (cos.Resolve(acroForm["CO"]) is CosArray co)
                cleaned["CO"] = new CosArray(co.Items.Where(i => i is not CosRef r || !removedWidgets.Contains(r.Number)));
            if (catalog["AcroForm"] is CosRef acroFormRef)
                overrides[acroFormRef.Number] = cleaned;
            else
                catalog["AcroForm"] = cleaned;
        }

        if (cos.Trailer["Info"] is CosRef info)
            overrides[info.Number] = new CosDict { ["Producer"] = CosString.Text("NorroNix") };
        overrides[root.Number] = catalog;

        // Annotations on redacted pages, and fields pruned by KeepFields, become null objects
        // unless they were already given a replacement.
        foreach (int number in removedWidgets.Where(n => !overrides.ContainsKey(n)))
            overrides[number] = CosNull.Instance;

        // Every other stream dictionary and every string-bearing dictionary or array gets the
        // same erasure; stream data is copied raw (filters never decode), and metadata and
        // embedded file streams are dropped. Numbers the source never used are left alone.
        for (int number = 1; number < Math.Min(cos.Size, CosDocument.MaxObjects); number++)
        {
            if (overrides.ContainsKey(number))
                continue;
            switch (cos.GetObject(number))
            {
                case CosStream stream:
                    string? type = (cos.Resolve(stream.Dictionary["Type"]) as CosName)?.Value;
                    if (type is "Metadata" or "EmbeddedFile")
                    {
                        overrides[number] = CosNull.Instance;
                        break;
                    }
                    // Streams with no recognized string are left out of the overrides, so their
                    // original bytes are kept as they are.
                    if (Cleaned(stream.Dictionary, pattern, 0) is not CosDict cleanedStream)
                        break;
                    overrides[number] = new CosNewStream(WithoutAppearance(cleanedStream), cos.RawData(stream).ToArray());
                    break;
                case CosDict dict:
                    if (Cleaned(dict, pattern, 0) is not CosDict cleanedDict)
                        break;
                    // Only dictionaries that had an appearance and were rewritten set the flag.
                    // WithoutAppearance then drops /AP, so the field's value has to be redrawn by
                    // the viewer.
                    needAppearances |= cleanedDict.Contains("AP");
                    overrides[number] = WithoutAppearance(cleanedDict);
                    break;
                case CosArray array:
                    if (Cleaned(array, pattern, 0) is CosArray cleanedArray)
                        overrides[number] = cleanedArray;
                    break;
            }
        }

        // A cleaned dictionary that carried its own appearance: a viewer may need to redraw
        // the fields we keep, so they are asked to.
        if (needAppearances
            && catalog["AcroForm"] is CosRef formRef
            && overrides.TryGetValue(formRef.Number, out CosObject? formOverride)
            && formOverride is CosDict cleanedForm)
        {
            cleanedForm["NeedAppearances"] = new CosBool(true);
        }
        else if (needAppearances && catalog["AcroForm"] is CosDict inlineForm)
        {
            inlineForm["NeedAppearances"] = new CosBool(true);
        }

        return overrides;
    }

    /// <summary>The words that guide the erasure, longest first; ones shorter than <see cref="MinScrubLength"/> are skipped (the raster still carries them).</summary>
    internal static Regex? Pattern(IReadOnlyCollection<string> words)
    {
        var unique = (from w in words select w.Trim())
            .Where(w => w.Length >= MinScrubLength)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderByDescending(w => w.Length)
            .Take(2000)
            .ToList();
        return unique.Count == 0
            ? null
            : new Regex(string.Join("|", unique.Select(Regex.Escape)),
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant,
                TimeSpan.FromSeconds(2));
    }

    /// <summary>A copy of <paramref name="obj"/> with every recognized string replaced by Xs and scripts blanked; null when nothing in it changed.</summary>
    internal static CosObject? Cleaned(CosObject obj, Regex? pattern, int depth)
    {
        // Nesting deeper than 32 is treated as unchanged rather than recursed into, which guards
        // against cyclic or hostile nesting.
        if (depth > 32)
            return null;
        switch (obj)
        {
            // With no pattern, strings are never rewritten, but script blanking below still
            // applies.
            case CosString str when pattern is not null:
                string text = str.AsText();
                return pattern.IsMatch(text)
                    ? CosString.Text(pattern.Replace(text, m => new string('X', m.Length)))
                    : null;
            case CosArray array:
            {
                var items = array.Items.Select(i => Cleaned(i, pattern, depth + 1)).ToList();
                return items.All(i => i is null)
                    ? null
                    : new CosArray(array.Items.Select((item, i) => items[i] ?? item));
            }
            case CosDict dict:
            {
                CosDict? result = null;
                // An already empty JS string isn't rewritten, which keeps an unchanged dictionary
                // returning null.
                if (dict["S"] is CosName { Value: "JavaScript" }
                    && dict["JS"] is not (CosString { Bytes.Length: 0 }))
                {
                    result = dict.ShallowCopy();
                    result["JS"] = CosString.Text("");
                }
                foreach ((string key, CosObject value) in dict.Entries)
                {
                    // JS was already blanked, so scanning the old script text would put it back.
                    if (key == "JS" && result is not null)
                        continue;
                    if (Cleaned(value, pattern, depth + 1) is { } changed)
                    {
                        result ??= dict.ShallowCopy();
                        result[key] = changed;
                    }
                }
                return result;
            }
            default:
                return null;
        }
    }

    private static CosDict WithoutAppearance(CosDict dict)
    {
        dict["AP"] = null; // the widget's drawing stream carried the value; new apparences come with the form's /NeedAppearances
        dict["RC"] = null;
        return dict;
    }

    /// <summary>The field tree minus everything that pointed at a widget on a redacted page (their terminal fields, and kids arrays that ended empty).</summary>
    private static List<CosObject> KeepFields(CosDocument cos, IEnumerable<CosObject> items,
        HashSet<int> removed, HashSet<int> redactedPages, Dictionary<int, CosObject> overrides, Regex? pattern, int depth)
    {
        var kept = new List<CosObject>();
        foreach (CosObject item in items)
        {
            // A direct reference to a removed widget is dropped. A merged field/widget whose /P is
            // a redacted page is dropped below and recorded, so its number is nulled later.
            if (item is CosRef childRef && removed.Contains(childRef.Number))
                continue;
            CosDict? child = cos.ResolveDict(item);
            if (child?["P"] is CosRef pageRef && redactedPages.Contains(pageRef.Number))
            {
                if (item is CosRef r)
                    removed.Add(r.Number);
                continue;
            }
            if (depth < 32 && child is not null && cos.Resolve(child["Kids"]) is CosArray kids)
            {
                List<CosObject> keptKids = KeepFields(cos, kids.Items, removed, redactedPages, overrides, pattern, depth + 1);
                // A parent left with no kids is removed too, and that prunes empty branches up the
                // tree.
                if (keptKids.Count == 0)
                {
                    if (item is CosRef r)
                        removed.Add(r.Number); // a field whose widgets are all gone: nothing of it stays
                    continue;
                }
                // Only a referenced parent whose kids changed gets a replacement copy. A parent
                // held inline keeps its original kids array. The sweep skips numbers already
                // replaced, so the copy gets its erasure here.
                if (keptKids.Count != kids.Items.Count && item is CosRef fieldRef)
                {
                    CosDict fieldCopy = Cleaned(child, pattern, 0) as CosDict ?? child.ShallowCopy();
                    fieldCopy["Kids"] = new CosArray(keptKids);
                    overrides[fieldRef.Number] = fieldCopy;
                }
            }
            kept.Add(item);
        }
        return kept;
    }
}

/// <summary>
/// The one damaged-file repair the engine can make on its own: a cross-reference
/// stream written at or after <c>appendedFrom</c> and pointed at by the last startxref, whose
/// dictionary has /W but no /Type, gets /Type/XRef inserted right after its opening "&lt;&lt;".
/// </summary>
internal static class StandardXref
{
    private static readonly byte[] TypeEntry = Encoding.ASCII.GetBytes("/Type/XRef");

    public static byte[] Fix(byte[] pdf, int appendedFrom)
    {
        try
        {
            // Only the last 1024 bytes are searched, and the last "startxref" in them wins, so an
            // earlier cross-reference section is never touched.
            int tailStart = Math.Max(0, pdf.Length - 1024);
            int marker = pdf.AsSpan(tailStart).LastIndexOf("startxref"u8);
            if (marker < 0)
                return pdf;
            var parser = new CosParser(pdf) { Position = tailStart + marker + "startxref".Length };
            // An offset below appendedFrom points into bytes this engine didn't write, so that
            // file is returned unchanged. An offset past the end is rejected too.
            if (!int.TryParse(parser.ReadToken(), out int claimed)
                || claimed < appendedFrom || claimed >= pdf.Length)
            {
                return pdf;
            }
            parser.Position = claimed;
            // The offset must land on an "N G obj" header. Anything else means the startxref
            // doesn't point at an object, and the file is returned as it came.
            if (!int.TryParse(parser.ReadToken(), out _) || !int.TryParse(parser.ReadToken(), out _)
                || !parser.TryReadKeyword("obj"))
            {
                return pdf;
            }
            parser.SkipWhitespaceAndComments();
            int dictStart = parser.Position;
            if (parser.ReadObject(0) is not CosDict dict
                || !dict.Contains("W") || dict.Contains("Type"))
            {
                return pdf;
            }
            // Both checks passed, so the byte at dictStart opens the dictionary with "<<".
            // Splicing the entry in after those two bytes needs no separator, because "/Type"
            // starts with a delimiter. Offsets before the splice stay valid; everything after it
            // shifts by ten bytes.
            int after = dictStart + 2;
            return [.. pdf.AsSpan(0, after), .. TypeEntry, .. pdf.AsSpan(after)];
        }
        catch (CosException)
        {
            // Any parse failure inside the claimed object leaves the input untouched rather than
            // failing the write.
            return pdf;
        }
    }
}
