namespace NorroNix.Engine;

/// <summary>One entry in a document's outline, with the entries nested under it.</summary>
/// <param name="Title">The bookmark's text as shown.</param>
/// <param name="Page">The zero-based page it goes to, or -1 when it goes nowhere in this document.</param>
/// <param name="Children">The bookmarks nested under this one, in order.</param>
public sealed record Bookmark(string Title, int Page, IReadOnlyList<Bookmark> Children);
