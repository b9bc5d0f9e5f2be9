/*
 * Builds one fixed sRGB ICC display profile in memory, once and on first use. BuildSrgb writes
 * each tag's data into a buffer placed after the 128-byte header and the tag table, recording
 * absolute offsets as it goes, then fills the header and the table from those offsets. The three
 * tone-curve tags share one copy of the curve. All tag data starts on a 4-byte boundary.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace NorroNix.Engine.Cos;

/// <summary>
/// A complete sRGB IEC61966-2.1 profile built in code, with a sampled 1024-point tone curve.
/// </summary>
internal static class IccProfile {
    public const string SrgbName = "sRGB IEC61966-2.1";

    /// <summary>
    /// Lazy builds the bytes on the first read of SrgbProfile and hands the same array to every
    /// later caller.
    /// </summary>
    static readonly Lazy<byte[]> Srgb = new(BuildSrgb);
    public static byte[] SrgbProfile => Srgb.Value;

    static byte[] BuildSrgb() {
        var tags = new List<(string Tag, byte[] Data)> {
            ("desc", Description(SrgbName)),
            ("cprt", Text("No copyright, use freely")),
            ("wtpt", Xyz(0.9642, 1.0, 0.8249)),
            ("rXYZ", Xyz(0.4360747, 0.2225045, 0.0139322)),
            ("gXYZ", Xyz(0.3850649, 0.7168786, 0.0971045)),
            ("bXYZ", Xyz(0.1430804, 0.0606169, 0.7141733)),
        };
        var curve = Curve();
        // The table holds a 4-byte count plus 12 bytes per entry, and the three TRC entries are
        // added to the six tags: 4 + 9 × 12 = 112, so the data starts at Align(240) = 240.
        var table = 4 + (tags.Count + 3) * 12;
        var body = Align(128 + table);
        var index = new List<(string Tag, int At, int Size)>();
        using var buffer = new MemoryStream();
        foreach (var (tag, data) in tags) {
            // Offsets count from the start of the profile, not from the buffer, so the body offset
            // is added.
            index.Add((tag, body + (int)buffer.Length, data.Length));
            buffer.Write(data); Pad(buffer);
        }

        var curveAt = body + (int)buffer.Length;
        buffer.Write(curve); Pad(buffer);
        // The three channels use one curve, so their entries carry the same offset and size.
        foreach (var tag in new[] { "rTRC", "gTRC", "bTRC" }) index.Add((tag, curveAt, curve.Length));

        var size = body + (int)buffer.Length;
        var profile = new byte[size];
        var at = profile.AsSpan();
        BinaryPrimitives.WriteUInt32BigEndian(at[0..], (uint)size);
        // Version 2.1 in ICC's encoding, with the major version in the top byte.
        BinaryPrimitives.WriteUInt32BigEndian(at[8..], 0x02100000);
        Ascii(at[12..], "mntr");
        Ascii(at[16..], "RGB ");
        Ascii(at[20..], "XYZ ");
        // A fixed creation date, 2024-01-01 00:00:00, keeps the profile's bytes the same on every build.
        foreach (var (v, i) in new[] { 2024, 1, 1, 0, 0, 0 }.Select((v, i) => (v, i)))
            BinaryPrimitives.WriteUInt16BigEndian(at[(24 + i * 2)..], (ushort)v);
        Ascii(at[36..], "acsp"); Ascii(at[40..], "MSFT");
        // The D50 illuminant, as s15Fixed16 values, matching the white point tag.
        Fixed(at[68..], 0.9642); Fixed(at[72..], 1.0); Fixed(at[76..], 0.8249);
        BinaryPrimitives.WriteUInt32BigEndian(at[128..], (uint)index.Count);
        for (var i = 0; i < index.Count; i++) {
            var e = 132 + i * 12;
            Ascii(at[e..], index[i].Tag);
            BinaryPrimitives.WriteUInt32BigEndian(at[(e + 4)..], (uint)index[i].At);
            BinaryPrimitives.WriteUInt32BigEndian(at[(e + 8)..], (uint)index[i].Size);
        }
        buffer.ToArray().CopyTo(profile, body);
        return profile;
    }

    static byte[] Description(string text) {
        var value = Encoding.ASCII.GetBytes(text + "\0");
        // Space for the type header and count, the ASCII text, an empty Unicode language code and
        // count (8 bytes), and an empty ScriptCode code and count (3 bytes) with its 67-byte
        // buffer.
        var d = new byte[12 + value.Length + 8 + 3 + 67];
        Ascii(d, "desc");
        // Records the ASCII count; the Unicode and ScriptCode parts stay empty.
        BinaryPrimitives.WriteUInt32BigEndian(d.AsSpan(8), (uint)value.Length);
        value.CopyTo(d, 12);
        return d;
    }
    static byte[] Text(string text) { var value = Encoding.ASCII.GetBytes(text + "\0"); var d = new byte[8 + value.Length]; Ascii(d, "text"); value.CopyTo(d, 8); return d; }
    static byte[] Xyz(double x, double y, double z) {
        var d = new byte[20]; Ascii(d, "XYZ ");
        Fixed(d.AsSpan(8), x); Fixed(d.AsSpan(12), y); Fixed(d.AsSpan(16), z);
        return d;
    }
    static byte[] Curve() {
        const int n = 1024;
        var d = new byte[12 + n * 2]; Ascii(d, "curv");
        BinaryPrimitives.WriteUInt32BigEndian(d.AsSpan(8), n);
        for (var i = 0; i < n; i++) {
            // Samples the sRGB decoding curve evenly over 0 to 1: i = 0 gives 0 and i = 1023 gives
            // 65535.
            var v = i / (double)(n - 1);
            var e = v <= 0.04045 ? v / 12.92 : Math.Pow((v + 0.055) / 1.055, 2.4);
            BinaryPrimitives.WriteUInt16BigEndian(d.AsSpan(12 + i * 2), (ushort)Math.Round(e * 65535));
        }
        return d;
    }
    /// <summary>
    /// s15Fixed16: 0.9642 × 65536 = 63189.6, which rounds to 63190.
    /// </summary>
    static void Fixed(Span<byte> at, double value) => BinaryPrimitives.WriteInt32BigEndian(at, (int)Math.Round(value * 65536));
    static void Ascii(Span<byte> at, string text) => Encoding.ASCII.GetBytes(text).CopyTo(at);
    /// <summary>
    /// Rounds up to a multiple of 4, so 241 becomes 244.
    /// </summary>
    static int Align(int value) => (value + 3) & ~3;
    static void Pad(MemoryStream stream) { while (stream.Length % 4 != 0) stream.WriteByte(0); }
}
