namespace NorroNix.Engine;

/// <summary>One recognised word and where it sits on the page.</summary>
public sealed record OcrWord(string Text, PageRect Box);
