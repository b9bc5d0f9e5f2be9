using System.IO.Compression;

namespace NorroNix.Engine.Cos;

/// <summary>
/// A parsed document: the cross-reference data, the trailer, and object lookup. Objects
/// are found through the chain of cross-reference sections — hybrid files keep an
/// <c>/XRefStm</c> alongside their table, and updated files link to older sections with
/// <c>/Prev</c>. Later sections win, per the specification.
/// </summary>
internal sealed class CosDocument
{
    /// <summary>The spec's limit on object numbers — and on an entry count a file may claim.</summary>
    public const int MaxObjects = (1 << 23) - 1;
    public const int MaxDecodedStream = 256 * 1024 * 1024;
    private const int MaxXrefSections = 512;

    private readonly ReadOnlyMemory<byte> _data;
    private readonly Dictionary<int, XrefEntry> _xref = new();
    private readonly Dictionary<int, CosObject?> _cache = new();
    private readonly HashSet<int> _loading = new();
    // Numbers the table section just read marks free; a hybrid file's /XRefStm may still place them.
    private readonly HashSet<int> _tableFree = new();
    private readonly Dictionary<int, (int First, int[] Numbers, int[] Offsets, byte[] Data)> _objectStreams = new();

    private CosDocument(ReadOnlyMemory<byte> data) => _data = data;

    public CosDict Trailer { get; private set; } = new();

    /// <summary>The byte offset the final cross-reference section starts at.</summary>
    public int StartXref { get; private set; }

    /// <summary>How many object numbers the cross-reference data declares.</summary>
    public int Size { get; private set; }

    public bool IsEncrypted => Trailer.Contains(CosName.Encrypt);

    /// <summary>The byte length of the document.</summary>
    public int Length => _data.Length;

    public static CosDocument Load(ReadOnlyMemory<byte> data)
    {
        var doc = new CosDocument(data);
        doc.ReadCrossReferences();
        return doc;
    }

    /// <summary>Follow indirect references until the value isn't one.</summary>
    public CosObject? Resolve(CosObject? obj)
    {
        var hops = 0;
        while (obj is CosRef reference)
        {
            // The 32-hop limit stops reference chains that point back to themselves.
            if (hops++ > 32) throw new CosException("References loop.");
            obj = GetObject(reference.Number);
        }
        return obj;
    }

    /// <summary>The value of a number, resolved through references first; 0 when it isn't one.</summary>
    public double AsNumber(CosObject? obj) => (Resolve(obj) as CosNumber)?.AsDouble ?? 0;

    public CosDict? ResolveDict(CosObject? obj) => Resolve(obj) switch
    {
        CosDict d => d,
        CosStream s => s.Dictionary,
        _ => null,
    };

    /// <summary>The object with the given number, or null if it isn't there.</summary>
    public CosObject? GetObject(int number)
    {
        if (_cache.TryGetValue(number, out var cached)) return cached;

        if (!_xref.TryGetValue(number, out var entry)) return null;

        // An object whose reading needs itself — a /Length or /Filter pointing back at its own
        // stream, directly or through object streams — can never be read.
        if (!_loading.Add(number))
            throw new CosException("An object depends on itself to be read.");
        try
        {
            CosObject? obj = entry.Type switch
            {
                1 => ReadIndirectObject(entry.Offset, number),
                2 => ReadFromObjectStream(entry.StreamNumber, entry.StreamIndex, number),
                _ => null,
            };
            // Only found objects are cached, so a number that fails to resolve is retried on the
            // next lookup.
            if (obj is not null) _cache[number] = obj;
            return obj;
        }
        finally
        {
            _loading.Remove(number);
        }
    }

    public CosDict Catalog => ResolveDict(Trailer[CosName.Root])
        ?? throw new CosException("The document has no catalog.");

    /// <summary>
    /// The object numbers the cross-reference data records at or after the given byte
    /// offset — in use objects, and ones that live inside an object stream. A repairer
    /// gives these up when it salvages what an incremental update still says.
    /// </summary>
    public IEnumerable<int> ObjectsDefinedFrom(int offset) => _xref
        .Where(e => e.Value.Type switch
        {
            1 => e.Value.Offset >= offset,
            2 => _xref.TryGetValue(e.Value.StreamNumber, out var at)
                 && at.Type == 1 && at.Offset >= offset,
            _ => false,
        })
        .Select(e => e.Key)
        .ToList();

    /// <summary>
    /// Whether the newest cross-reference section is a stream, rather than a table — the
    /// difference a repairer copes with by keeping that section's framing intact.
    /// </summary>
    public bool NewestXrefIsStream
    {
        get
        {
            var bytes = _data.Span;
            var pos = StartXref;
            while (pos < bytes.Length && bytes[pos] is 9 or 10 or 12 or 13 or 32) pos++;
            // A stream section starts with an object number, not the xref keyword; whitespace
            // before it is skipped first.
            return pos < bytes.Length && !bytes[pos..].StartsWith("xref"u8);
        }
    }

    /// <summary>
    /// The generation an object currently has — the one a rewrite must re-declare, or the
    /// references to it stop resolving the moment the rewritten file is read back.
    /// </summary>
    public int GenerationOf(int number) =>
        _xref.TryGetValue(number, out var entry) && entry.Type == 1 ? entry.Generation : 0;

    /// <summary>
    /// The raw, still-encoded bytes of a stream — what you copy through unchanged when you
    /// don't need to read inside it.
    /// </summary>
    public ReadOnlyMemory<byte> RawData(CosStream stream) =>
        _data.Slice(stream.DataStart, stream.DataLength);

    /// <summary>The references of every page, in order — lazily, so a consumer can stop early.</summary>
    public IEnumerable<CosRef> PageRefs(int max = PdfDocument.MaxPages)
    {
        var visited = new HashSet<int>();
        var stack = new Stack<CosRef>();
        if (Catalog[CosName.Pages] is CosRef root) stack.Push(root);

        var found = 0;
        while (stack.Count > 0 && found < max)
        {
            var node = stack.Pop();
            // A node reached twice is skipped, so a looping or shared tree yields each page once.
            if (!visited.Add(node.Number)) continue;

            var dict = ResolveDict(node);
            if (dict is null) continue;

            if (Resolve(dict[CosName.Kids]) is CosArray kids)
            {
                // A node with /Kids is treated as a tree node unless it says /Type /Page, so a
                // page carrying a stray /Kids is still returned.
                if (Resolve(dict[CosName.Type]) is not CosName { Value: "Page" })
                {
                    // Children are pushed in reverse so the first kid is popped first, keeping
                    // pages in document order.
                    for (var i = kids.Items.Count - 1; i >= 0; i--)
                        if (kids.Items[i] is CosRef child) stack.Push(child);
                    continue;
                }
            }

            found++;
            yield return node;
        }
    }

    /// <summary>The reference of the page with the given zero-based index.</summary>
    public CosRef PageRef(int index)
    {
        // Descend the page tree by counts, which is how a viewer looks a page up.
        var visited = new HashSet<int>();
        var remaining = index;
        var node = Catalog[CosName.Pages] as CosRef ?? throw new CosException("The page tree is missing.");

        // The depth cap and the visited set together bound the walk on a tree whose counts or
        // links loop.
        for (var depth = 0; depth < 10_000; depth++)
        {
            if (!visited.Add(node.Number)) throw new CosException("The page tree loops.");
            var dict = ResolveDict(node) ?? throw new CosException("A page tree node is missing.");

            if (Resolve(dict[CosName.Type]) is CosName { Value: "Page" })
            {
                // Reaching a leaf with pages still to skip means the counts above it overstated
                // the tree.
                if (remaining == 0) return node;
                throw new CosException("Page not found.");
            }

            if (Resolve(dict[CosName.Kids]) is not CosArray kids)
                throw new CosException("A page tree node has no kids.");

            var descended = false;
            foreach (var kid in kids.Items.OfType<CosRef>())
            {
                var kidDict = ResolveDict(kid);
                var kidIsLeaf = Resolve(kidDict?[CosName.Type]) is CosName { Value: "Page" };
                // A leaf counts as one page; an intermediate node counts by its /Count, with
                // missing or negative values counting as zero so it's skipped.
                var count = kidIsLeaf ? 1
                    : (int)Math.Clamp((Resolve(kidDict?[CosName.Count]) as CosNumber)?.AsLong ?? 0, 0, int.MaxValue);

                // For example, index 5 with kids counting 3 and 4 skips the first (remaining
                // becomes 2) and descends into the second.
                if (remaining < count)
                {
                    node = kid;
                    descended = true;
                    break;
                }
                remaining -= count;
            }
            if (!descended) throw new CosException("Page not found.");
        }
        throw new CosException("The page tree is too deep.");
    }

    /// <summary>Decode a stream's content through its filter chain. Lossless only.</summary>
    public byte[] DecodeStream(CosStream stream)
    {
        var data = _data.Slice(stream.DataStart, stream.DataLength).ToArray();
        // Fuzzed files put other objects in /Filter, which must throw as data rather than crash.
        string[] filters = Resolve(stream.Dictionary[CosName.Filter]) switch
        {
            null => [],
            CosName n => [n.Value],
            CosArray a => [.. a.Items.Select(i => (Resolve(i) as CosName)?.Value ?? "")],
            _ => throw new CosException("A stream has an unreadable filter."),
        };
        var parms = Resolve(stream.Dictionary[CosName.DecodeParms]);

        for (var i = 0; i < filters.Length; i++)
        {
            // A /DecodeParms array pairs with filters by position; a single dictionary applies to
            // every filter in the chain.
            var parm = parms is CosArray pa
                ? (i < pa.Items.Count ? ResolveDict(pa.Items[i]) : null)
                : ResolveDict(parms);

            data = filters[i] switch
            {
                CosName.FlateDecode or "Fl" => Inflate(data),
                CosName.LZWDecode or "LZW" => Filters.LzwDecode(data,
                    Resolve(parm?[CosName.EarlyChange]) is not CosNumber ec || ec.AsLong != 0,
                    MaxDecodedStream),
                CosName.ASCII85Decode or CosName.A85 => Filters.Ascii85Decode(data),
                CosName.ASCIIHexDecode or CosName.AHx => Filters.AsciiHexDecode(data),
                CosName.RunLengthDecode or "RL" => Filters.RunLengthDecode(data, MaxDecodedStream),
                _ => throw new CosException($"Unsupported stream filter: {filters[i]}."),
            };

            if (filters[i] is CosName.FlateDecode or "Fl" or CosName.LZWDecode or "LZW")
            {
                // A predictor row's leading bytes are a filter tag, not payload — half of
                // the decoded output is junk if this isn't undone.
                var predictor = (Resolve(parm?[CosName.Predictor]) as CosNumber)?.AsLong ?? 1;
                if (predictor > 1)
                {
                    // Predictors 2 to 9 (TIFF) are not handled; 10 and above mean PNG predictors,
                    // with the real type given per row.
                    if (predictor < 10) throw new CosException("Unsupported stream predictor.");
                    var columns = (int)Math.Clamp(
                        (Resolve(parm?[CosName.Columns]) as CosNumber)?.AsLong ?? 1, 1, 1_000_000);
                    // A row holds Columns samples of Colors components of BitsPerComponent bits,
                    // and the left neighbour is one whole pixel (at least one byte) back.
                    var pixelBits = Math.Clamp((Resolve(parm?["Colors"]) as CosNumber)?.AsLong ?? 1, 1, 32)
                        * Math.Clamp((Resolve(parm?["BitsPerComponent"]) as CosNumber)?.AsLong ?? 8, 1, 16);
                    data = UndoPngPredictor(data, (int)((columns * pixelBits + 7) / 8), (int)((pixelBits + 7) / 8));
                }
            }
        }
        return data;
    }

    private static byte[] Inflate(byte[] raw)
    {
        try
        {
            using var input = new MemoryStream(raw);
            using var zlib = new ZLibStream(input, CompressionMode.Decompress);
            using var output = new MemoryStream();

            var buffer = new byte[80 * 1024];
            int read;
            while ((read = zlib.Read(buffer)) > 0)
            {
                // The size check comes before each write, so output never grows past
                // MaxDecodedStream even by one buffer.
                if (output.Length + read > MaxDecodedStream)
                    throw new CosException("A compressed stream is too large.");
                output.Write(buffer, 0, read);
            }
            return output.ToArray();
        }
        catch (InvalidDataException)
        {
            throw new CosException("A compressed stream is damaged.");
        }
    }

    // ----- reading the cross-reference data -----

    private void ReadCrossReferences()
    {
        StartXref = FindStartXref();

        var seen = new HashSet<int>();
        var pos = StartXref;
        var newestIsTrailer = true;
        var sections = 0;

        while (pos >= 0)
        {
            // Both a repeated offset and too many sections end the walk, so a /Prev chain can't
            // cycle or run forever on a hostile file.
            if (sections++ > MaxXrefSections || !seen.Add(pos))
                throw new CosException("The document's cross-reference chain loops.");

            var trailer = ReadXrefSection(pos);
            if (newestIsTrailer)
            {
                // The newest section's trailer is the effective one.
                Trailer = trailer;
                newestIsTrailer = false;
            }

            // A hybrid file points from the table to the stream section too, whose entries
            // stand in for the ones that table gives as free.
            if (Resolve(trailer[CosName.XRefStm]) is CosNumber xs && seen.Add((int)xs.AsLong))
                ReadXrefSection((int)xs.AsLong);
            _tableFree.Clear();

            // A negative /Prev clamps to -1, which ends the loop; a value past int range is capped
            // rather than wrapped.
            pos = Resolve(trailer[CosName.Prev]) is CosNumber prev
                ? (int)Math.Clamp(prev.AsLong, -1, int.MaxValue)
                : -1;
        }

        Size = (int)Math.Clamp((Resolve(Trailer[CosName.Size]) as CosNumber)?.AsLong ?? 0,
            0, MaxObjects);
        // A file without a /Size or /Root in its newest trailer can't be used for object lookup.
        if (Size == 0 || !Trailer.Contains(CosName.Root))
            throw new CosException("The document's trailer is incomplete.");
    }

    /// <summary>The newest `startxref` offset, searching the file's tail.</summary>
    private int FindStartXref()
    {
        var bytes = _data.Span;
        const int tailSize = 2048;
        // Only the last 2048 bytes are searched, since startxref belongs at the end; the last
        // match is the newest.
        var tailStart = Math.Max(0, bytes.Length - tailSize);

        var at = bytes[tailStart..].LastIndexOf("startxref"u8);
        if (at < 0) throw new CosException("The document has no startxref.");

        var parser = new CosParser(_data) { Position = tailStart + at + "startxref".Length };
        if (!int.TryParse(parser.ReadToken(), System.Globalization.NumberStyles.None,
            System.Globalization.CultureInfo.InvariantCulture, out var offset)
            || offset <= 0 || offset >= bytes.Length)
            throw new CosException("The document's startxref is invalid.");
        return offset;
    }

    /// <summary>Read one cross-reference section; return its trailer dictionary.</summary>
    private CosDict ReadXrefSection(int offset)
    {
        var parser = new CosParser(_data) { Position = offset };

        if (parser.TryReadKeyword("xref"))
            return ReadXrefTable(parser);

        // No object number is expected here, since the cross-reference data that would name it is
        // what is being read.
        if (ReadIndirectObject(offset, default) is CosStream stream)
        {
            ReadXrefStream(stream);
            return stream.Dictionary;
        }
        throw new CosException("The cross-reference data is not where the document says.");
    }

    private CosDict ReadXrefTable(CosParser parser)
    {
        var bytes = _data.Span;
        while (true)
        {
            parser.SkipWhitespaceAndComments();
            var trailerAt = parser.Position;
            if (parser.TryReadKeyword("trailer"))
                return parser.ReadObject() as CosDict ?? throw new CosException("The trailer is not a dictionary.");

            parser.Position = trailerAt;
            if (!int.TryParse(parser.ReadToken(), System.Globalization.NumberStyles.None,
                    System.Globalization.CultureInfo.InvariantCulture, out var first)
                || !int.TryParse(parser.ReadToken(), System.Globalization.NumberStyles.None,
                    System.Globalization.CultureInfo.InvariantCulture, out var count)
                || count < 0 || first < 0 || first + (long)count > MaxObjects)
                throw new CosException("A cross-reference subsection header is invalid.");

            for (var i = 0; i < count; i++)
            {
                parser.SkipWhitespaceAndComments();
                var at = parser.Position;
                var offsetText = parser.ReadToken();
                var generationText = parser.ReadToken();
                var type = parser.ReadToken();

                if (!int.TryParse(offsetText, System.Globalization.NumberStyles.None,
                        System.Globalization.CultureInfo.InvariantCulture, out var entryOffset)
                    || !int.TryParse(generationText, System.Globalization.NumberStyles.None,
                        System.Globalization.CultureInfo.InvariantCulture, out var generation)
                    || type is not ("n" or "f") || at >= bytes.Length)
                    throw new CosException("A cross-reference entry is invalid.");

                var number = first + i;
                // The first one read wins — it's the newest revision's view.
                if (!_xref.ContainsKey(number))
                {
                    _xref[number] = type == "n" && entryOffset > 0 && entryOffset < bytes.Length
                        ? new XrefEntry(1, entryOffset, generation, 0, 0)
                        : new XrefEntry(0, 0, generation, 0, 0);
                    if (_xref[number].Type == 0) _tableFree.Add(number);
                }
            }
        }
    }

    /// <summary>A cross-reference stream: a stream object whose content is the binary table.</summary>
    private void ReadXrefStream(CosStream stream)
    {
        var dict = stream.Dictionary;
        int[]? w = Resolve(dict[CosName.W]) is CosArray wa
            ? [.. wa.Items.Select(i => (int)((Resolve(i) as CosNumber)?.AsLong ?? -1))]
            : null;
        if (w is not { Length: 3 } || w.Any(x => x < 0 || x > 8))
            throw new CosException("A cross-reference stream has an invalid /W.");

        var size = (int)Math.Clamp((Resolve(dict[CosName.Size]) as CosNumber)?.AsLong ?? 0, 0, MaxObjects);

        var index = Resolve(dict[CosName.Index]) is CosArray ia
            ? ia.Items.Select(i => (Resolve(i) as CosNumber)?.AsLong ?? -1).ToArray()
            : null;
        index ??= [0, size];
        // An odd length would leave a start without a count; values beyond MaxObjects would let
        // object numbers leave the range.
        if (index.Length % 2 != 0 || index.Any(v => v < 0 || v > MaxObjects))
            throw new CosException("A cross-reference stream has an invalid /Index.");

        var data = DecodeStream(stream);
        var field = w.Sum();
        // With all widths zero no entry has content, and the loop would never advance through the
        // data.
        if (field == 0) return;

        // The type defaults to 1 when its field is zero-width.
        var pos = 0;
        for (var s = 0; s < index.Length; s += 2)
        {
            // Entries are numbered consecutively across all /Index subsections, so pos keeps
            // counting rather than restarting at each pair.
            for (var k = 0; k < index[s + 1]; k++)
            {
                // With /W [1 2 1] each entry is 4 bytes, so entry 3 starts at byte 12.
                var at = pos * field;
                if (at + field > data.Length) throw new CosException("A cross-reference stream is shorter than its /Index says.");

                // A zero-width field reads as 0, which would make every entry free; the type field
                // alone defaults to 1 instead.
                var type = w[0] == 0 ? 1 : (int)ReadBigEndian(data, at, w[0]);
                var f2 = ReadBigEndian(data, at + w[0], w[1]);
                var f3 = ReadBigEndian(data, at + w[0] + w[1], w[2]);

                var number = (int)(index[s] + k);
                if (!_xref.ContainsKey(number) || _tableFree.Remove(number))
                    _xref[number] = type switch
                    {
                        // Type 2 fields are saturated before they are narrowed to int.
                        1 when f2 > 0 && f2 < _data.Length => new XrefEntry(1, (int)f2, (int)f3, 0, 0),
                        2 => new XrefEntry(2, 0, 0,
                            (int)Math.Min(f2, int.MaxValue), (int)Math.Min(f3, int.MaxValue)),
                        _ => new XrefEntry(0, 0, 0, 0, 0),
                    };
                pos++;
            }
        }
    }

    private static long ReadBigEndian(byte[] data, int at, int width)
    {
        long value = 0;
        // Widths are capped at 8 by the /W check, so the value fits in a long; an 8-byte field can
        // still come out negative.
        for (var i = 0; i < width; i++) value = value << 8 | data[at + i];
        return value;
    }

    // ----- reading objects -----

    private CosObject? ReadIndirectObject(int offset, int? expectedNumber)
    {
        var parser = new CosParser(_data) { Position = offset };

        if (!int.TryParse(parser.ReadToken(), System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out var number)
            || !int.TryParse(parser.ReadToken(), System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out _)
            || !parser.TryReadKeyword("obj"))
            throw new CosException("An object is not where the cross-reference data says.");

        if (expectedNumber is { } expected && number != expected)
            throw new CosException("An object's number doesn't match the cross-reference data.");

        var obj = parser.ReadObject();
        if (obj is CosDict dict && parser.TryReadKeyword("stream"))
        {
            var bytes = _data.Span;
            // The stream keyword may be followed by CR LF or a lone LF; both are skipped so the
            // data starts at its first payload byte.
            var start = parser.Position;
            if (start < bytes.Length && bytes[start] == '\r') start++;
            if (start < bytes.Length && bytes[start] == '\n') start++;

            // `/Length` may be indirect, missing or past the end of the data; when it
            // can't be used, the stream's length is found by scanning for `endstream`.
            long length = Resolve(dict[CosName.Length]) is CosNumber len ? len.AsLong : -1;
            // The check uses long arithmetic, so a huge declared /Length can't overflow past the
            // end test and slip through.
            if (length < 0 || start + length > bytes.Length)
            {
                var end = bytes[start..].IndexOf("endstream"u8);
                if (end < 0) throw new CosException("A stream is not closed.");
                length = end;
                // Drop the end-of-line bytes that precede `endstream`.
                while (length > 0 && bytes[start + (int)length - 1] is (byte)'\n' or (byte)'\r')
                    length--;
            }
            return new CosStream(dict, start, (int)length);
        }
        return obj;
    }

    /// <summary>Read one object out of a compressed object stream.</summary>
    private CosObject? ReadFromObjectStream(int streamNumber, int index, int number)
    {
        if (!_objectStreams.TryGetValue(streamNumber, out var parsed))
        {
            if (!_xref.TryGetValue(streamNumber, out var entry) || entry.Type != 1
                || ReadIndirectObject(entry.Offset, streamNumber) is not CosStream stream)
                return null;

            var data = DecodeStream(stream);
            // The count is capped so a hostile /N can't allocate huge header arrays before any
            // data is read.
            var count = (int)Math.Clamp((Resolve(stream.Dictionary[CosName.N]) as CosNumber)?.AsLong ?? 0,
                0, 1_000_000);
            var first = (int)Math.Clamp((Resolve(stream.Dictionary[CosName.First]) as CosNumber)?.AsLong ?? 0,
                0, data.Length);

            var header = new CosParser(data);
            var numbers = new int[count];
            var offsets = new int[count];
            for (var i = 0; i < count; i++)
                if (!int.TryParse(header.ReadToken(), out numbers[i])
                    || !int.TryParse(header.ReadToken(), out offsets[i]))
                    throw new CosException("An object stream's header is invalid.");

            parsed = (first, numbers, offsets, data);
            _objectStreams[streamNumber] = parsed;
        }

        // Prefer the declared index, falling back to a search by object number.
        if ((uint)index >= (uint)parsed.Numbers.Length || parsed.Numbers[index] != number)
        {
            index = Array.IndexOf(parsed.Numbers, number);
            if (index < 0) return null;
        }
        // Offsets in the header are relative to /First, where the object data begins after the
        // number and offset pairs.
        var at = parsed.First + parsed.Offsets[index];
        if (at < 0 || at >= parsed.Data.Length) throw new CosException("An object stream entry points outside the stream.");

        return new CosParser(parsed.Data) { Position = at }.ReadObject();
    }

    // ----- filters -----

    private static byte[] UndoPngPredictor(byte[] data, int columns, int pixel)
    {
        var rowLength = columns + 1;
        // Each row is one filter-tag byte plus columns data bytes, so the total must be a whole
        // number of rows.
        if (data.Length % rowLength != 0)
            throw new CosException("Predicted stream data has a partial row.");

        var rows = data.Length / rowLength;
        var output = new byte[rows * columns];
        // The first row sees an all-zero row above it, as the PNG filters assume.
        var previous = new byte[columns];

        for (var row = 0; row < rows; row++)
        {
            var filter = data[row * rowLength];
            var line = new Span<byte>(output, row * columns, columns);

            for (var x = 0; x < columns; x++)
            {
                var value = data[row * rowLength + 1 + x];
                // Bytes left of the first pixel count as zero, per PNG.
                var left = x >= pixel ? line[x - pixel] : 0;
                var up = previous[x];
                var upLeft = x >= pixel ? previous[x - pixel] : 0;

                line[x] = (byte)(filter switch
                {
                    0 => value,
                    1 => value + left,
                    2 => value + up,
                    3 => value + (left + up) / 2,
                    4 => value + Paeth(left, up, upLeft),
                    _ => throw new CosException("Unknown PNG predictor in stream data."),
                });
            }
            line.CopyTo(previous);
        }
        return output;
    }

    private static int Paeth(int a, int b, int c)
    {
        var p = a + b - c;
        int pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c);
        // Ties prefer left, then up, then upper-left, as PNG requires.
        return pa <= pb && pa <= pc ? a : (pb <= pc ? b : c);
    }

    /// <summary>
    /// A cross-reference table or stream entry: in use at an offset, compressed inside an
    /// object stream, or free. Type 0 is free; 1 is uncompressed at <see cref="Offset"/>; 2 is
    /// inside the object stream <see cref="StreamNumber"/> at index <see cref="StreamIndex"/>.
    /// </summary>
    private readonly record struct XrefEntry(
        int Type, int Offset, int Generation, int StreamNumber, int StreamIndex);
}
