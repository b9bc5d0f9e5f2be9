using NorroNix.Engine;

namespace NorroNix.App.Dialogs;

/// <summary>What goes in a new text box, and how it looks.</summary>
internal sealed record TextBoxChoice(string Text, double FontSize, InkColor Color);
