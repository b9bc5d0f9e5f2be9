namespace NorroNix.App.Dialogs;

/// <summary>Where a new PDF is made from: pictures, a scanner, or an Office document.</summary>
internal enum CreateSource { Pictures, Scanner, Office }
