/*
 * Pairs a success flag with the written byte count or a failure message.
 */
namespace NorroNix.Engine;

/// <summary>Outcome of writing a document.</summary>
public sealed record SaveResult(bool Succeeded, long Bytes, string Message)
{
    /// <summary>
    /// Success leaves Message empty.
    /// </summary>
    public static SaveResult Success(long bytes)
        => new(true, bytes, "");

    public static SaveResult Failure(string message)
        => new(false, 0L, message);
}
