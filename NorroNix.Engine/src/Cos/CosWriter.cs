/*
 * Turns a CosObject tree back into PDF syntax as one string, recursing through arrays and
 * dictionaries under the same depth limit the parser uses. Strings are always written in hex and
 * names have unsafe bytes escaped, so no other quoting is needed; streams are refused here.
 */
using System.Globalization;
using System.Text;

namespace NorroNix.Engine.Cos;

/// <summary>Serialises COS objects back to bytes.</summary>
internal static class CosWriter
{
    public static string Write(CosObject obj)
    {
        var builder = new StringBuilder();
        Write(builder, obj, 0);
        return builder.ToString();
    }

    private static void Write(StringBuilder builder, CosObject obj, int depth)
    {
        if (depth > CosParser.MaxDepth)
        {
            throw new CosException("Objects are nested too deeply to write.");
        }

        switch (obj)
        {
            case CosNull:
                builder.Append("null");
                break;

            case CosBool b:
                builder.Append(b.Value ? "true" : "false");
                break;

            case CosNumber n:
                builder.Append(n.Text);
                break;

            case CosName name:
                WriteName(builder, name.Value);
                break;

            case CosString s:
                // Hex form spells every byte as two digits, so parentheses, backslashes and binary
                // data in a string need no escaping.
                builder.Append('<').Append(Convert.ToHexString(s.Bytes)).Append('>');
                break;

            case CosRef r:
                builder.Append(r.Number).Append(' ').Append(r.Generation).Append(" R");
                break;

            case CosArray a:
                builder.Append('[');

                for (var i = 0; i < a.Items.Count; i++)
                {
                    if (i > 0)
                    {
                        builder.Append(' ');
                    }

                    Write(builder, a.Items[i], depth + 1);
                }

                builder.Append(']');
                break;

            case CosDict d:
                builder.Append("<<");

                // No separator is written between entries, because the `/` that starts each key
                // already ends the value before it.
                foreach (var (key, value) in d.Entries)
                {
                    WriteName(builder, key);
                    builder.Append(' ');
                    Write(builder, value, depth + 1);
                }

                builder.Append(">>");
                break;

            case CosStream:
                throw new CosException("Streams are written by the caller, not inline.");

            default:
                throw new CosException("Unknown object type.");
        }
    }

    private static void WriteName(StringBuilder builder, string name)
    {
        builder.Append('/');

        foreach (var b in Encoding.UTF8.GetBytes(name))
        {
            // Bytes outside 33–126, the `#` itself and delimiters become `#xx`, so a name `A B` is
            // written `/A#20B` and reads back through the parser's escape handling.
            if (b < 33 || b > 126 || b == (byte)'#' || CosParser.IsDelimiter(b))
            {
                builder.Append('#').Append(b.ToString("X2", CultureInfo.InvariantCulture));
            }
            else
            {
                builder.Append((char)b);
            }
        }
    }
}
