using System.Text;
using System.Text.RegularExpressions;

namespace NorroNix.Engine;

/// <summary>
/// One paragraph of flowing text on a page, as the editor offers it: its words, where it lies on the
/// page as shown (fractions of the page, y down), the font and size it is mostly set in, and why it
/// can't be edited, if it can't.
/// </summary>
/// <param name="PageIndex">The page it is on, from 0.</param>
/// <param name="Text">Its words, lines joined the way the flow intended.</param>
/// <param name="Bounds">Where it lies, in fractions of the page as shown.</param>
/// <param name="FontName">The PDF name of the font that carries the most characters.</param>
/// <param name="FontSize">That font's size in points, to one decimal.</param>
/// <param name="Color">The fill colour of that font's text.</param>
/// <param name="Align">How its lines sit.</param>
/// <param name="LineCount">How many lines it runs to.</param>
/// <param name="MixedStyles">More than one font, or a size more than 10% off the main one.</param>
/// <param name="CannotEdit">Why it can't be edited, in words for a person; <c>null</c> when it can.</param>
public sealed record PageParagraph(
    int PageIndex,
    string Text,
    PageRect Bounds,
    string FontName,
    double FontSize,
    InkColor Color,
    TextAlign Align,
    int LineCount,
    bool MixedStyles,
    string? CannotEdit)
{
    /// <summary>The page objects (by their index on the page) the paragraph is drawn with, in drawing order.</summary>
    public IReadOnlyList<int> Objects { get; init; } = [];

    /// <summary>The id NorroNix gave the paragraph when it last wrote it, or <c>null</c> for text it never wrote.</summary>
    public int? Id { get; init; }

    /// <summary>The height in points of the page's box before any rotation, or <c>null</c> when unknown.</summary>
    public double? PageHeight { get; init; }

    public bool CanEdit => CannotEdit is null;

    /// <summary>
    /// The font's name as a person would write it: without a subset tag, with spaces between
    /// its words — "ABCDEF+TimesNewRoman-Bold" gives "Times New Roman Bold".
    /// </summary>
    public string FontDisplayName => DisplayName(FontName);

    /// <summary>
    /// Whether <paramref name="other"/> is this same paragraph read again: same page, words, font and
    /// place. The object list isn't compared, since a fresh read gives a fresh list.
    /// </summary>
    public bool SameAs(PageParagraph? other) =>
        other is not null
        && other.PageIndex == PageIndex
        && other.Text == Text
        && other.FontName == FontName
        && Math.Abs(other.Bounds.Left - Bounds.Left) < 1e-4
        && Math.Abs(other.Bounds.Top - Bounds.Top) < 1e-4
        && Math.Abs(other.Bounds.Right - Bounds.Right) < 1e-4
        && Math.Abs(other.Bounds.Bottom - Bounds.Bottom) < 1e-4;

    internal static string DisplayName(string fontName)
    {
        var name = Regex.Replace(fontName ?? "", @"^[A-Z]{6}\+", "");
        if (name.Length == 0)
            return "an unnamed font";
        if (name.StartsWith("Liberation", StringComparison.Ordinal))
            return FallbackFonts.Describe(name);
        // Words start at a capital that follows a lower-case letter or digit, and hyphens and
        // commas part words too: "Arial,BoldItalic" gives "Arial Bold Italic".
        var b = new StringBuilder(name.Length + 8);
        for (int i = 0; i < name.Length; i++)
        {
            char c = name[i];
            if (c is '-' or ',' or '_')
            {
                if (b.Length > 0 && b[^1] != ' ') b.Append(' ');
                continue;
            }
            if (char.IsUpper(c) && i > 0 && (char.IsLower(name[i - 1]) || char.IsDigit(name[i - 1])) && b.Length > 0 && b[^1] != ' ')
                b.Append(' ');
            b.Append(c);
        }
        return b.ToString().Trim();
    }
}
