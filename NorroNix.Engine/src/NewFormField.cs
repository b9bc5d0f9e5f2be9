namespace NorroNix.Engine;

/// <summary>
/// Describes a new AcroForm field of a chosen kind.
/// </summary>
public sealed record NewFormField(
    int PageIndex,
    PageRect Box,
    NewFieldKind Kind,
    string Label,
    bool Required = false);
