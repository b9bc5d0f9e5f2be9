namespace NorroNix.Engine;

/// <summary>
/// Text as the standard 14 fonts (Helvetica, Times, Courier and the rest) can show it. PDFium sets
/// those fonts in WinAnsiEncoding, so a character outside it would come out as nothing or a
/// wrong glyph.
/// </summary>
internal static class Base14
{
    /// <summary>WinAnsiEncoding's characters from 0x80 to 0x9F, the ones that aren't Latin-1.</summary>
    private const string WindowsExtras = "€‚ƒ„…†‡ˆ‰Š‹ŒŽ‘’“”•–—˜™š›œžŸ";

    /// <summary>
    /// <paramref name="text"/> with every character the standard fonts can't show replaced: an
    /// accented letter outside WinAnsiEncoding loses its accent ("ő" becomes "o"), anything else
    /// becomes "?". Line breaks and tabs stay. Null or empty gives an empty string.
    /// </summary>
    public static string Text(string? text)
    {
        if (string.IsNullOrEmpty(text)) return "";
        var result = new System.Text.StringBuilder(text.Length);
        foreach (var rune in text.EnumerateRunes())
        {
            if (rune.IsBmp && Shows((char)rune.Value))
            {
                result.Append((char)rune.Value);
                continue;
            }
            // The base letter of a decomposable character, when the fonts have it.
            var decomposed = rune.ToString().Normalize(System.Text.NormalizationForm.FormD);
            result.Append(decomposed.Length > 0 && Shows(decomposed[0]) ? decomposed[0] : '?');
        }
        return result.ToString();
    }

    private static bool Shows(char c) =>
        c is '\n' or '\r' or '\t'
        || (c >= ' ' && c <= '~')
        || (c >= '\u00A0' && c <= '\u00FF')
        || WindowsExtras.Contains(c);
}
