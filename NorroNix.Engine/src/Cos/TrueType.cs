/*
 * Parses enough of a TrueType font's bytes to map Unicode to glyph indices and glyph indices to
 * advance widths. Read walks the table directory once, keeps offsets into the same byte array and
 * reads the font-wide metrics into init-only properties. GlyphFor and Advance later read the cmap
 * subtable and hmtx through those stored offsets, so the array must stay unchanged while the
 * object is in use.
 */
using System.Buffers.Binary;

namespace NorroNix.Engine.Cos;

/// <summary>
/// The reader a third-party TrueType needs: sfnt table directory, head for units-per-em, hhea and hmtx
/// for the advances (PDF 32000-1:2008 §9.7.4), and the format-4 cmap for character codes — a simple font
/// code is an 8-bit one, which the (3,1) unicode subtable serves. Anything else reports unusable.
/// </summary>
internal sealed class TrueType
{
    private readonly byte[] _data;
    private readonly int _hmtx;
    /// <summary>
    /// Count of full advance entries in hmtx, taken from hhea; glyphs past this count share the
    /// last entry's advance.
    /// </summary>
    private readonly int _metrics;
    /// <summary>
    /// Absolute offset of the chosen format-4 subtable, not of the cmap table itself.
    /// </summary>
    private readonly int _cmap;

    private TrueType(byte[] data, int hmtx, int metrics, int cmap)
    {
        _data = data;
        _hmtx = hmtx;
        _metrics = metrics;
        _cmap = cmap;
    }

    public int UnitsPerEm { get; private init; }

    public int[] BoundingBox { get; private init; } = [];

    public int Ascent { get; private init; }

    public int Descent { get; private init; }

    public int CapHeight { get; private init; }

    public int ItalicAngle { get; private init; }

    public static TrueType? Read(byte[] data)
    {
        int U16(int at) => BinaryPrimitives.ReadUInt16BigEndian(data.AsSpan(at));
        int S16(int at) => BinaryPrimitives.ReadInt16BigEndian(data.AsSpan(at));
        // Truncated data or a missing required table surfaces as one of the exceptions caught
        // below, so such a font yields null instead of throwing.
        try
        {
            Dictionary<string, int> directory = [];
            ushort count = BinaryPrimitives.ReadUInt16BigEndian(data.AsSpan(4));
            for (int i = 0; i < count; i++)
            {
                // Each 16-byte directory record holds a four-byte tag and, at +8, the table's
                // offset; a repeated tag keeps the later offset.
                int entry = 12 + (i * 16);
                directory[System.Text.Encoding.ASCII.GetString(data, entry, 4)] = (int)BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(entry + 8));
            }

            int head = directory["head"];
            int hhea = directory["hhea"];
            int os2 = directory.GetValueOrDefault("OS/2", -1);
            int post = directory.GetValueOrDefault("post", -1);

            int cmap = directory["cmap"];
            int unicode = -1;
            // Every encoding record is scanned, so if several are platform 3 encoding 1, the last
            // one wins.
            for (int i = 0; i < U16(cmap + 2); i++)
            {
                int record = cmap + 4 + (i * 8);
                if (U16(record) == 3 && U16(record + 2) == 1)
                {
                    unicode = cmap + (int)BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(record + 4));
                }
            }

            if (unicode < 0 || U16(unicode) != 4)
            {
                return null;
            }

            return new TrueType(data, directory["hmtx"], U16(hhea + 34), unicode)
            {
                UnitsPerEm = U16(head + 18),
                BoundingBox = [S16(head + 36), S16(head + 38), S16(head + 40), S16(head + 42)],
                Ascent = S16(hhea + 4),
                Descent = S16(hhea + 6),
                CapHeight = os2 >= 0 && U16(os2) >= 2 ? S16(os2 + 88) : S16(hhea + 4),
                ItalicAngle = post >= 0 ? BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(post + 4)) >> 16 : 0,
            };
        }
        catch (Exception ex) when (ex is ArgumentOutOfRangeException or KeyNotFoundException or IndexOutOfRangeException)
        {
            return null;
        }
    }

    public int GlyphFor(int unicode)
    {
        int U16(int at) => BinaryPrimitives.ReadUInt16BigEndian(_data.AsSpan(at));
        if (unicode is < 0 or > 0xFFFF)
        {
            return 0;
        }

        // The segment count is stored doubled, and the four parallel arrays follow it, with a
        // two-byte pad between the end codes and the start codes.
        int segments = U16(_cmap + 6) / 2;
        int end = _cmap + 14;
        int start = end + (segments * 2) + 2;
        int delta = start + (segments * 2);
        int range = delta + (segments * 2);
        for (int i = 0; i < segments; i++)
        {
            // Segments are sorted by end code, so the first segment whose end reaches the code is
            // the only one that can hold it.
            if (unicode <= U16(end + (i * 2)))
            {
                int first = U16(start + (i * 2));
                if (unicode < first)
                {
                    return 0;
                }

                short idDelta = (short)U16(delta + (i * 2));
                int idRange = U16(range + (i * 2));
                if (idRange == 0)
                {
                    // Delta arithmetic wraps modulo 65536, so code 0x41 with a delta of -29 gives
                    // glyph 36.
                    return (unicode + idDelta) & 0xFFFF;
                }

                // The range offset is relative to its own slot in the array, so adding it to that
                // slot's address lands in the glyph index array.
                int glyphIndex = U16(range + (i * 2) + idRange + ((unicode - first) * 2));
                return glyphIndex != 0 ? (glyphIndex + idDelta) & 0xFFFF : 0;
            }
        }

        return 0;
    }

    public int Advance(int glyph)
    {
        // Glyphs at or beyond the metric count reuse the last advance; each entry is four bytes,
        // with the advance first.
        int index = Math.Min(glyph, _metrics - 1);
        return BinaryPrimitives.ReadUInt16BigEndian(_data.AsSpan(_hmtx + (index * 4)));
    }
}
