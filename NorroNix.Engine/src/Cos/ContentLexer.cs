namespace NorroNix.Engine.Cos;

/// <summary>
/// Lexer for PDF content streams (§7.8.2): yields operators with their
/// operand slices, raw byte ranges included, so rules treat rewriting as
/// edit jobs rather than re-serializing COS values.
/// </summary>
internal static class ContentLexer
{
    /// <summary>Parses a full content stream into an operator sequence.</summary>
    public static List<ContentOp> Parse(byte[] data)
    {
        var ops = new List<ContentOp>();
        var operands = new List<Operand>();
        var i = 0;
        var opStart = -1;

        while (true)
        {
            SkipSpace(data, ref i);
            if (i >= data.Length)
            {
                break;
            }

            var start = i;
            if (opStart < 0)
            {
                opStart = start;
            }

            var c = data[i];
            if (c == '(' || c == '/' || c == '<' || c == '[' || IsNumberStart(c))
            {
                operands.Add(ReadOperand(data, ref i));
                continue;
            }

            if (c is (byte)')' or (byte)'>' or (byte)']' or (byte)'{' or (byte)'}')
            {
                i++; // stray delimiters are skipped; no rule keys off them
                continue;
            }

            var word = ReadWord(data, ref i);
            if (word == "true" || word == "false" || word == "null")
            {
                operands.Add(new Operand(Kind.Keyword, word));
                continue;
            }

            if (word == "BI")
            {
                SkipInlineImage(data, ref i);
            }

            ops.Add(new ContentOp(word, opStart, i, operands.ToList()));
            operands.Clear();
            opStart = -1;
        }

        return ops;
    }

    /// <summary>
    /// An operand value: a number, string, name, array, dictionary, or
    /// keyword, byte-identical to its source slice (strings decoded only
    /// when measuring).
    /// </summary>
    public sealed record Operand(
        Kind Kind, string Text, int StringLength = 0, bool ArrayHasString = false);

    /// <summary>Operand value kind in a content stream.</summary>
    public enum Kind
    {
        /// <summary>Numeric operand.</summary>
        Number,

        /// <summary>String operand.</summary>
        String,

        /// <summary>Name operand.</summary>
        Name,

        /// <summary>Array operand.</summary>
        Array,

        /// <summary>Dictionary operand.</summary>
        Dictionary,

        /// <summary>Keyword operand.</summary>
        Keyword
    }

    private static bool IsNumberStart(byte c)
    {
        return c is (>= (byte)'0' and <= (byte)'9') or (byte)'+' or (byte)'-' or (byte)'.';
    }

    private static bool IsSpace(byte c)
    {
        return c is 0x00 or 0x09 or 0x0A or 0x0C or 0x0D or 0x20;
    }

    private static bool IsDelimiter(byte c)
    {
        return c is (byte)'(' or (byte)')' or (byte)'<' or (byte)'>'
            or (byte)'[' or (byte)']' or (byte)'{' or (byte)'}'
            or (byte)'/' or (byte)'%';
    }

    private static void SkipSpace(byte[] data, ref int i)
    {
        while (i < data.Length)
        {
            if (IsSpace(data[i]))
            {
                i++;
                continue;
            }

            if (data[i] == '%') // comment runs to end of line
            {
                while (i < data.Length && data[i] != '\n' && data[i] != '\r')
                {
                    i++;
                }

                continue;
            }

            break;
        }
    }

    private static string ReadWord(byte[] data, ref int i)
    {
        var start = i;
        while (i < data.Length && !IsSpace(data[i]) && !IsDelimiter(data[i]))
        {
            i++;
        }

        if (i == start)
        {
            i++; // lone delimiter: consume so the loop always advances
        }

        return System.Text.Encoding.Latin1.GetString(data, start, i - start);
    }

    private static Operand ReadOperand(byte[] data, ref int i)
    {
        // Arrays and dictionaries recurse once per nesting level.
        System.Runtime.CompilerServices.RuntimeHelpers.EnsureSufficientExecutionStack();
        var start = i;
        switch (data[i])
        {
            case (byte)'(':
            {
                // Literal string: balanced parens, backslash escapes; counts
                // decoded bytes (octal \ddd is one) for showable-space math.
                var len = 0;
                var depth = 0;
                i++;
                while (i < data.Length)
                {
                    var c = data[i++];
                    if (c == '\\')
                    {
                        if (i < data.Length)
                        {
                            var e = data[i];
                            if (e is >= (byte)'0' and <= (byte)'7')
                            {
                                var oct = 0;
                                while (i < data.Length && oct < 3 &&
                                       data[i] is >= (byte)'0' and <= (byte)'7')
                                {
                                    i++;
                                    oct++;
                                }
                            }
                            else if (e == '\n' || e == '\r')
                            {
                                i += data[i] == '\r' && i + 1 < data.Length &&
                                     data[i + 1] == '\n' ? 2 : 1;
                                continue;
                            }
                            else
                            {
                                i++;
                            }
                        }

                        len++;
                        continue;
                    }

                    if (c == '(')
                    {
                        depth++;
                        len++;
                    }
                    else if (c == ')')
                    {
                        if (depth == 0)
                        {
                            break;
                        }

                        depth--;
                        len++;
                    }
                    else
                    {
                        len++;
                    }
                }

                return new Operand(Kind.String, System.Text.Encoding.Latin1.GetString(data, start, i - start),
                    len);
            }

            case (byte)'<' when i + 1 < data.Length && data[i + 1] == '<':
            {
                // Inline dictionary (BDC/DP properties): balanced << >>,
                // slice verbatim.
                i += 2;
                var depth = 1;
                while (i < data.Length && depth > 0)
                {
                    SkipSpace(data, ref i);
                    if (i + 1 < data.Length && data[i] == '<' && data[i + 1] == '<')
                    {
                        depth++;
                        i += 2;
                    }
                    else if (i + 1 < data.Length && data[i] == '>' && data[i + 1] == '>')
                    {
                        depth--;
                        i += 2;
                    }
                    else if (i < data.Length &&
                             (data[i] == '(' || data[i] == '/' || data[i] == '<' ||
                              data[i] == '[' || IsNumberStart(data[i])))
                    {
                        ReadOperand(data, ref i);
                    }
                    else if (i < data.Length)
                    {
                        ReadWord(data, ref i);
                    }
                }

                return new Operand(Kind.Dictionary,
                    System.Text.Encoding.Latin1.GetString(data, start, i - start));
            }

            case (byte)'<':
            {
                // Hex string <...>: whitespace skipped, odd count pads low
                // nibble with zero; decoded count for showable-space math.
                i++;
                var hex = 0;
                while (i < data.Length && data[i] != '>')
                {
                    if (!IsSpace(data[i]))
                    {
                        hex++;
                    }

                    i++;
                }

                i++;
                return new Operand(Kind.String, System.Text.Encoding.Latin1.GetString(data, start,
                    Math.Min(i, data.Length) - start), (hex + 1) / 2);
            }

            case (byte)'[':
            {
                // Array: recurse over operands; TJ-with-string-element test
                // is string presence, not byte count.
                i++;
                var hasString = false;
                while (true)
                {
                    SkipSpace(data, ref i);
                    if (i >= data.Length)
                    {
                        break;
                    }

                    if (data[i] == ']')
                    {
                        i++;
                        break;
                    }

                    if (data[i] == '(' || data[i] == '/' || data[i] == '<' ||
                        data[i] == '[' || IsNumberStart(data[i]))
                    {
                        var inner = ReadOperand(data, ref i);
                        hasString |= inner.Kind == Kind.String;
                    }
                    else
                    {
                        ReadWord(data, ref i);
                    }
                }

                return new Operand(Kind.Array, System.Text.Encoding.Latin1.GetString(data, start, i - start),
                    ArrayHasString: hasString);
            }

            case (byte)'/':
            {
                i++;
                while (i < data.Length && !IsSpace(data[i]) && !IsDelimiter(data[i]))
                {
                    i++;
                }

                return new Operand(Kind.Name, System.Text.Encoding.Latin1.GetString(data, start, i - start));
            }
        }

        // Number: optional sign, digits, optional fraction.
        i++;
        while (i < data.Length && (IsNumberStart(data[i]) || data[i] is (byte)'E' or (byte)'e'))
        {
            i++;
        }

        return new Operand(Kind.Number, System.Text.Encoding.Latin1.GetString(data, start, i - start));
    }

    /// <summary>
    /// Inline image: scan to the delimited EI so its filtered binary payload
    /// is never lexed as content.
    /// </summary>
    private static void SkipInlineImage(byte[] data, ref int i)
    {
        // Skip the dictionary up to ID (§8.9.7): it holds name/number pairs,
        // and a hex string value like /ID <4549> contains the EI bytes.
        while (i < data.Length)
        {
            SkipSpace(data, ref i);
            if (i + 1 < data.Length && data[i] == 'I' && data[i + 1] == 'D' &&
                (i + 2 >= data.Length || IsSpace(data[i + 2])))
            {
                i += 3; // single whitespace separates ID from data (§8.9.7)
                break;
            }

            if (i < data.Length && (data[i] == '(' || data[i] == '/' || data[i] == '<' ||
                                    data[i] == '[' || IsNumberStart(data[i])))
            {
                ReadOperand(data, ref i);
            }
            else if (i < data.Length)
            {
                ReadWord(data, ref i);
            }
        }

        while (i + 1 < data.Length)
        {
            if (data[i] == 'E' && data[i + 1] == 'I' && i > 0 && IsSpace(data[i - 1]))
            {
                if (i + 2 >= data.Length || IsSpace(data[i + 2]) || IsDelimiter(data[i + 2]))
                {
                    i += 2;
                    return;
                }
            }

            i++;
        }

        // Unterminated image: consume the rest so no binary reaches the lexer.
        i = data.Length;
    }
}
