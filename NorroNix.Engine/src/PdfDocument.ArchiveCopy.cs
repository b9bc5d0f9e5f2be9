using System;
using System.Collections.Generic;
using System.Linq;
using NorroNix.Engine.Cos;

namespace NorroNix.Engine;

public sealed partial class PdfDocument : IDisposable
{
    /// <summary>
    /// An archive copy (PDF/A-2b) of the PDF as it is now, unsaved changes included; this PDF
    /// isn't changed. The copy is written by BuildArchive and then read back as a file of its
    /// own: it must say it is PDF/A-2b and pass ArchiveProblems, and every page must read and
    /// look as it does here. A copy that fails any of that isn't returned. Progress runs from 0
    /// to 1, and only the check of the last page reports 1; cancelling throws
    /// OperationCanceledException.
    /// </summary>
    public PdfAResult CreateArchiveCopy(IProgress<double>? progress = null, CancellationToken cancel = default)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // An archive copy can't be encrypted, so a PDF with a password is copied without it.
        var original = PlainBytes();
        if (original is null) return PdfAResult.Failure("NorroNix couldn't read this PDF to make an archive copy.");
        cancel.ThrowIfCancellationRequested();
        progress?.Report(0.05);

        var notes = new List<string>();
        byte[]? archive;
        List<string> blockers;
        try
        {
            archive = BuildArchive(original, notes, out blockers);
        }
        catch (Exception ex) when (ex is CosException or FormatException or OverflowException
            or ArgumentException or IndexOutOfRangeException or InvalidDataException)
        {
            return PdfAResult.Failure("NorroNix couldn't read this PDF's structure well enough to make an archive copy.");
        }
        if (blockers.Count > 0)
        {
            var reasons = blockers.Distinct().ToList();
            return PdfAResult.Failure("NorroNix can't make an archive copy of this PDF: " + reasons[0],
                reasons.Skip(1).Select(r => "Also, " + r).ToList());
        }
        if (archive is null) return PdfAResult.Failure("NorroNix couldn't write the archive copy.");
        cancel.ThrowIfCancellationRequested();
        progress?.Report(0.3);

        // The copy read back: it must say it's PDF/A-2b and hold nothing an archive can't.
        List<string> problems;
        try
        {
            problems = ArchiveProblems(CosDocument.Load(archive));
        }
        catch (Exception ex) when (ex is CosException or FormatException or OverflowException
            or ArgumentException or IndexOutOfRangeException or InvalidDataException)
        {
            return PdfAResult.Failure("The archive copy couldn't be read back, so it wasn't kept.", notes);
        }
        if (problems.Count > 0)
            return PdfAResult.Failure("The archive copy didn't pass NorroNix's check, so it wasn't kept: " + problems[0],
                problems.Skip(1).Select(p => "Also, " + p).ToList());

        // And it must open, page for page, as this PDF does.
        using var copy = Open(archive).Document;
        if (copy is null || copy.PageCount != PageCount)
            return PdfAResult.Failure("The archive copy didn't open with all its pages, so it wasn't kept.");
        for (int i = 0; i < PageCount; i++)
        {
            cancel.ThrowIfCancellationRequested();
            if (!LooksAndReadsTheSame(this, copy, i))
                return PdfAResult.Failure($"Page {i + 1} of the archive copy didn't read or look the same as this PDF, so it wasn't kept.");
            progress?.Report(0.3 + 0.7 * (i + 1) / PageCount);
        }
        if (PageCount == 0) progress?.Report(1);
        return new PdfAResult(archive, "Made a PDF/A-2b archive copy and checked every page against this PDF.", notes);
    }

    /// <summary>
    /// The archive write. What cannot be carried into an archive — a face
    /// that will not cross, a check mark that can't be redrawn — is listed in
    /// blockers, and then nothing is written; what was taken out or changed
    /// on the way is listed in notes.
    /// </summary>
    private static byte[] BuildArchive(
        byte[] pdf, List<string> notes, out List<string> blockers)
    {
        blockers = [];
        var cos = CosDocument.Load(pdf);
        var overrides = new Dictionary<int, CosObject>();
        // New objects are numbered from the current size upward so they never collide with an
        // existing number, and object 0 stays reserved even for an empty table.
        int next = Math.Max(cos.Size, 1);

        // Inline fonts are hoisted first, so that the stand-in check below sees them under their
        // new numbers.
        for (int i = 1; i < cos.Size; i++)
        {
            CosObject current = overrides.TryGetValue(i, out var cur) ? cur : cos.GetObject(i);
            if (current is CosDict d)
            {
                // Depth 0 lets HoistFonts treat this dictionary itself as a font resource
                // dictionary.
                CosDict? hoisted = HoistFonts(cos, d, AddFont, 0);
                if (hoisted is not null) overrides[i] = hoisted;
            }
            else if (current is CosStream st)
            {
                CosDict? hoisted = HoistFonts(cos, st.Dictionary, AddFont, 0);
                // Only the dictionary changes, so the raw bytes are kept as they are and the
                // existing filters still apply.
                if (hoisted is not null)
                    overrides[i] = new CosNewStream(hoisted, cos.RawData(st).ToArray());
            }
        }

        // Fonts that are drawn with but not embedded. A free stand-in is
        // embedded in their place; a dingbat face, which has none, is set
        // aside for the check box pass below; any other face blocks.
        HashSet<int> drawnFonts = FontsUsedForRendering(cos);
        var dingbatFonts = new HashSet<int>();
        for (int i = 1; i < next; i++)
        {
            // Fonts hoisted above, numbered from the file's size up, get a stand-in where there
            // is one, drawn with or not.
            if (i < cos.Size && !drawnFonts.Contains(i)) continue;
            if ((i < cos.Size ? cos.GetObject(i) : overrides[i]) is not CosDict font
                || cos.Resolve(font["Type"]) is not CosName { Value: "Font" }
                || !NotEmbedded(cos, font)) continue;
            if (FontSubstitute.For(cos, font) is { } face)
            {
                // The font file is added before the descriptor that points at it, and the
                // descriptor before the font that points at it. Each reference exists before the
                // dictionary holding it is stored.
                face.Descriptor["FontFile2"] = AddContent(face.File);
                face.Font["FontDescriptor"] = AddContent(face.Descriptor);
                overrides[i] = face.Font;
                continue;
            }
            // One without is left to the archive check, which names it where it is drawn.
            if (i >= cos.Size) continue;
            string? baseFont = (cos.Resolve(font["BaseFont"]) as CosName)?.Value;
            if (baseFont is not null
                && baseFont.Contains("Dingbat", StringComparison.OrdinalIgnoreCase))
                dingbatFonts.Add(i);
            else
                blockers.Add("it draws text in " + (baseFont ?? "a font")
                    + ", which isn't in the file and has no free stand-in.");
        }

        var looks = new HashSet<int>();
        int dropped = 0;
        // The page walk is capped at 100,000 pages.
        foreach (var pageRef in cos.PageRefs(MaxPages))
        {
            // A page already overridden is built on, not read again from the file. The shallow
            // copy keeps the shared parsed dictionary unchanged.
            var page = (overrides.TryGetValue(pageRef.Number, out var o)
                ? (CosDict)o : cos.ResolveDict(pageRef)!).ShallowCopy();
            page["AA"] = null;
            if (cos.Resolve(page["Annots"]) is CosArray annots)
            {
                var kept = new List<CosObject>();
                foreach (var item in annots.Items)
                {
                    // An annotation entry that does not resolve to a dictionary is left out of the
                    // new array.
                    if (cos.ResolveDict(item) is not { } a) continue;
                    string sub = (cos.Resolve(a["Subtype"]) as CosName)?.Value ?? "";
                    // A forbidden subtype is left out and counted for the note. Nothing else
                    // refers to it through the new array.
                    if (ForbiddenAnnotations.Contains(sub)) { dropped++; continue; }
                    CosDict fixedUp = FixAnnotation(cos, a, sub, AddContent, looks,
                        blockers);
                    // An indirect annotation is replaced under its own number and the reference
                    // kept. A direct one is replaced inline.
                    if (item is CosRef ia) { overrides[ia.Number] = fixedUp; kept.Add(item); }
                    else kept.Add(fixedUp);
                }
                // The new array holds only the kept annotations, even when none were dropped.
                page["Annots"] = new CosArray(kept);
            }
            overrides[pageRef.Number] = page;
        }
        if (dropped > 0)
            notes.Add($"Took out {dropped:N0} item"
                + $"{(dropped == 1 ? "" : "s")} an archive can't hold (attached "
                + "files, sound, video or 3D).");

        // Check boxes that draw their mark with a dingbat face the file
        // doesn't embed are redrawn without it; a dingbat face that is still
        // drawn anywhere after that blocks the archive.
        if (dingbatFonts.Count > 0
            || looks.Any(n => HasDirectDingbat(cos, n)))
        {
            // looks is filled by FixAnnotation. Each number is expected to be an
            // appearance stream; anything else is skipped.
            foreach (int n in looks)
            {
                if (cos.GetObject(n) is not CosStream st) continue;
                var resources = cos.ResolveDict(
                    cos.ResolveDict(st.Dictionary["Resources"])?["Font"]);
                if (resources is null) continue;
                var dingbatNames = resources.Entries
                    .Where(e => cos.ResolveDict(e.Value) is { } f
                        && IsDingbat(cos, f))
                    .Select(e => e.Key).ToHashSet(StringComparer.Ordinal);
                // A stream that names no unembedded dingbat face needs no redraw.
                if (dingbatNames.Count == 0) continue;
                byte[]? redrawn = Dingbats.Redraw(cos.DecodeStream(st), dingbatNames);
                // Redraw returns null when it cannot turn the marks into plain drawing. That
                // stream is not written and the archive is blocked.
                if (redrawn is null)
                {
                    blockers.Add("a check box draws its mark in a way "
                        + "NorroNix can't redraw for an archive.");
                    continue;
                }
                // A stream the hoisting already rewrote is built on, so its hoisted fonts stay.
                var redrawnLook = (overrides.TryGetValue(n, out var earlier) && earlier is CosNewStream hoistedLook
                    ? hoistedLook.Dictionary : st.Dictionary).ShallowCopy();
                var res = cos.ResolveDict(redrawnLook["Resources"])!.ShallowCopy();
                var fonts = cos.ResolveDict(res["Font"])!.ShallowCopy();
                // Setting an entry to null removes it, so only the dingbat names leave the font
                // resources.
                foreach (string name in dingbatNames) fonts[name] = null;
                res["Font"] = fonts;
                redrawnLook["Resources"] = res;
                // The redrawn bytes are freshly deflated. The old filter chain and any predictor
                // parameters no longer describe them.
                redrawnLook["Filter"] = new CosName("FlateDecode");
                redrawnLook["DecodeParms"] = null;
                overrides[n] = new CosNewStream(redrawnLook, PictureBook.Deflate(redrawn));
            }
            // One blocker covers every dingbat face still drawn, hence the break after the first.
            foreach (int n in dingbatFonts.Where(StillDrawn))
            {
                blockers.Add("it draws text in ZapfDingbats, which isn't in the "
                    + "file and has no free stand-in.");
                break;
            }
        }

        int voided = 0;
        for (int i = 1; i < cos.Size; i++)
        {
            // Overrides are read first, so fields already rewritten by the annotation pass keep
            // those changes.
            CosDict? f = (overrides.TryGetValue(i, out var o) ? o : cos.GetObject(i)) as CosDict;
            if (f is null) continue;
            if (cos.Resolve(f["FT"]) is not CosName { Value: "Sig" }
                || f["V"] is null) continue;
            // A signature covers the exact file it was made on; no value the
            // archive could put here is a true one of the bytes it holds. The
            // field keeps its shape and stays a signature field; its value
            // and its lock go.
            var signed = f.ShallowCopy();
            // Only the value and lock go. The appearance stays, so the copy still looks signed.
            signed["V"] = null;
            signed["Lock"] = null;
            overrides[i] = signed;
            voided++;
        }
        if (voided > 0)
            notes.Add("The digital signature can't carry over: a signature "
                + "covers only the exact file it was made on, and the archive "
                + "copy is a new file. The copy still shows the signature as "
                + "it looked. Keep the signed original, or sign the archive "
                + "copy.");

        // Forbidden actions are collected first; every reference to them is
        // then cleaned out of the objects that point at them.
        var noAction = new HashSet<int>();
        for (int i = 1; i < cos.Size; i++)
        {
            // Actions are collected from the parsed file. Override objects are new or rewritten
            // containers, not action dictionaries.
            if (cos.GetObject(i) is not CosDict d
                || cos.Resolve(d["S"]) is not CosName action) continue;
            // Named actions stay only when they move between pages.
            if (ForbiddenActions.Contains(action.Value)
                || (action.Value == "Named" && !IsAllowedNamed(cos, d)))
                noAction.Add(i);
        }
        for (int i = 1; i < cos.Size; i++)
        {
            CosObject current = overrides.TryGetValue(i, out var cur) ? cur : cos.GetObject(i);
            // A stream whose dictionary the hoisting replaced still holds the file's data, so one
            // packed with LZW or Crypt is read from the file under that dictionary and re-encoded
            // below.
            if (current is CosNewStream hoisted && cos.GetObject(i) is CosStream stored
                && Filters(cos, hoisted.Dictionary).Any(f => f is "LZWDecode" or "LZW" or "Crypt"))
                current = stored with { Dictionary = hoisted.Dictionary };
            if (current is CosDict d)
            {
                // Cleaned returns a new dictionary only when it removed something, so untouched
                // objects keep no override.
                if (Cleaned(cos, d, noAction, 0) is CosDict cleaned)
                    overrides[i] = cleaned;
                continue;
            }
            if (current is CosStream st)
            {
                var cleaned = Cleaned(cos, st.Dictionary, noAction, 0) as CosDict;
                // LZW and Crypt filters have no place in an archive: such a
                // stream is decoded and written again with Flate.
                if (Filters(cos, st.Dictionary).Any(
                        f => f is "LZWDecode" or "LZW" or "Crypt"))
                {
                    // The decoded bytes come from the parsed stream, while the dictionary may be
                    // the cleaned copy.
                    byte[] decoded = cos.DecodeStream(st);
                    var plain = (cleaned ?? st.Dictionary).ShallowCopy();
                    plain["Filter"] = new CosName("FlateDecode");
                    // Any old DecodeParms belonged to the removed filters and would misdescribe
                    // the Flate data.
                    plain["DecodeParms"] = null;
                    overrides[i] = new CosNewStream(plain, PictureBook.Deflate(decoded));
                    continue;
                }
                if (cleaned is null) continue;
                // With filters unchanged, the raw encoded bytes are carried over unchanged.
                overrides[i] = new CosNewStream(cleaned, cos.RawData(st).ToArray());
                continue;
            }
            // A stream built earlier in this method also gets its references cleaned, keeping its
            // data.
            if (current is CosNewStream ns && Cleaned(cos, ns.Dictionary, noAction, 0) is CosDict fixedNs)
                overrides[i] = ns with { Dictionary = fixedNs };
        }

        var catalog = cos.Trailer["Root"] as CosRef ?? throw new CosException("No catalog.");
        // The catalog may already be overridden by an earlier pass. Its changes are kept rather
        // than reread from the file.
        var root = (overrides.TryGetValue(catalog.Number, out var rootOverride) ? rootOverride as CosDict : null)
            ?? cos.Catalog!;
        var cat = root.ShallowCopy();
        cat["AA"] = null;
        // The copy is written with its own header version.
        cat["Version"] = null;
        // /DocMDP still holds when no signature was voided; any other
        // permission entry doesn't carry over to a new file.
        CosDict? keptPerms = null;
        // DocMDP is kept only when no signature was voided. With a voided signature it would point
        // at a value that is gone.
        if (voided == 0 && cos.ResolveDict(cat["Perms"]) is { } perms
            && perms["DocMDP"] is { } docMdp)
            keptPerms = new CosDict { ["DocMDP"] = docMdp };
        cat["Perms"] = keptPerms;
        if (cos.ResolveDict(cat["Names"]) is CosDict names)
        {
            // Other name trees, such as named destinations, are carried over.
            var kept = names.ShallowCopy();
            // Attached files and document-level JavaScript go; the attached
            // files are worth a note.
            if (kept["EmbeddedFiles"] is not null)
                notes.Add("Took out the attached files: an archive copy can "
                    + "only hold archive files.");
            kept["EmbeddedFiles"] = null;
            kept["JavaScript"] = null;
            cat["Names"] = kept;
        }
        // /XFA would replace the field tree with an XML form, and
        // /NeedAppearances asks a viewer to draw field appearances itself;
        // neither belongs in an archive.
        if (cos.ResolveDict(cat["AcroForm"]) is { } acroForm)
        {
            // An indirect AcroForm an earlier pass already rewrote, for example with hoisted
            // fonts, is built on rather than read again from the file.
            var f = ((cat["AcroForm"] is CosRef rewritten && overrides.TryGetValue(rewritten.Number, out var formOverride)
                ? formOverride as CosDict : null) ?? acroForm).ShallowCopy();
            f["XFA"] = null;
            f["NeedAppearances"] = null;
            // With the signatures voided above, the flag saying the form
            // holds signatures would be false.
            if (voided > 0) f["SigFlags"] = null;
            // An indirect AcroForm is replaced under its own number. A direct one is replaced
            // inside the catalog.
            CosRef? form = cat["AcroForm"] as CosRef;
            if (form is not null) overrides[form.Number] = f;
            else cat["AcroForm"] = f;
        }
        if (cos.ResolveDict(cat["OCProperties"]) is { } oc)
        {
            var f = oc.ShallowCopy();
            // Every optional content configuration gets a name and loses
            // its /AS entry.
            if (cos.ResolveDict(oc["D"]) is { } defaultConfig)
                f["D"] = NamedConfig(defaultConfig, "Default");
            // The other configurations are named counted from 1, for example "Configuration 2"
            // for the second; one reached through a reference is written in its place.
            if (cos.Resolve(oc["Configs"]) is CosArray configs)
                f["Configs"] = new CosArray(
                    configs.Items.Select((c, i) => cos.ResolveDict(c) is { } cd ? NamedConfig(cd,
                            "Configuration " + (i + 1)) : c));

            cat["OCProperties"] = f;
        }

        var info = cos.ResolveDict(cos.Trailer["Info"]);
        DateTimeOffset now = DateTimeOffset.Now;
        // A missing or unparseable creation date falls back to the time of this write, so both
        // dates then match.
        var created = (Text("CreationDate") is { } createdText ? ParsePdfDate(createdText) : null) ?? now;
        string? title = Text("Title"), author = Text("Author"), subject = Text("Subject"),
            keywords = Text("Keywords"), creator = Text("Creator");
        var infoOut = new CosDict
        {
            ["Producer"] = CosString.Text("NorroNix"),
            ["CreationDate"] = CosString.Text(PdfDate(created)),
            ["ModDate"] = CosString.Text(PdfDate(now)),
        };
        foreach (var (k, v) in new[] { ("Title", title), ("Author", author),
            ("Subject", subject), ("Keywords", keywords), ("Creator", creator) })
        {
            // Only entries present in the source are written. No empty titles or authors are
            // added.
            if (v is not null) infoOut[k] = CosString.Text(v);
        }
        // The new Info dictionary; the XMP packet below says the same.
        var infoRef = AddContent(infoOut);
        cat["Metadata"] = AddContent(new CosNewStream(new CosDict
        {
            ["Type"] = new CosName("Metadata"),
            ["Subtype"] = new CosName("XML"),
        }, System.Text.Encoding.UTF8.GetBytes(
            Xmp(title, author, subject, keywords, creator, created, now))));
        // N of 3 marks a three-component RGB profile, to match the sRGB output intent.
        var profile = AddContent(new CosNewStream(new CosDict
        {
            ["N"] = CosNumber.Of(3),
            ["Filter"] = new CosName("FlateDecode"),
        }, PictureBook.Deflate(IccProfile.SrgbProfile)));
        cat["OutputIntents"] = new CosArray(new CosObject[]
        {
            new CosDict
            {
                ["Type"] = new CosName("OutputIntent"),
                ["S"] = new CosName("GTS_PDFA1"),
                ["OutputConditionIdentifier"] = CosString.Text("sRGB IEC61966-2.1"),
                ["Info"] = CosString.Text("sRGB IEC61966-2.1"),
                ["DestOutputProfile"] = profile,
            },
        });
        // Only a forbidden direct action is removed here. A referenced one was already cleaned
        // through noAction.
        if (cos.Resolve(cat["OpenAction"]) is CosDict open
            && cos.Resolve(open["S"]) is CosName openAction
            && ForbiddenActions.Contains(openAction.Value))
            cat["OpenAction"] = null;

        overrides[catalog.Number] = cat;
        // With any blocker, nothing is written. The caller gets null and reads the reasons from
        // blockers.
        if (blockers.Count > 0) return null!;

        // The copy is written with a 1.7 header, which is why the catalog Version was removed.
        return Compactor.Compact(pdf, null, null, overrides, infoRef, "1.7");

        CosRef AddContent(CosObject obj)
        {
            // Numbers are handed out in sequence, so each added object gets its own slot.
            int number = next++;
            overrides[number] = obj;
            return new CosRef(number, 0);
        }

        CosRef AddFont(CosDict fontDict) => AddContent(fontDict);

        string? Text(string key) => (cos.Resolve(info?[key]) as CosString)?.AsText();

        // A dingbat face some resource dictionary still names once the check
        // boxes are redrawn.
        bool StillDrawn(int fontNumber)
        {
            for (int k = 1; k < cos.Size; k++)
            {
                CosObject obj = overrides.TryGetValue(k, out var over) ? over : cos.GetObject(k);
                CosDict? owner = obj switch
                {
                    CosDict od => od,
                    CosStream os => os.Dictionary,
                    CosNewStream ons => ons.Dictionary,
                    _ => null,
                };
                if (owner is null) continue;
                // Only font references count. A dingbat font written inline has already been
                // hoisted to its own number.
                var usedFonts = cos.ResolveDict(cos.ResolveDict(owner["Resources"])?["Font"]);
                if (usedFonts is not null
                    && usedFonts.Entries.Any(e => e.Value is CosRef fr && fr.Number == fontNumber))
                    return true;
            }
            return false;
        }
    }

    // A dingbat face that the file doesn't embed.
    private static bool IsDingbat(CosDocument cos, CosDict font)
        => (cos.Resolve(font["BaseFont"]) as CosName)?.Value
            .Contains("Dingbat", StringComparison.OrdinalIgnoreCase) == true
           && NotEmbedded(cos, font);

    private static bool HasDirectDingbat(CosDocument cos, int number)
    {
        if (cos.GetObject(number) is not CosStream st) return false;
        var resources = cos.ResolveDict(
            cos.ResolveDict(st.Dictionary["Resources"])?["Font"]);
        return resources is not null
            && resources.Entries.Any(e => e.Value is CosDict f
                                          && IsDingbat(cos, f));
    }

    // Fonts written straight into a resource dictionary are moved to objects
    // of their own, so each can be given a stand-in like any other face.
    private static CosDict? HoistFonts(CosDocument cos, CosDict dict,
        Func<CosDict, CosRef> substitute, int depth)
    {
        // Recursion stops once depth passes 16, which returns no change for deeper
        // dictionaries.
        if (depth > 16) return null;
        // When the dictionary itself is a font resource dictionary, its fonts are hoisted directly
        // and its other entries left alone.
        if (depth == 0 && dict.Entries.Any(e => IsInlineFont(e.Value)))
            return HoistInline(dict);
        CosDict? copy = null;
        foreach (var (key, value) in dict.Entries)
        {
            // A Font entry's inline faces are hoisted. Any other dictionary value is searched one
            // level deeper.
            CosDict? hoisted = key == "Font" && value is CosDict fontResources
                ? HoistInline(fontResources)
                : value is CosDict child ? HoistFonts(cos, child, substitute, depth + 1) : null;
            if (hoisted is not null)
            {
                // The copy is made only on the first change, so an untouched dictionary returns
                // null.
                copy ??= dict.ShallowCopy();
                copy[key] = hoisted;
            }
        }
        return copy;

        bool IsInlineFont(CosObject? value)
            => value is CosDict candidate
               && cos.Resolve(candidate["Type"]) is CosName { Value: "Font" };

        CosDict? HoistInline(CosDict fontResources)
        {
            CosDict? result = null;
            foreach (var (name, value) in fontResources.Entries)
            {
                if (!IsInlineFont(value)) continue;
                result ??= fontResources.ShallowCopy();
                // The substitute callback stores the font as a new object and returns the
                // reference that takes its place.
                result[name] = substitute((CosDict)value);
            }
            return result;
        }
    }

    private static CosDict NamedConfig(CosDict config, string name)
    {
        var named = config.ShallowCopy();
        // An existing name is kept; the given name only fills a gap.
        if (named["Name"] is null) named["Name"] = CosString.Text(name);
        named["AS"] = null;
        return named;
    }

    /// <summary>
    /// The action types PDF/A-2 doesn't permit (ISO 19005-2, 6.6.1), the deprecated set-state
    /// and no-op actions included. Named actions are judged on their own by IsAllowedNamed.
    /// </summary>
    private static readonly HashSet<string> ForbiddenActions = new(StringComparer.Ordinal)
    {
        "Launch", "Sound", "Movie", "ResetForm", "ImportData", "Hide", "SetOCGState", "Rendition",
        "Trans", "GoTo3DView", "JavaScript", "SetState", "NOP",
    };

    /// <summary>
    /// The annotation types an archive copy can't hold: attached files, sound, video and 3D
    /// (ISO 19005-2, 6.3.1).
    /// </summary>
    private static readonly HashSet<string> ForbiddenAnnotations = new(StringComparer.Ordinal)
    {
        "FileAttachment", "Sound", "Movie", "Screen", "3D", "RichMedia",
    };

    private static bool IsAllowedNamed(CosDocument cos, CosDict action)
        => cos.Resolve(action["N"]) is CosName
        {
            Value: "NextPage" or "PrevPage" or "FirstPage" or "LastPage"
        };

    private static string[] Filters(CosDocument cos, CosDict dict)
        => cos.Resolve(dict["Filter"]) switch
        {
            CosName name => new[] { name.Value },
            CosArray array => array.Items
                .Select(i => (cos.Resolve(i) as CosName)?.Value ?? "").ToArray(),
            _ => Array.Empty<string>(),
        };
}
