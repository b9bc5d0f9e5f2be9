namespace NorroNix.Engine;

/// <summary>An RGB ink colour.</summary>
public readonly record struct InkColor(byte R, byte G, byte B)
{
    /// <summary>A deep signature blue.</summary>
    public static InkColor SignatureBlue => new(26, 46, 110);

    /// <summary>Black ink.</summary>
    public static InkColor Black => new(0, 0, 0);
}
