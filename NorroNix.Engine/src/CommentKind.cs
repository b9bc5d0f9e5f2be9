using NorroNix.Engine.Internals.Pdf;

namespace NorroNix.Engine;

// ----------------------------------------------------------------------------
// COMMENTS + AUTHORING TOOLS -- the marks on a page.
// ----------------------------------------------------------------------------
/// <summary>What kind of mark a comment is.</summary>
public enum CommentKind
{
    /// <summary>
    /// Other catches any mark that fits none of the named kinds.
    /// </summary>
    Highlight, Underline, StrikeOut, Squiggly, Note, TextBox, Drawing, Shape, Stamp, Other
}
