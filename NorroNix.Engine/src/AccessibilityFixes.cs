namespace NorroNix.Engine;

/// <summary>
/// Options controlling which accessibility fixes are applied.
/// </summary>
/// <param name="Title">Document title to write. <c>null</c> = none given.</param>
/// <param name="Language">Language tag to write, e.g. <c>"en-US"</c>. <c>null</c> = none given.</param>
/// <param name="Tags">Mark the PDF as tagged.</param>
/// <param name="FieldDescriptions">Add descriptions to form fields.</param>
/// <param name="TabOrder">Set the tab order on pages.</param>
/// <param name="LinkDescriptions">Add descriptions to link annotations.</param>
/// <param name="Bookmarks">Generate bookmarks.</param>
public sealed record AccessibilityFixes(
    string? Title = null,
    string? Language = null,
    bool Tags = false,
    bool FieldDescriptions = false,
    bool TabOrder = false,
    bool LinkDescriptions = false,
    bool Bookmarks = false);
