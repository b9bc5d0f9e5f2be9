/*
 * Reports a PDF/A conversion, where having output bytes alone means success.
 */
namespace NorroNix.Engine;

/// <summary>
/// Outcome of a PDF/A conversion.
/// </summary>
public sealed record PdfAResult(
    byte[]? Pdf,
    string Message,
    IReadOnlyList<string> Notes)
{
    public bool Succeeded => Pdf != null;

    /// <summary>
    /// Omitted notes become an empty list rather than null.
    /// </summary>
    public static PdfAResult Failure(string message,
        IReadOnlyList<string>? notes = null)
        => new(null, message, notes ?? Array.Empty<string>());
}
