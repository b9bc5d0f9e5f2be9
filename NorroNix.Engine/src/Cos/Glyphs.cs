/*
 * Maps between PDF glyph names and Unicode code points in both directions. Build turns the
 * space-separated name/hex pairs into a name-to-code-point map and adds the single letters A–Z and
 * a–z. The reverse map is derived from that map once, when the class is initialised. For code
 * points and names outside the table, NameOf falls back to a uniXXXX name and UnicodeOf accepts
 * uniXXXX and u-plus-hex forms.
 */
using System.Globalization;

namespace NorroNix.Engine.Cos;

internal static class Glyphs
{
    // The Adobe Standard glyph names a PDF font can reference, paired with Unicode code points.
    private const string List = "space 20 exclam 21 quotedbl 22 numbersign 23 dollar 24 percent 25 ampersand 26 quotesingle 27 parenleft 28 parenright 29 asterisk 2A plus 2B comma 2C hyphen 2D period 2E slash 2F zero 30 one 31 two 32 three 33 four 34 five 35 six 36 seven 37 eight 38 nine 39 colon 3A semicolon 3B less 3C equal 3D greater 3E question 3F at 40 bracketleft 5B backslash 5C bracketright 5D asciicircum 5E underscore 5F grave 60 braceleft 7B bar 7C braceright 7D asciitilde 7E exclamdown A1 cent A2 sterling A3 currency A4 yen A5 brokenbar A6 section A7 dieresis A8 copyright A9 ordfeminine AA guillemotleft AB logicalnot AC registered AE macron AF degree B0 plusminus B1 twosuperior B2 threesuperior B3 acute B4 mu B5 paragraph B6 periodcentered B7 cedilla B8 onesuperior B9 ordmasculine BA guillemotright BB onequarter BC onehalf BD threequarters BE questiondown BF Agrave C0 Aacute C1 Acircumflex C2 Atilde C3 Adieresis C4 Aring C5 AE C6 Ccedilla C7 Egrave C8 Eacute C9 Ecircumflex CA Edieresis CB Igrave CC Iacute CD Icircumflex CE Idieresis CF Eth D0 Ntilde D1 Ograve D2 Oacute D3 Ocircumflex D4 Otilde D5 Odieresis D6 multiply D7 Oslash D8 Ugrave D9 Uacute DA Ucircumflex DB Udieresis DC Yacute DD Thorn DE germandbls DF agrave E0 aacute E1 acircumflex E2 atilde E3 adieresis E4 aring E5 ae E6 ccedilla E7 egrave E8 eacute E9 ecircumflex EA edieresis EB igrave EC iacute ED icircumflex EE idieresis EF eth F0 ntilde F1 ograve F2 oacute F3 ocircumflex F4 otilde F5 odieresis F6 divide F7 oslash F8 ugrave F9 uacute FA ucircumflex FB udieresis FC yacute FD thorn FE ydieresis FF Euro 20AC quotesinglbase 201A florin 192 quotedblbase 201E ellipsis 2026 dagger 2020 daggerdbl 2021 circumflex 2C6 perthousand 2030 Scaron 160 guilsinglleft 2039 OE 152 Zcaron 17D quoteleft 2018 quoteright 2019 quotedblleft 201C quotedblright 201D bullet 2022 endash 2013 emdash 2014 tilde 2DC trademark 2122 scaron 161 guilsinglright 203A oe 153 zcaron 17E Ydieresis 178 fraction 2044 fi FB01 fl FB02 breve 2D8 dotaccent 2D9 ring 2DA hungarumlaut 2DD ogonek 2DB caron 2C7 Lslash 141 lslash 142 dotlessi 131 Delta 2206 Omega 2126 pi 3C0 product 220F summation 2211 integral 222B infinity 221E notequal 2260 lessequal 2264 greaterequal 2265 partialdiff 2202 radical 221A approxequal 2248 lozenge 25CA minus 2212";

    private static readonly Dictionary<string, int> ToUnicode = Build();
    /// <summary>
    /// A code point reached by more than one name keeps only one of them after grouping; without
    /// the grouping, ToDictionary would throw on the repeated key.
    /// </summary>
    private static readonly Dictionary<int, string> ToName = ToUnicode
        .GroupBy(p => p.Value).ToDictionary(g => g.Key, g => g.First().Key);

    private static Dictionary<string, int> Build()
    {
        Dictionary<string, int> map = new(StringComparer.Ordinal);
        string[] parts = List.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // Tokens alternate name then hex value, so "asterisk" followed by "2A" stores asterisk →
        // 42; a trailing name with no value after it is skipped by the i + 1 bound.
        for (int i = 0; i + 1 < parts.Length; i += 2)
        {
            map[parts[i]] = int.Parse(parts[i + 1], NumberStyles.HexNumber, CultureInfo.InvariantCulture);
        }

        // The single-letter names are absent from the list and are added here, each letter name
        // mapping to the code of that same letter.
        for (char c = 'A'; c <= 'Z'; c++)
        {
            map[c.ToString()] = c;
            map[char.ToLowerInvariant(c).ToString()] = char.ToLowerInvariant(c);
        }

        return map;
    }

    /// <summary>
    /// Nonbreaking space and soft hyphen borrow the names of their plain forms; any other char
    /// without a name becomes "uni" plus four uppercase hex digits, so U+0416 gives "uni0416".
    /// </summary>
    public static string NameOf(char c) => c == '\u00A0' ? "space"
        : c == '\u00AD' ? "hyphen"
        : ToName.TryGetValue(c, out string? name) ? name
        : $"uni{(int)c:X4}";

    /// <summary>
    /// Returns null when the name is neither in the table nor in one of the hex forms below.
    /// </summary>
    public static int? UnicodeOf(string name)
    {
        if (ToUnicode.TryGetValue(name, out int u))
        {
            return u;
        }

        // Exactly four hex digits must follow "uni", so "uni20AC" yields 0x20AC.
        if (name.Length == 7 && name.StartsWith("uni", StringComparison.Ordinal)
            && int.TryParse(name.AsSpan(3), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int value))
        {
            return value;
        }

        // The "u" form takes four to six hex digits, so "u1F600" yields 0x1F600; a seven-letter
        // "uni" name rejected above fails here too, because "ni" is not hex.
        return name.Length is >= 5 and <= 7 && name[0] == 'u'
            && int.TryParse(name.AsSpan(1), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int extended)
            ? extended
            : null;
    }
}
