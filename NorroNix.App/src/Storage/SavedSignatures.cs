using System.Text.Json;

namespace NorroNix.App.Storage;

/// <summary>
/// A drawn/typed signature, captured at natural size so it can be placed crisply at any
/// size. Strokes are normalized points (0–1) on the writing surface; the caller maps them
/// onto the target box when rendering. <see cref="ImagePixels"/>, when not empty, is the
/// rasterized signature of <see cref="ImageWidth"/> × <see cref="ImageHeight"/> pixels.
/// </summary>
internal sealed record SignatureArtwork
{
    /// <summary>
    /// Kind tells ink strokes, typed text and a picture apart; the fields for the other kinds stay
    /// at their defaults.
    /// </summary>
    public string Kind { get; init; } = "ink";
    public List<List<double[]>> Strokes { get; init; } = [];
    /// <summary>Width ÷ height of the image area this was drawn on.</summary>
    public double Aspect { get; init; } = 3.0;
    public string Text { get; init; } = "";
    public SignatureFont Font { get; init; } = SignatureFont.Handwritten;
    public int ImageWidth { get; init; }
    public int ImageHeight { get; init; }
    public byte[] ImagePixels { get; init; } = [];
    /// <summary>True for initials rather than a full signature.</summary>
    public bool IsInitials { get; init; }

    /// <summary>The strokes as plain (x, y) point lists for the Avalonia preview.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public IReadOnlyList<IReadOnlyList<(double X, double Y)>> InkStrokes =>
        Strokes.Select(s => (IReadOnlyList<(double X, double Y)>)s
            .Where(p => p.Length == 2).Select(p => (p[0], p[1])).ToList()).ToList();
}

internal static class SavedSignatures
{
    public const int MaxSaved = 8;

    /// <summary>
    /// The cap is 48 MiB, enough for eight rasterised signatures serialised as JSON.
    /// </summary>
    private static ProtectedStore Store(string? folder) => new(
        Path.Combine(folder ?? ProtectedStore.Folder, "signatures.bin"), 48 << 20);

    public static List<SignatureArtwork> Load(string? folder = null)
    {
        try
        {
            byte[]? data = Store(folder).Read();
            // An unreadable or invalid store gives an empty list, so the next Add replaces it and
            // saves only the new signature.
            return data is null ? []
                : JsonSerializer.Deserialize<List<SignatureArtwork>>(data) ?? [];
        }
        catch (JsonException) { return []; }
    }

    public static bool Add(SignatureArtwork artwork, string? folder = null)
    {
        var saved = Load(folder);
        // Newest first; once there are more than MaxSaved, the oldest are dropped when saving.
        saved.Insert(0, artwork);
        return Store(folder).Write(JsonSerializer.SerializeToUtf8Bytes(saved.Take(MaxSaved).ToList()));
    }

    public static bool Remove(int index, string? folder = null)
    {
        var saved = Load(folder);
        // The uint cast rejects negative indexes and indexes past the end in a single comparison.
        if ((uint)index >= (uint)saved.Count) return false;
        saved.RemoveAt(index);
        return Store(folder).Write(JsonSerializer.SerializeToUtf8Bytes(saved));
    }
}
