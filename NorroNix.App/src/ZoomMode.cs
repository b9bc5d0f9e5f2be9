namespace NorroNix.App;

/// <summary>
/// How the page size follows the window: the page's width fills it, the whole page fits in it, or
/// a fixed percentage. Fit-to-width comes first, so it is the default value.
/// </summary>
internal enum ZoomMode { FitWidth, FitPage, Percent }
