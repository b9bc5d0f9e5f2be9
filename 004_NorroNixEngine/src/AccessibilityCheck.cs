namespace NorroNix.Engine;

/// <summary>
/// What a PDF/UA check concluded, with either a concrete fix to apply or, for the checks that have to
/// wait for the page to be seen, what to do with it.
/// </summary>
public enum AccessibilityFix
{
    /// <summary>
    /// No fix applies.
    /// </summary>
    None,
    TaggedStructure,
    DocumentLanguage,
    DocumentTitle,
    DisplayTitle,
    ListNumbering,
    FormFields,
    /// <summary>
    /// Page text has to be recognised, a fix that waits for the page to be seen.
    /// </summary>
    RecogniseText,
    RemoveEmptyBoxes,
    /// <summary>
    /// Content on the page is marked as decoration, which is decided only after the page is seen.
    /// </summary>
    MarkDecoration,
}

/// <summary>The outcome of one accessibility check: its name, status and detail, the fix that applies, and the pages concerned.</summary>
public sealed record AccessibilityCheck(
    string Name,
    AccessibilityStatus Status,
    string Detail,
    AccessibilityFix Fix = AccessibilityFix.None,
    IReadOnlyList<int>? Pages = null);
