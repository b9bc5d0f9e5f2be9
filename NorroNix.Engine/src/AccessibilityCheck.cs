namespace NorroNix.Engine;

/// <summary>The outcome of one accessibility check: its name, status and detail, the fix that applies, and the pages concerned.</summary>
public sealed record AccessibilityCheck(
    string Name,
    AccessibilityStatus Status,
    string Detail,
    AccessibilityFix Fix = AccessibilityFix.None,
    IReadOnlyList<int>? Pages = null);
