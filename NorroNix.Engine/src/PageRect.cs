namespace NorroNix.Engine;

/// <summary>
/// A page-space rectangle in PDF points, with <b>y-down</b> axes: x to the
/// right, y downwards, so <c>Top</c> lies above <c>Bottom</c>.
/// </summary>
public readonly record struct PageRect(
    double Left, double Top, double Right, double Bottom)
{
    public double Width => Right - Left;

    /// <summary>
    /// Positive when Bottom lies below Top, since y grows downwards.
    /// </summary>
    public double Height => Bottom - Top;

    /// <summary>
    /// Zero-size or inverted rectangles count as empty.
    /// </summary>
    public bool IsEmpty => Width <= 0 || Height <= 0;

    public bool Contains(double x, double y) =>
        x >= Left && x <= Right && y >= Top && y <= Bottom;

    /// <summary>
    /// How far the given point is from this rectangle (0 when it is inside),
    /// in points.
    /// </summary>
    public double DistanceTo(double x, double y)
    {
        // Example: rect 0,0,10,10 and point 13,14 give dx 3, dy 4, so the distance is 5.
        var dx = Math.Max(Math.Max(Left - x, 0), x - Right);
        var dy = Math.Max(Math.Max(Top - y, 0), y - Bottom);
        return Math.Sqrt(dx * dx + dy * dy);
    }

    public PageRect Union(PageRect other) => new(
        Math.Min(Left, other.Left), Math.Min(Top, other.Top),
        Math.Max(Right, other.Right), Math.Max(Bottom, other.Bottom));
}
