namespace NorroNix.App;

/// <summary>The tab a tool is listed under on the start screen.</summary>
internal enum ToolCategory { Read, ESign, Edit, Convert }
