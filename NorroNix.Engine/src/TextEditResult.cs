namespace NorroNix.Engine;

/// <summary>Outcome of changing a paragraph's text: whether it was done, and what to tell the person either way.</summary>
public sealed record TextEditResult(bool Succeeded, string Message)
{
    public static TextEditResult Success(string message) => new(true, message);

    /// <summary>Nothing was changed; the message says why.</summary>
    public static TextEditResult Failure(string message) => new(false, message);
}
