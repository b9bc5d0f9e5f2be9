/*
 * Turns PDF syntax held in memory into CosObject trees, one token or object at a time, from a
 * cursor that callers may move between reads. ReadObject looks at the first byte after whitespace
 * and comments. It hands names, literal strings, arrays, dictionaries and hex strings to their own
 * readers, while keywords and numbers go through ReadToken. Arrays and dictionaries call
 * ReadObject again with a depth one higher, so MaxDepth bounds recursion. MaxItems, MaxStringBytes
 * and a 256-byte cap on tokens and names bound how much a single object can allocate, and
 * malformed input is reported as a CosException.
 */
using System.Globalization;
using System.Text;

namespace NorroNix.Engine.Cos;

/// <summary>Reads COS objects and documents from a byte buffer.</summary>
internal sealed class CosParser(ReadOnlyMemory<byte> data)
{
    /// <summary>The deepest nesting of arrays and dictionaries that is accepted.</summary>
    public const int MaxDepth = 64;

    /// <summary>The most entries an array or dictionary may hold.</summary>
    public const int MaxItems = 1_000_000;

    /// <summary>The longest string that may be read.</summary>
    public const int MaxStringBytes = 16 * 1024 * 1024;

    /// <summary>
    /// Byte offset of the next unread byte; it is public and settable so a caller can jump to any
    /// offset and read from there, and every reader below advances it past what it consumes.
    /// </summary>
    public int Position { get; set; }

    /// <summary>
    /// Fetched from the stored memory on each use, since a span can't be kept as a field of a
    /// class.
    /// </summary>
    private ReadOnlySpan<byte> Span => data.Span;

    /// <summary>Whether a byte is PDF whitespace.</summary>
    public static bool IsWhitespace(byte b) => b is 0 or 9 or 10 or 12 or 13 or 32;

    /// <summary>Whether a byte is a PDF delimiter.</summary>
    public static bool IsDelimiter(byte b) => b is (byte)'(' or (byte)')' or (byte)'<' or (byte)'>'
        or (byte)'[' or (byte)']' or (byte)'{' or (byte)'}' or (byte)'/' or (byte)'%';

    /// <summary>Whether the parser has reached the end of the data.</summary>
    public bool AtEnd => Position >= Span.Length;

    /// <summary>Skips whitespace and `%` comments.</summary>
    public void SkipWhitespaceAndComments()
    {
        var span = Span;

        while (Position < span.Length)
        {
            var b = span[Position];

            if (IsWhitespace(b))
            {
                Position++;
                continue;
            }

            if (b == (byte)'%')
            {
                // The line break that ends a comment is left in place and is consumed as
                // whitespace by the next pass of the outer loop.
                while (Position < span.Length && span[Position] is not ((byte)'\r' or (byte)'\n'))
                {
                    Position++;
                }

                continue;
            }

            return;
        }
    }

    /// <summary>Reads the next token, or an empty string at the end of the data.</summary>
    public string ReadToken()
    {
        SkipWhitespaceAndComments();

        var span = Span;
        var start = Position;

        // A token stops at the first whitespace or delimiter, so when the next byte is a delimiter
        // such as `]` the token is empty, which is also what the end of the data gives.
        while (Position < span.Length && !IsWhitespace(span[Position]) && !IsDelimiter(span[Position]))
        {
            Position++;
        }

        // The limit is checked after scanning, so a longer run is rejected as a whole rather than
        // split into two tokens.
        if (Position - start > 256)
        {
            throw new CosException("A token is too long.");
        }

        return Encoding.ASCII.GetString(span[start..Position]);
    }

    /// <summary>Reads the next token only when it is `keyword`, leaving the position alone otherwise.</summary>
    public bool TryReadKeyword(string keyword)
    {
        // ReadToken also skips the whitespace and comments before the token, so restoring this
        // offset puts those back as well.
        var saved = Position;

        if (ReadToken() == keyword)
        {
            return true;
        }

        Position = saved;
        return false;
    }

    /// <summary>Reads the next token and requires it to be `keyword`.</summary>
    public void ExpectKeyword(string keyword)
    {
        if (!TryReadKeyword(keyword))
        {
            throw new CosException($"Expected '{keyword}'.");
        }
    }

    /// <summary>Reads a single object at the current position.</summary>
    public CosObject ReadObject(int depth = 0)
    {
        // Each array or dictionary passes depth + 1 to its items, so an item met at depth 65
        // throws.
        if (depth > MaxDepth)
        {
            throw new CosException("Objects are nested too deeply.");
        }

        SkipWhitespaceAndComments();

        if (AtEnd)
        {
            throw new CosException("Unexpected end of file.");
        }

        var span = Span;
        var b = span[Position];

        switch (b)
        {
            case (byte)'/':
                return ReadName();

            case (byte)'(':
                return ReadLiteralString();

            case (byte)'[':
                return ReadArray(depth);

            case (byte)'<':
                // A single `<` starts a hex string and `<<` a dictionary, so the second byte must
                // be checked before choosing.
                if (Position + 1 < span.Length && span[Position + 1] == (byte)'<')
                {
                    return ReadDictionary(depth);
                }

                return ReadHexString();

            default:
                var token = ReadToken();

                switch (token)
                {
                    case "true":
                        return new CosBool(true);

                    case "false":
                        return new CosBool(false);

                    case "null":
                        return CosNull.Instance;

                    // Reached when the byte that led here is a delimiter with no reader of its
                    // own, such as `)`, `]`, `>` or `{`, because ReadToken then returns an empty
                    // token.
                    case "":
                        throw new CosException($"Unexpected character '{(char)b}'.");

                    default:
                        // Any other token must parse as a number with an optional sign and decimal
                        // point, and everything else is rejected as an unknown keyword.
                        if (!IsNumber(token))
                        {
                            throw new CosException($"Unexpected keyword '{token}'.");
                        }

                        break;
                }

                // An unsigned integer may be a reference: `12 0 R`.
                if (IsInteger(token))
                {
                    // Saved so the look-ahead can be undone: in `[1 2 3]` the tokens after `1` are
                    // `2` and `3`, not an integer followed by `R`, so the position returns here
                    // and `1` becomes a plain number, leaving `2` and `3` for later reads.
                    var afterFirst = Position;
                    var second = ReadToken();

                    // Both parts must also fit in an int, so a token such as 99999999999, which
                    // IsInteger allows, stays a plain CosNumber instead of becoming a reference.
                    if (IsInteger(second) && ReadToken() == "R" &&
                        int.TryParse(token, NumberStyles.None, CultureInfo.InvariantCulture, out var number) &&
                        int.TryParse(second, NumberStyles.None, CultureInfo.InvariantCulture, out var generation))
                    {
                        return new CosRef(number, generation);
                    }

                    Position = afterFirst;
                }

                return new CosNumber(token);
        }
    }

    /// <summary>Reads a `/Name`, expanding `#xx` escapes and decoding the bytes as UTF-8.</summary>
    private CosName ReadName()
    {
        var span = Span;
        // Skips the leading `/`, which is not part of the name's value.
        Position++;

        var bytes = new List<byte>();

        while (Position < span.Length && !IsWhitespace(span[Position]) && !IsDelimiter(span[Position]))
        {
            var c = span[Position++];

            // A `#` followed by two hex digits stands for one byte, so `/A#20B` yields `A B`; a
            // `#` without two hex digits after it is kept as a literal `#`.
            if (c == (byte)'#' && Position + 1 < span.Length && IsHex(span[Position]) && IsHex(span[Position + 1]))
            {
                c = (byte)((HexValue(span[Position]) << 4) | HexValue(span[Position + 1]));
                Position += 2;
            }

            bytes.Add(c);

            // Counted after expansion, so up to 256 decoded bytes are allowed however many `#xx`
            // escapes spelled them.
            if (bytes.Count > 256)
            {
                throw new CosException("A name is too long.");
            }
        }

        return new CosName(Encoding.UTF8.GetString(bytes.ToArray()));
    }

    /// <summary>Reads a `(...)` literal string, resolving escapes and balanced nested parentheses.</summary>
    private CosString ReadLiteralString()
    {
        var span = Span;
        Position++;

        var bytes = new List<byte>();
        // Counts unescaped parentheses, starting at 1 for the opening one, so `(a(b)c)` yields
        // `a(b)c` and only the matching `)` ends the string.
        var depth = 1;

        while (true)
        {
            if (Position >= span.Length)
            {
                throw new CosException("A string is not closed.");
            }

            if (bytes.Count > MaxStringBytes)
            {
                throw new CosException("A string is too long.");
            }

            var c = span[Position++];

            if (c == (byte)'\\')
            {
                if (Position >= span.Length)
                {
                    throw new CosException("A string is not closed.");
                }

                var escape = span[Position++];

                switch (escape)
                {
                    case (byte)'n':
                        bytes.Add((byte)'\n');
                        break;

                    case (byte)'r':
                        bytes.Add((byte)'\r');
                        break;

                    case (byte)'t':
                        bytes.Add((byte)'\t');
                        break;

                    case (byte)'b':
                        bytes.Add(8);
                        break;

                    case (byte)'f':
                        bytes.Add(12);
                        break;

                    case (byte)'\n':
                        // A line continuation.
                        break;

                    case (byte)'\r':
                        // A line continuation, possibly CRLF.
                        if (Position < span.Length && span[Position] == (byte)'\n')
                        {
                            Position++;
                        }

                        break;

                    // Up to three octal digits form one byte: `\53` gives 5*8+3 = 43, the `+`
                    // sign, and any fourth digit is left as an ordinary character.
                    case >= (byte)'0' and <= (byte)'7':
                        var value = escape - (byte)'0';

                        for (var i = 0; i < 2 && Position < span.Length &&
                                        span[Position] is >= (byte)'0' and <= (byte)'7'; i++)
                        {
                            value = (value * 8) + (span[Position++] - (byte)'0');
                        }

                        bytes.Add((byte)value);
                        break;

                    // Any other escaped byte stands for itself, so `\(` and `\)` add a parenthesis
                    // without changing the nesting depth, and `\\` adds one backslash.
                    default:
                        bytes.Add(escape);
                        break;
                }
            }
            else if (c == (byte)'(')
            {
                depth++;
                bytes.Add(c);
            }
            else if (c == (byte)')')
            {
                // Inner closing parentheses are kept as content; only the one that brings the
                // depth back to zero is dropped.
                if (--depth == 0)
                {
                    return new CosString(bytes.ToArray());
                }

                bytes.Add(c);
            }
            else
            {
                bytes.Add(c);
            }
        }
    }

    /// <summary>Reads a `&lt;...&gt;` hex string; an odd digit count is padded with zero.</summary>
    private CosString ReadHexString()
    {
        var span = Span;
        Position++;

        var bytes = new List<byte>();
        // Holds the first digit of a byte while waiting for the second; whitespace between digits
        // is skipped, so `<48 65 6>` gives 0x48, 0x65 and 0x60, the last lone digit padded with a
        // low zero.
        int? high = null;

        while (true)
        {
            if (Position >= span.Length)
            {
                throw new CosException("A hex string is not closed.");
            }

            var c = span[Position++];

            if (c == (byte)'>')
            {
                if (high is { } pending)
                {
                    bytes.Add((byte)(pending << 4));
                }

                return new CosString(bytes.ToArray());
            }

            if (IsWhitespace(c))
            {
                continue;
            }

            if (!IsHex(c))
            {
                throw new CosException("A hex string has a character that isn't a hex digit.");
            }

            if (high is { } h)
            {
                bytes.Add((byte)((h << 4) | HexValue(c)));
                high = null;

                if (bytes.Count > MaxStringBytes)
                {
                    throw new CosException("A string is too long.");
                }
            }
            else
            {
                high = HexValue(c);
            }
        }
    }

    /// <summary>Reads a `[...]` array.</summary>
    private CosArray ReadArray(int depth)
    {
        Position++;

        var items = new CosArray();

        while (true)
        {
            SkipWhitespaceAndComments();

            if (AtEnd)
            {
                throw new CosException("An array is not closed.");
            }

            // Checked before the item limit, so an array holding exactly MaxItems entries still
            // closes.
            if (Span[Position] == (byte)']')
            {
                Position++;
                return items;
            }

            if (items.Items.Count >= MaxItems)
            {
                throw new CosException("An array is too long.");
            }

            items.Items.Add(ReadObject(depth + 1));
        }
    }

    /// <summary>Reads a `&lt;&lt;...&gt;&gt;` dictionary.</summary>
    private CosDict ReadDictionary(int depth)
    {
        Position += 2;

        var dict = new CosDict();
        var count = 0;

        while (true)
        {
            SkipWhitespaceAndComments();

            // Two bytes are needed to test for `>>`, so a dictionary that reaches one byte before
            // the end of the data is reported as not closed.
            if (Position + 1 >= Span.Length)
            {
                throw new CosException("A dictionary is not closed.");
            }

            if (Span[Position] == (byte)'>' && Span[Position + 1] == (byte)'>')
            {
                Position += 2;
                return dict;
            }

            if (Span[Position] != (byte)'/')
            {
                throw new CosException("A dictionary key isn't a name.");
            }

            // Counts keys as they are read, not distinct keys, so repeated keys also use up the
            // limit.
            if (++count > MaxItems)
            {
                throw new CosException("A dictionary is too large.");
            }

            var key = ReadName().Value;
            dict[key] = ReadObject(depth + 1);
        }
    }

    private static bool IsHex(byte b) =>
        b is >= (byte)'0' and <= (byte)'9' or >= (byte)'a' and <= (byte)'f' or >= (byte)'A' and <= (byte)'F';

    /// <summary>
    /// Only valid after IsHex: setting bit 0x20 lowercases a letter, so `A` (0x41) becomes `a`
    /// (0x61) and maps to 10, as `a` does.
    /// </summary>
    private static int HexValue(byte b) => b switch
    {
        <= (byte)'9' => b - (byte)'0',
        _ => (b | 0x20) - (byte)'a' + 10,
    };

    /// <summary>
    /// Digits only, with no sign and at most 11 of them; values that still exceed the int range are
    /// caught by the caller's int.TryParse.
    /// </summary>
    private static bool IsInteger(string token) => token.Length is > 0 and < 12 && token.All(char.IsAsciiDigit);

    /// <summary>
    /// With these flags, forms such as `-3`, `+.5` and `4.` are accepted, but exponents like `1e5`
    /// and thousands separators are not.
    /// </summary>
    private static bool IsNumber(string token) =>
        token.Length > 0 && double.TryParse(token,
                NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out _);
}
