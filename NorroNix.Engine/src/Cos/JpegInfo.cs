namespace NorroNix.Engine.Cos;

/// <summary>
/// Reads the frame header of a JPEG stream: its pixel size and component count, from the
/// bytes as stored, with no decoding.
/// </summary>
public static class JpegInfo
{
    /// <summary>
    /// The pixel size and component count from a JPEG's own marker segments. Null when the
    /// stream is not a JPEG or no frame header is found.
    /// </summary>
    public static (int Width, int Height, int Components)? Read(byte[] jpeg)
    {
        if (jpeg.Length < 4 || jpeg[0] != 0xFF || jpeg[1] != 0xD8)
        {
            return null;
        }
        int i = 2;
        while (i + 4 <= jpeg.Length)
        {
            if (jpeg[i] != 0xFF)
            {
                return null;
            }
            byte marker = jpeg[i + 1];
            if (marker == 0xFF)
            {
                // Any run of 0xFF bytes may come before a marker code.
                i++; // fill byte, the marker starts on the next one
                continue;
            }
            if ((marker is >= 0xD0 and <= 0xD7) || marker == 0x01 || marker == 0xD8)
            {
                i += 2; // standalone markers carry no length
                continue;
            }
            int length = (jpeg[i + 2] << 8) | jpeg[i + 3];
            // The length counts its own two bytes but not the marker, so a segment ends at i + 2 +
            // length.
            if (length < 2 || i + 2 + length > jpeg.Length)
            {
                return null;
            }
            // C4, C8 and CC share the SOF range but are DHT, JPG and DAC, not frame headers.
            if (marker is >= 0xC0 and <= 0xCF and not (0xC4 or 0xC8 or 0xCC))
            {
                if (length >= 8)
                {
                    // The frame header gives height before width, after the precision byte.
                    int height = (jpeg[i + 5] << 8) | jpeg[i + 6];
                    int width = (jpeg[i + 7] << 8) | jpeg[i + 8];
                    // This reads offset i + 9, so for a segment that ends exactly at the buffer
                    // end this needs length of at least 8.
                    return (width, height, jpeg[i + 9]);
                }
                return null;
            }
            i += 2 + length;
        }
        return null;
    }
}
