namespace NorroNix.Engine.Cos;

/// <summary>
/// Stream filters beyond Flate: LZW, RunLength and the ASCII filters.
/// </summary>
internal static class Filters
{
    /// <summary>LZW as the PDF spec defines it: MSB-first 9-12 bit codes, code 256 clears the table, 257 ends.</summary>
    public static byte[] LzwDecode(ReadOnlySpan<byte> data, bool earlyChange = true, long limit = CosDocument.MaxDecodedStream)
    {
        using var output = new MemoryStream();
        // Codes 0-255 are single bytes and 256/257 are placeholders, so the first learned entry is
        // 258.
        var table = new List<byte[]>(4096);
        void Reset()
        {
            table.Clear();
            for (int i = 0; i < 256; i++) table.Add([(byte)i]);
            table.Add([]);                          // 256 clear
            table.Add([]);                          // 257 end
        }
        Reset();
        int bits = 9;
        byte[]? previous = null;
        long accumulator = 0;
        int count = 0;
        foreach (byte b in data)
        {
            // Older bits shift off the top, and the mask below keeps only the current code.
            accumulator = accumulator << 8 | b;
            count += 8;
            while (count >= bits)
            {
                int code = (int)(accumulator >> count - bits & (1 << bits) - 1);
                count -= bits;
                // After a clear the next code is a plain byte, so no entry is added for it.
                if (code == 256) { Reset(); bits = 9; previous = null; continue; }
                if (code == 257) return output.ToArray();
                byte[] entry;
                if (code < table.Count)
                {
                    entry = table[code];
                    // The new entry is the previous string followed by the first byte of this one.
                    if (previous != null) table.Add([.. previous, entry[0]]);
                }
                else if (code == table.Count && previous != null)
                {
                    // The code is being defined by this very step: the previous string plus its
                    // own first byte, which is previous[0].
                    entry = [.. previous, previous[0]];
                    table.Add(entry);
                }
                else throw new CosException("A compressed stream is damaged.");
                output.Write(entry);
                // Output is capped at limit, which is 256 MiB by default.
                if (output.Length > limit) throw new CosException("A compressed stream is too large.");
                previous = entry;
                // With early change the width grows one code early. A table of 511 entries already
                // reads 10-bit codes.
                int next = table.Count + (earlyChange ? 1 : 0);
                bits = next >= 4096 ? 12 : next >= 2048 ? 12 : next >= 1024 ? 11 : next >= 512 ? 10 : 9;
            }
        }
        return output.ToArray();
    }

    public static byte[] Ascii85Decode(ReadOnlySpan<byte> data)
    {
        using var output = new MemoryStream();
        Span<int> group = stackalloc int[5];
        int length = 0;
        foreach (byte c in data)
        {
            if (c == '~') break;                                                // end marker: ~>
            if (c is 0 or 9 or 10 or 12 or 13 or 32) continue;                 // whitespace
            // 'z' means four zero bytes only at a group boundary. Inside a group it fails the
            // range check below.
            if (c == 'z' && length == 0) { output.Write([0, 0, 0, 0]); continue; }
            if (c < 33 || c > 117) throw new CosException("A stream's ASCII85 text is damaged.");
            group[length++] = c - 33;
            if (length == 5) { WriteGroup(output, group, 4); length = 0; }
        }
        // A single leftover digit carries no byte and is dropped. n digits are padded with 'u'
        // (84) and give n-1 bytes.
        if (length > 1)
        {
            for (int i = length; i < 5; i++) group[i] = 84;       // pad with 'u'
            WriteGroup(output, group, length - 1);
        }
        return output.ToArray();
    }

    public static byte[] AsciiHexDecode(ReadOnlySpan<byte> data)
    {
        using var output = new MemoryStream();
        int high = -1;
        foreach (byte c in data)
        {
            if (c == '>') break;
            int digit = ((char)c) switch
            {
                >= '0' and <= '9' => c - '0',
                >= 'a' and <= 'f' => c - 'a' + 10,
                >= 'A' and <= 'F' => c - 'A' + 10,
                _ => -1
            };
            if (digit < 0) continue;                              // whitespace and junk
            // high holds the first nibble of a pair, and -1 means none is pending.
            if (high < 0) high = digit; else { output.WriteByte((byte)(high << 4 | digit)); high = -1; }
        }
        if (high >= 0) output.WriteByte((byte)(high << 4));       // odd digit pads with 0
        return output.ToArray();
    }

    // RunLengthDecode: 128 = EOD; a length byte 0..127 copies that many+1 literal bytes,
    // 129..255 repeats the next byte 257-length times.
    public static byte[] RunLengthDecode(ReadOnlySpan<byte> data, long limit = CosDocument.MaxDecodedStream)
    {
        using var output = new MemoryStream();
        int i = 0;
        while (i < data.Length)
        {
            int run = data[i++];
            if (run == 128) break;
            if (run < 128)
            {
                // A literal run cut short by the end of the data copies only what is left.
                int n = Math.Min(run + 1, data.Length - i);
                output.Write(data.Slice(i, n));
                i += n;
            }
            else if (i < data.Length)
            {
                byte value = data[i++];
                // Length 254 repeats 3 times, and 129 repeats 128 times. A length byte with no
                // value byte after it writes nothing.
                for (int j = 0; j < 257 - run; j++) output.WriteByte(value);
            }
            if (output.Length > limit) throw new CosException("A compressed stream is too large.");
        }
        return output.ToArray();
    }

    /// <summary>5 base-85 digits to 4 bytes, big-endian.</summary>
    internal static void WriteGroup(MemoryStream output, Span<int> group, int bytes)
    {
        long value = 0;
        // Five digits can exceed 32 bits (84 in every place), hence long. The byte casts keep only
        // the low 32 bits.
        foreach (int d in group) value = value * 85 + d;
        // A partial group writes only its leading bytes.
        for (int i = 0; i < bytes; i++) output.WriteByte((byte)(value >> 24 - 8 * i));
    }
}
