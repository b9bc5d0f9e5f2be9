namespace NorroNix.Engine.Security;

/// <summary>
/// What cleaning a document for redaction treats as part of a word and what it doesn't.
/// </summary>
internal static class CleanDocument
{
    /// <summary>
    /// Characters trimmed off either end of a word before it counts as a redacted word: spaces,
    /// punctuation, quotes, brackets and dashes, so "(Smith)," and "Smith" are the same word.
    /// </summary>
    public static readonly char[] WordNoise =
    [
        ' ', '\t', '\r', '\n', '\f', '\v', '\u00A0',
        '.', ',', ';', ':', '!', '?', '¡', '¿', '…',
        '"', '\'', '“', '”', '‘', '’', '‚', '„', '«', '»', '‹', '›', '`', '´',
        '(', ')', '[', ']', '{', '}', '<', '>',
        '-', '‐', '‑', '–', '—', '_', '/', '\\', '|',
        '*', '•', '·', '#', '~',
    ];
}
