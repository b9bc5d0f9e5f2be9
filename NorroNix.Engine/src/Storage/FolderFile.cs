namespace NorroNix.Engine.Storage;

/// <summary>A file in a document folder.</summary>
/// <param name="Path">The file's path.</param>
/// <param name="Name">The file's name without its extension.</param>
/// <param name="Modified">When the file was last written.</param>
public sealed record FolderFile(string Path, string Name, DateTime Modified);
