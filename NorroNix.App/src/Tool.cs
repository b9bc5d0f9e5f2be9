namespace NorroNix.App;

/// <summary>A tool offered to the user, with its description and category.</summary>
internal sealed record Tool(string Id, string Name, string Description, ToolCategory Category, string Icon, bool Ready);
