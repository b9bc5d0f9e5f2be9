namespace NorroNix.Engine;

/// <summary>A picture's JPEG bytes together with its pixels.</summary>
public sealed record PictureSource(byte[] Jpeg, RenderedPage Pixels);
