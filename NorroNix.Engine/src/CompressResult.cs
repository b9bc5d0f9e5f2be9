namespace NorroNix.Engine;

/// <summary>Result of compressing a PDF's images.</summary>
public sealed record CompressResult(byte[] Pdf, long Before, long After, int PicturesShrunk, string Problem)
{
    /// <summary>
    /// Zero when either size is missing, e.g. a failure; Before 1000, After 250 gives 75, and a
    /// larger After gives a negative percent.
    /// </summary>
    public int PercentSmaller => Before > 0 && After > 0
        ? (int)Math.Round(100.0 * (Before - After) / Before)
        : 0;

    /// <summary>Build a failed result that still records the size before compressing.</summary>
    public static CompressResult Failure(string problem, long before = 0)
        => new(null, before, 0, 0, problem);
}
