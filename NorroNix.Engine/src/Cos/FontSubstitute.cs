namespace NorroNix.Engine.Cos;

/// <summary>
/// Substitution for a simple font the document does not embed: a TrueType font that embeds the
/// bundled fallback face chosen for the source's name and style (FallbackFonts), with the
/// source's encoding written as differences from WinAnsiEncoding and its ToUnicode kept, and
/// with it search and copy.
/// </summary>
internal static class FontSubstitute
{
    // StandardEncoding's codes above 0x7F.
    private static readonly Dictionary<int, string> StandardHigh = new()
    {
        [0xA1] = "exclamdown", [0xA2] = "cent", [0xA3] = "sterling", [0xA4] = "fraction",
        [0xA5] = "yen", [0xA6] = "florin", [0xA7] = "section", [0xA8] = "currency",
        [0xA9] = "quotesingle", [0xAA] = "quotedblleft", [0xAB] = "guillemotleft",
        [0xAC] = "guilsinglleft", [0xAD] = "guilsinglright", [0xAE] = "fi", [0xAF] = "fl",
        [0xB1] = "endash", [0xB2] = "dagger", [0xB3] = "daggerdbl", [0xB4] = "periodcentered",
        [0xB6] = "paragraph", [0xB7] = "bullet", [0xB8] = "quotesinglbase", [0xB9] = "quotedblbase",
        [0xBA] = "quotedblright", [0xBB] = "guillemotright", [0xBC] = "ellipsis",
        [0xBD] = "perthousand", [0xBF] = "questiondown", [0xC1] = "grave", [0xC2] = "acute",
        [0xC3] = "circumflex", [0xC4] = "tilde", [0xC5] = "macron", [0xC6] = "breve",
        [0xC7] = "dotaccent", [0xC8] = "dieresis", [0xCA] = "ring", [0xCB] = "cedilla",
        [0xCD] = "hungarumlaut", [0xCE] = "ogonek", [0xCF] = "caron", [0xD0] = "emdash",
        [0xE1] = "AE", [0xE3] = "ordfeminine", [0xE8] = "Lslash", [0xE9] = "Oslash",
        [0xEA] = "OE", [0xEB] = "ordmasculine", [0xF1] = "ae", [0xF5] = "dotlessi",
        [0xF8] = "lslash", [0xF9] = "oslash", [0xFA] = "oe", [0xFB] = "germandbls",
    };

    /// <summary>
    /// Code pages 1252 and 10000 (Mac Roman) are unavailable in .NET without this provider.
    /// </summary>
    static FontSubstitute() => System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);

    /// <summary>The rebuilt font as (font dictionary, descriptor, Flate-compressed FontFile2), or null
    /// when nothing of sense can be produced from what the document declares.</summary>
    public static (CosDict Font, CosDict Descriptor, CosNewStream File)? For(CosDocument cos, CosDict font)
    {
        // Only simple byte-coded fonts are handled; Type0 and Type3 give null.
        if (cos.Resolve(font["Subtype"]) is not CosName { Value: "Type1" or "TrueType" or "MMType1" }) return null;
        // Drops a subset prefix such as ABCDEF+ so that the family name itself is matched.
        string verbatim = System.Text.RegularExpressions.Regex.Replace(((cos.Resolve(font["BaseFont"]) as CosName)?.Value ?? ""), "^[A-Z]{6}\\+", "");
        string postscript = verbatim.ToLowerInvariant();
        if (postscript.Contains("symbol") || postscript.Contains("dingbat") ||
            postscript.Contains("wingding") || postscript.Contains("webding")) return null;  // symbolic sets go the glyph route
        var descriptor = cos.ResolveDict(font["FontDescriptor"]);
        int flags = (int)((cos.Resolve(descriptor?["Flags"]) as CosNumber)?.AsLong ?? 0);
        // Flag value 4 marks a symbolic font. Such fonts are substituted only under one of the
        // Latin family names.
        if ((flags & 4) != 0 && !IsLatin(postscript)) return null;                         // symbolic non-Latin faces stay on the glyph route
        int weight = (int)((cos.Resolve(descriptor?["FontWeight"]) as CosNumber)?.AsLong ?? 400);
        // The cast truncates toward zero, so -12.5 becomes -12.
        int italic = (int)((cos.Resolve(descriptor?["ItalicAngle"]) as CosNumber)?.AsDouble ?? 0);
        string fallback = FallbackFonts.ChooseFor(verbatim, flags, weight, italic);
        byte[]? bytes = FallbackFonts.Data(fallback);
        var source = bytes == null ? null : TrueType.Read(bytes);
        if (source == null) return null;

        // Each source code's glyph name, and where it differs from WinAnsiEncoding.
        var names = Names(cos, font, ((CosName)cos.Resolve(font["Subtype"]))!.Value);
        if (names == null) return null;
        var differences = new List<CosObject>();
        // Starts at -2 rather than -1, because -1 + 1 would match code 0 and leave the first name
        // without its code.
        int run = -2;
        for (int code = 0; code < 256; code++)
        {
            string? name = names[code];
            if (name == null || name == WinAnsiName(code)) continue;     // base encoding resolves it
            // Consecutive codes share one starting number: codes 65, 66 and 70 give [65 /a /b 70
            // /c].
            if (code != run + 1) differences.Add(CosNumber.Of(code));
            differences.Add(new CosName(name));
            run = code;
        }
        double scale = 1000.0 / source.UnitsPerEm;
        var widths = new List<CosObject>(256);
        for (int code = 0; code < 256; code++)
        {
            string? name = names[code];
            // Codes with no name, or a name with no Unicode value, use glyph 0 and take its width.
            int glyph = name == null || Glyphs.UnicodeOf(name) is not { } unicode ? 0 : source.GlyphFor(unicode);
            // Widths are in thousandths of an em: 1229 units in a 2048-unit em gives 600.
            widths.Add(CosNumber.Of((int)Math.Round(source.Advance(glyph) * 1000.0 / source.UnitsPerEm)));
        }
        var desc = new CosDict
        {
            ["Type"] = new CosName("FontDescriptor"),
            ["FontName"] = new CosName(fallback),
            ["Flags"] = CosNumber.Of(32 | (fallback.Contains("Mono") ? 1 : 0) | (fallback.Contains("Serif") ? 2 : 0) | (fallback.Contains("Italic") ? 64 : 0)),
            ["FontBBox"] = new CosArray(source.BoundingBox.Select(v => CosNumber.Of((int)Math.Round(v * scale))).Cast<CosObject>()),
            ["ItalicAngle"] = CosNumber.Of(source.ItalicAngle),
            ["Ascent"] = CosNumber.Of((int)Math.Round(source.Ascent * scale)),
            ["Descent"] = CosNumber.Of((int)Math.Round(source.Descent * scale)),
            ["CapHeight"] = CosNumber.Of((int)Math.Round(source.CapHeight * scale)),
            ["StemV"] = CosNumber.Of(fallback.Contains("Bold") ? 120 : 80),
        };
        var dict = new CosDict
        {
            ["Type"] = new CosName("Font"), ["Subtype"] = new CosName("TrueType"),
            ["BaseFont"] = new CosName(fallback), ["FirstChar"] = CosNumber.Of(0),
            ["LastChar"] = CosNumber.Of(255), ["Widths"] = new CosArray(widths),
            ["Encoding"] = differences.Count == 0
                ? new CosName("WinAnsiEncoding")
                : new CosDict { ["Type"] = new CosName("Encoding"), ["BaseEncoding"] = new CosName("WinAnsiEncoding"),
                                ["Differences"] = new CosArray(differences) },
        };
        if (font["ToUnicode"] is { } map) dict["ToUnicode"] = map;   // search and copy keep the original bytes
        byte[] flate = PictureBook.Deflate(bytes!);
        var file = new CosNewStream(
            new CosDict { ["Length1"] = CosNumber.Of(bytes!.Length), ["Filter"] = new CosName("FlateDecode") }, flate);
        return (dict, desc, file);
    }

    /// <summary>True when the face's own PostScript identity is a Latin family rather than a
    /// symbol set, for symbolic subsets that declare no differences (the standard fonts).</summary>
    private static bool IsLatin(string name) =>
        name.Contains("arial") || name.Contains("helvetica") || name.Contains("times") || name.Contains("courier");

    /// <summary>Each source code's glyph name: declared differences over the base encoding. Null
    /// when the document names an encoding the codes cannot be mapped through (symbolic sets,
    /// custom builtin tables), which selects the glyph-shape route instead.</summary>
    private static string?[]? Names(CosDocument cos, CosDict font, string subtype)
    {
        var names = new string?[256];
        var encoding = cos.Resolve(font["Encoding"]);
        // A name is the base encoding itself; a dictionary may name one under BaseEncoding.
        string? @base = encoding is CosName n ? n.Value : encoding is CosDict declared ? (cos.Resolve(declared["BaseEncoding"]) as CosName)?.Value : null;
        @base ??= subtype == "TrueType" ? "WinAnsiEncoding" : "StandardEncoding";   // the specification defaults
        for (int code = 0; code < 256; code++)
            names[code] = @base switch
            {
                "WinAnsiEncoding" => WinAnsiName(code),
                "MacRomanEncoding" => MacRomanName(code),
                "StandardEncoding" => StandardName(code),
                _ => null,
            };
        // Any other base, such as a font's built-in table, cannot be mapped, so no substitute is
        // built.
        if (@base is not ("WinAnsiEncoding" or "MacRomanEncoding" or "StandardEncoding")) return null;
        if (encoding is CosDict dict && cos.Resolve(dict["Differences"]) is CosArray diffs)
        {
            int code = 0;
            foreach (var item in diffs.Items)
                switch (cos.Resolve(item))
                {
                    // A number sets the next code, and each following name fills successive codes.
                    case CosNumber number: code = (int)number.AsLong; break;
                    // Names that fall outside 0-255 are skipped.
                    case CosName name when code is >= 0 and < 256: names[code++] = name.Value; break;
                }
        }
        return names;
    }

    /// <summary>WinAnsiEncoding as a glyph name: CP1252, with no name for the five unassigned positions.</summary>
    private static string? WinAnsiName(int code)
    {
        // Control codes and DEL have no glyph name.
        if (code < 32 || code >= 256 || code == 127 || code is 0x81 or 0x8D or 0x8F or 0x90 or 0x9D) return null;
        return Glyphs.NameOf(System.Text.Encoding.GetEncoding(1252).GetString([(byte)code])[0]);
    }

    private static string? MacRomanName(int code)
    {
        if (code < 32 || code >= 256 || code == 127) return null;
        return Glyphs.NameOf(System.Text.Encoding.GetEncoding(10000).GetString([(byte)code])[0]);
    }

    private static string? StandardName(int code)
    {
        // StandardEncoding differs from ASCII in the printable range only at 0x27 and 0x60, which
        // are the curly quotes.
        if (code is >= 32 and < 127) return code == 0x27 ? "quoteright" : code == 0x60 ? "quoteleft" : Glyphs.NameOf((char)code);
        return StandardHigh.TryGetValue(code, out string? n) ? n : null;
    }
}
