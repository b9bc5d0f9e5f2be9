namespace NorroNix.App.Dialogs;

/// <summary>What a PDF is exported as: a Word document, plain text, or one picture per page.</summary>
internal enum ExportFormat { Word, Text, Png, Jpeg }
