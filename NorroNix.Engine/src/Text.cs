using NorroNix.Engine.Internals.Pdf;

namespace NorroNix.Engine;

// ----------------------------------------------------------------------------
// TEXT -- what's on the page, and thinking about it.
// ----------------------------------------------------------------------------
/// <summary>How a line sits when it is drawn.</summary>
public enum TextAlign { Left, Center, Right }

/// <summary>
/// How one extracted line ends, so a passage can be rebuilt the way it was written: the break stands
/// as a space, stays a real line break, or joins the next line with nothing between.
/// </summary>
internal enum LineEnd { Space, Break, Joined }
