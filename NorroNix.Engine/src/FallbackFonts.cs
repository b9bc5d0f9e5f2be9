/*
 * Maps a PDF font's name, flags, weight and italic angle to one of twelve Liberation face names,
 * converts between those faces and the standard Times, Helvetica and Courier names, and loads a
 * face's TrueType bytes from embedded resources. The face strings ChooseFor builds are the form
 * that Data, StandardFor and Describe parse. Loaded bytes are kept in a shared concurrent cache
 * keyed by face.
 */
using System.Collections.Concurrent;
using System.Reflection;

namespace NorroNix.Engine;

internal static class FallbackFonts
{
    private const int FlagFixedPitch = 1;

    private const int FlagSerif = 1 << 1;

    private const int FlagItalic = 1 << 6;

    private const int FlagForceBold = 1 << 18;

    private static readonly ConcurrentDictionary<string, byte[]> Cache = new();

    public static string ChooseFor(string fontName, int flags, int weight, int italicAngle)
    {
        var name = fontName.ToLowerInvariant();
        // Name checks are case-insensitive, and "serif" counts only without "sans", so "Sans
        // Serif" stays Sans.
        var serif = (flags & FlagSerif) != 0 || name.Contains("times")
            || (name.Contains("serif") && !name.Contains("sans"))
            || name.Contains("georgia") || name.Contains("garamond")
            || name.Contains("cambria") || name.Contains("book") || name.Contains("palatino");
        var mono = (flags & FlagFixedPitch) != 0 || name.Contains("mono")
            || name.Contains("courier") || name.Contains("consol");
        // Mono outranks serif, so "Courier" with the serif flag set still yields Mono.
        var family = mono ? "Mono" : serif ? "Serif" : "Sans";

        // For example, weight 700 with italic angle -12 gives "LiberationSans-BoldItalic" for a
        // plain sans name.
        var bold = weight >= 600 || (flags & FlagForceBold) != 0
            || name.Contains("bold") || name.Contains("black")
            || name.Contains("heavy") || name.Contains("semibold");
        var italic = italicAngle != 0 || (flags & FlagItalic) != 0
            || name.Contains("italic") || name.Contains("oblique");

        var style = bold
            ? (italic ? "BoldItalic" : "Bold")
            : italic ? "Italic" : "Regular";
        return $"Liberation{family}-{style}";
    }

    public static bool IsFallbackName(string fontName)
    {
        // Drops a leading six-capital-letter tag and plus sign, so "ABCDEF+Helvetica" compares as
        // "Helvetica".
        var name = System.Text.RegularExpressions.Regex.Replace(
            fontName, @"^[A-Z]{6}\+", "");
        return name.StartsWith("Liberation", StringComparison.Ordinal)
            || name is "Helvetica" or "Helvetica-Bold" or "Helvetica-Oblique"
                or "Helvetica-BoldOblique" or "Times-Roman" or "Times-Bold"
                or "Times-Italic" or "Times-BoldItalic" or "Courier" or "Courier-Bold"
                or "Courier-Oblique" or "Courier-BoldOblique";
    }

    public static string StandardFor(string face)
    {
        var bold = face.Contains("Bold");
        var italic = face.Contains("Italic");
        var serif = face.StartsWith("LiberationSerif", StringComparison.Ordinal);
        var mono = face.StartsWith("LiberationMono", StringComparison.Ordinal);
        var family = serif ? "Times" : mono ? "Courier" : "Helvetica";
        // Times uses Italic and Roman, the others Oblique and a bare family name:
        // "LiberationSans-BoldItalic" becomes "Helvetica-BoldOblique".
        return serif
            ? bold ? italic ? "Times-BoldItalic" : "Times-Bold"
                : italic ? "Times-Italic" : "Times-Roman"
            : bold ? italic ? $"{family}-BoldOblique" : $"{family}-Bold"
                : italic ? $"{family}-Oblique" : family;
    }

    /// <summary>
    /// Returns null when no resource named NorroNix.Fonts.&lt;face&gt;.ttf is embedded.
    /// </summary>
    public static byte[] Data(string face) => Cache.GetOrAdd(face, f =>
    {
        var resource = $"NorroNix.Fonts.{f}.ttf";
        using var stream = typeof(FallbackFonts).Assembly.GetManifestResourceStream(resource);

        // The null is cached too, so later calls for that face skip the resource lookup.
        if (stream is null)
        {
            return null;
        }

        using var memory = new MemoryStream();
        stream.CopyTo(memory);
        return memory.ToArray();
    });

    /// <summary>
    /// "LiberationSerif-BoldItalic" becomes "Liberation Serif Bold Italic", and
    /// "LiberationSans-Regular" becomes "Liberation Sans".
    /// </summary>
    public static string Describe(string face) =>
        face.Replace("Liberation", "Liberation ")
            .Replace("-Regular", "")
            .Replace("-", " ")
            .Replace("BoldItalic", "Bold Italic");
}
