using PDFiumCore;

namespace NorroNix.Engine;

/// <summary>Outcome of fitting text into a box.</summary>
public sealed record TextBoxResult(bool Succeeded, string Message, int Lines, bool RunsPastBox)
{
    /// <summary>
    /// Reports no lines and not running past the box, so a failed fit carries no partial layout.
    /// </summary>
    public static TextBoxResult Failure(string message)
        => new(false, message, 0, false);
}
