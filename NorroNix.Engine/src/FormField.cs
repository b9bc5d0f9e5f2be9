namespace NorroNix.Engine;

/// <summary>
/// One interactive form field on a page, identified by the
/// <see cref="PageIndex"/> and <see cref="AnnotIndex"/> of its widget.
/// </summary>
public sealed record FormField(
    int PageIndex,
    int AnnotIndex,
    string Name,
    string Label,
    FormFieldKind Kind,
    PageRect Rect,
    string Value,
    bool IsChecked,
    string ExportValue,
    IReadOnlyList<string> Options,
    int SelectedOption,
    bool IsReadOnly,
    bool IsRequired,
    bool IsMultiline,
    bool IsPassword);
