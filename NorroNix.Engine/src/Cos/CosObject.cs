/*
 * Defines the value types for COS objects. The types cover null, booleans, numbers kept as their
 * text, names, raw string bytes, indirect references, arrays, ordered dictionaries, streams
 * located by offset and length, and streams whose payload is held in memory. Dictionaries and
 * arrays hold other CosObject values, so whole object trees are built from these records.
 */
namespace NorroNix.Engine.Cos;

/// <summary>A pure, serializable COS object. The engine's canonical value type.</summary>
internal abstract record CosObject;

internal sealed record CosNull : CosObject
{
    public static readonly CosNull Instance = new();
}

internal sealed record CosBool(bool Value) : CosObject;

internal sealed record CosNumber(string Text) : CosObject
{
    public static CosNumber Of(long value) => new(value.ToString(System.Globalization.CultureInfo.InvariantCulture));
    /// <summary>
    /// The format keeps at most four decimals and drops trailing zeros, so 1.23456 becomes "1.2346"
    /// and 2.0 becomes "2".
    /// </summary>
    public static CosNumber Of(double value) => new(value.ToString("0.####", System.Globalization.CultureInfo.InvariantCulture));
    /// <summary>
    /// Text that does not parse yields 0 rather than throwing.
    /// </summary>
    public double AsDouble => double.TryParse(Text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var d) ? d : 0;
    /// <summary>
    /// Text such as "3.7" fails the integer parse, so it goes through AsDouble and the cast
    /// truncates it to 3.
    /// </summary>
    public long AsLong => long.TryParse(Text, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var l) ? l : (long)AsDouble;
}

internal sealed record CosName(string Value) : CosObject
{
    // The names the parser and the cross-reference reader look up, as constants so they serve
    // both as dictionary keys and as patterns over a name's value.
    public const string A85 = "A85";
    public const string AHx = "AHx";
    public const string ASCII85Decode = "ASCII85Decode";
    public const string ASCIIHexDecode = "ASCIIHexDecode";
    public const string Columns = "Columns";
    public const string Count = "Count";
    public const string DecodeParms = "DecodeParms";
    public const string EarlyChange = "EarlyChange";
    public const string Encrypt = "Encrypt";
    public const string Filter = "Filter";
    public const string First = "First";
    public const string FlateDecode = "FlateDecode";
    public const string Index = "Index";
    public const string Kids = "Kids";
    public const string LZWDecode = "LZWDecode";
    public const string Length = "Length";
    public const string N = "N";
    public const string Pages = "Pages";
    public const string Predictor = "Predictor";
    public const string Prev = "Prev";
    public const string Root = "Root";
    public const string RunLengthDecode = "RunLengthDecode";
    public const string Size = "Size";
    public const string Type = "Type";
    public const string W = "W";
    public const string XRefStm = "XRefStm";
}

/// <summary>Raw string bytes, exactly as PDFium delivered them (PDFDocEncoding/UTF-16BE/UTF-8). No re-encoding.</summary>
internal sealed record CosString(byte[] Bytes) : CosObject
{
    /// <summary>
    /// Text made only of printable ASCII is stored as is. Any other character switches the whole
    /// string to UTF-16BE behind an FE FF mark, so "é" becomes FE FF 00 E9.
    /// </summary>
    public static CosString Text(string text)
    {
        if (text.All(c => c >= ' ' && c <= '~'))
        {
            return new CosString(System.Text.Encoding.ASCII.GetBytes(text));
        }
        byte[] body = System.Text.Encoding.BigEndianUnicode.GetBytes(text);
        byte[] bytes = new byte[2 + body.Length];
        int i = 0;
        bytes[i++] = 0xFE;
        bytes[i++] = 0xFF;
        body.CopyTo(bytes.AsSpan(i));
        i += body.Length;
        return new CosString(bytes);
    }
    /// <summary>
    /// Reverses Text: a leading FE FF selects UTF-16BE after those two bytes, and all other bytes
    /// map one to one through Latin-1.
    /// </summary>
    public string AsText()
    {
        if (Bytes is [0xFE, 0xFF, ..])
        {
            return System.Text.Encoding.BigEndianUnicode.GetString(Bytes, 2, Bytes.Length - 2);
        }
        return System.Text.Encoding.Latin1.GetString(Bytes);
    }
}

/// <summary>
/// Generation defaults to 0 when only the object number is given.
/// </summary>
internal sealed record CosRef(int Number, int Generation = 0) : CosObject;

internal sealed record CosArray : CosObject
{
    /// <summary>
    /// Items are copied into a new list, so changes to the source sequence later do not reach the
    /// array; null gives an empty list.
    /// </summary>
    public CosArray(IEnumerable<CosObject>? items = null)
    {
        Items = items is null ? [] : [.. items];
    }
    public List<CosObject> Items { get; }
}

internal sealed record CosDict : CosObject
{
    /// <summary>
    /// A list rather than a dictionary keeps keys in insertion order.
    /// </summary>
    private readonly List<KeyValuePair<string, CosObject>> _entries = [];
    public IReadOnlyList<KeyValuePair<string, CosObject>> Entries => _entries;
    public CosObject? this[string key]
    {
        // A missing key yields the default pair, whose Value is null, so lookups return null
        // instead of throwing.
        get => _entries.FirstOrDefault(e => e.Key == key).Value;
        // Assigning null removes the key. An existing key is replaced at its position, and a new
        // key is appended at the end.
        set
        {
            int i = _entries.FindIndex(e => e.Key == key);
            if (value is null)
            {
                if (i >= 0)
                {
                    _entries.RemoveAt(i);
                }
                return;
            }
            if (i >= 0)
            {
                _entries[i] = new(key, value);
            }
            else
            {
                _entries.Add(new(key, value));
            }
        }
    }
    public bool Contains(string key) => _entries.Any(e => e.Key == key);
    /// <summary>
    /// The copy has its own entry list, so adding or removing keys leaves the original alone. The
    /// values themselves are shared, so changing a nested array or dictionary affects both.
    /// </summary>
    public CosDict ShallowCopy()
    {
        var d = new CosDict();
        d._entries.AddRange(_entries);
        return d;
    }
}

/// <summary>
/// Holds no payload bytes; the data is found by its start offset and length.
/// </summary>
internal sealed record CosStream(CosDict Dictionary, int DataStart, int DataLength) : CosObject;

/// <summary>An edit-side stream whose decoded payload is supplied directly.</summary>
internal sealed record CosNewStream(CosDict Dictionary, byte[] Data) : CosObject
{
    /// <summary>A stream carrying content text, one Latin-1 byte per character.</summary>
    public CosNewStream(string content, CosDict dictionary)
        : this(dictionary, System.Text.Encoding.Latin1.GetBytes(content))
    {
    }
}

internal sealed class CosException(string message) : Exception(message);
