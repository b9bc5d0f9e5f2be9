namespace NorroNix.Engine.Inspection;

/// <summary>A paragraph that reads as a title: level 1 or 2, its words on one line, and its page from 0.</summary>
internal sealed record Heading(int Level, string Title, int PageIndex);
