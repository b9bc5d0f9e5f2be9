namespace NorroNix.Engine.Cos;

using System.Globalization;
using System.Text;

/// <summary>
/// Helps Compress with documents whose size comes from their images and unfiltered streams.
/// It plans smaller sizes for big images, deflates streams that carry no filter, and builds a
/// one-image PDF for the renderer. Anything unusual (masks, decode arrays, matte soft masks,
/// colour spaces other than grey or RGB) is left alone.
/// </summary>
internal static class ImageShrinker
{
    /// <summary>Never shrinks a good image to a thumbnail: below this many pixels on a side nobody can tell.</summary>
    public const int MinSide = 300;

    /// <summary>
    /// Whether <paramref name="image"/> is an image whose longest side is more than 10% above
    /// the larger of <paramref name="maxSide"/> and <see cref="MinSide"/>, with colour the
    /// re-encode reproduces. Returns the target size on the same aspect and whether the source
    /// is one channel (so the JPEG is greyscale); <c>null</c> leaves the stream alone.
    /// </summary>
    public static (int Width, int Height, bool Grey)? Plan(CosDocument cos, CosDict image, int maxSide)
    {
        // Masks, decode arrays, matte soft masks and SMaskInData change how pixels are composed,
        // so a plain re-encode would alter the picture.
        if (cos.Resolve(image["Subtype"]) is not CosName { Value: "Image" }
            || cos.Resolve(image["ImageMask"]) is CosBool { Value: true }
            || image.Contains("Mask") || image.Contains("Decode") || image.Contains("SMaskInData")
            || cos.Resolve(image["SMask"]) is CosStream { Dictionary: var soft } && soft.Contains("Matte"))
        {
            return null;
        }
        int width = (int)((cos.Resolve(image["Width"]) as CosNumber)?.AsLong ?? 0), height = (int)((cos.Resolve(image["Height"]) as CosNumber)?.AsLong ?? 0);
        // The threshold scales MinSide too: with maxSide 1000 an image is planned only once its
        // longest side passes 1100.
        if (width <= 0 || height <= 0 || Math.Max(width, height) <= Math.Max(maxSide, MinSide) * 1.1)
        {
            return null;
        }
        bool jpx = Filters(cos, image).Contains("JPXDecode"); // its bits and colours live inside the stream
        long bits = (cos.Resolve(image["BitsPerComponent"]) as CosNumber)?.AsLong ?? 0;
        if (!jpx && bits != 8)
        {
            return null; // only whole bytes per pixel are rebuilt
        }
        // JPX without a ColorSpace carries its colours in the codestream and is taken as three
        // channels.
        int components = (jpx && !image.Contains("ColorSpace")) ? 3 : Components(cos, image["ColorSpace"]);
        if (components != 1 && components != 3)
        {
            return null;
        }
        // The ratio brings the longest side to exactly the larger of maxSide and MinSide, so
        // 4000x3000 with maxSide 1000 gives 1000x750, and with maxSide 200 gives 300x225.
        double ratio = (double)Math.Max(maxSide, MinSide) / Math.Max(width, height);
        // Each side is kept at one pixel or more, so a thin strip never rounds down to zero.
        return (Math.Max(1, (int)Math.Round(width * ratio)), Math.Max(1, (int)Math.Round(height * ratio)), components == 1);
    }

    /// <summary>
    /// A small PDF that shows just <paramref name="image"/>, drawn at its own size, for
    /// PDFium to decode. The image and the objects it refers to are copied with their
    /// references renumbered; its soft mask is dropped.
    /// </summary>
    public static byte[] AloneOnAPage(CosDocument cos, int number, CosStream image)
    {
        var dict = image.Dictionary.ShallowCopy();
        // The copy is what the page draws, so the soft mask and its object are never pulled in.
        dict["SMask"] = null;
        long width = (cos.Resolve(dict["Width"]) as CosNumber)?.AsLong ?? 1, height = (cos.Resolve(dict["Height"]) as CosNumber)?.AsLong ?? 1;
        // Objects 1 to 4 are the catalog, page tree, page and content stream, so the image is
        // always object 5 and its references follow.
        var map = new Dictionary<int, int> { [number] = 5 };
        var queue = new List<int> { number };
        // The queue grows while it is walked, so this is a breadth-first copy of everything the
        // image reaches.
        for (int i = 0; i < queue.Count; i++)
        {
            // The first entry uses the copied dictionary, so the dropped soft mask adds no
            // references.
            foreach (int reference in References(i == 0 ? dict : cos.GetObject(queue[i])))
            {
                // Past the cap, further references are left out of the map and become null when
                // renumbered.
                if (!map.ContainsKey(reference) && map.Count < 1000) // at most a thousand objects are copied
                {
                    map[reference] = 5 + map.Count;
                    queue.Add(reference);
                }
            }
        }
        using var output = new MemoryStream();
        byte[] Line(string text) => Encoding.Latin1.GetBytes(text);
        var offsets = new SortedDictionary<int, long>();
        output.Write(Line("%PDF-1.7\n"));
        offsets[1] = output.Position; output.Write(Line("1 0 obj\n<</Type/Catalog/Pages 2 0 R>>\nendobj\n"));
        offsets[2] = output.Position; output.Write(Line("2 0 obj\n<</Type/Pages/Kids[3 0 R]/Count 1>>\nendobj\n"));
        offsets[3] = output.Position; output.Write(Line(string.Create(CultureInfo.InvariantCulture, $"3 0 obj\n<</Type/Page/Parent 2 0 R/MediaBox[0 0 {width} {height}]/Resources<</XObject<</Im0 5 0 R>>>>/Contents 4 0 R>>\nendobj\n")));
        string content = string.Create(CultureInfo.InvariantCulture, $"q {width} 0 0 {height} 0 0 cm /Im0 Do Q");
        // The content is ASCII, so its character count equals its byte length.
        offsets[4] = output.Position; output.Write(Line($"4 0 obj\n<</Length {content.Length}>>\nstream\n{content}\nendstream\nendobj\n"));
        foreach (int old in queue)
        {
            int n = map[old];
            offsets[n] = output.Position;
            // The image is written with the copied dictionary but its own stored bytes.
            CosObject value = old == number ? new CosStream(dict, image.DataStart, image.DataLength) : cos.GetObject(old);
            output.Write(Line($"{n} 0 obj\n"));
            if (value is CosStream stream)
            {
                var copy = (CosDict)Renumbered(stream.Dictionary, map);
                byte[] data = cos.RawData(stream).ToArray();
                // Length is rewritten because the source value may be an indirect reference or may
                // not match the bytes copied.
                copy["Length"] = CosNumber.Of(data.Length);
                output.Write(Line(CosWriter.Write(copy) + "\nstream\n"));
                output.Write(data);
                output.Write(Line("\nendstream\nendobj\n"));
            }
            else
            {
                output.Write(Line(value is null ? "null\nendobj\n" : CosWriter.Write(Renumbered(value, map)) + "\nendobj\n"));
            }
        }
        long start = output.Position;
        // Numbers with no object still get a free entry, keeping the xref table contiguous.
        int size = offsets.Keys.Max() + 1;
        output.Write(Line($"xref\n0 {size}\n0000000000 65535 f \n"));
        for (int i = 1; i < size; i++)
        {
            // Offsets are padded to ten digits because every xref entry must be exactly 20 bytes
            // long.
            output.Write(Line(offsets.TryGetValue(i, out long offset) ? $"{offset:D10} 00000 n \n" : "0000000000 00000 f \n"));
        }
        output.Write(Line($"trailer\n<</Size {size}/Root 1 0 R>>\nstartxref\n{start}\n%%EOF\n"));
        return output.ToArray();
    }

    /// <summary>
    /// <paramref name="stream"/> deflated, with FlateDecode as its filter, when it has no
    /// filter yet, holds at least 256 bytes, is not metadata and packs to less than 90% of
    /// its size; <c>null</c> otherwise.
    /// </summary>
    public static (CosDict Dictionary, byte[] Bytes)? Deflated(CosDocument cos, CosStream stream)
    {
        var dict = stream.Dictionary;
        // Metadata is left unfiltered so that tools reading XMP straight from the file can still
        // find it.
        if (dict.Contains("Filter") || stream.DataLength < 256
            || cos.Resolve(dict["Type"]) is CosName { Value: "Metadata" })
        {
            return default;
        }
        byte[] bytes = cos.RawData(stream).ToArray();
        using var packed = new MemoryStream();
        using (var zip = new System.IO.Compression.ZLibStream(packed, System.IO.Compression.CompressionLevel.Optimal, leaveOpen: true))
        {
            zip.Write(bytes);
        }
        // Deflating is kept only when it saves at least a tenth, so 1000 bytes must pack below
        // 900.
        if (packed.Length >= bytes.Length * 0.9)
        {
            return default;
        }
        var copy = dict.ShallowCopy();
        copy["Filter"] = new CosName("FlateDecode");
        copy["DecodeParms"] = null; // predictor lines of the old image do not describe the flate stream
        return (copy, packed.ToArray());
    }

    /// <summary>The names of a stream's filters, in order; an entry that is not a name gives an empty one.</summary>
    private static string[] Filters(CosDocument cos, CosDict dict) => cos.Resolve(dict["Filter"]) switch
    {
        CosName name => [name.Value],
        CosArray array => [.. array.Items.Select(i => (cos.Resolve(i) as CosName)?.Value ?? "")],
        _ => [],
    };

    /// <summary>
    /// How many channels the image's colour space has, reading /N for ICC-based spaces.
    /// 0 when it is none of those.
    /// </summary>
    private static int Components(CosDocument cos, CosObject colorSpace)
    {
        switch (cos.Resolve(colorSpace))
        {
            // G and RGB are the short names allowed in inline images.
            case CosName { Value: "DeviceGray" or "CalGray" or "G" }:
                return 1;
            case CosName { Value: "DeviceRGB" or "CalRGB" or "RGB" }:
                return 3;
            case CosArray { Items.Count: > 0 } array:
                {
                    var family = cos.Resolve(array.Items[0]);
                    if (family is CosName { Value: "CalRGB" })
                    {
                        return 3;
                    }
                    if (family is CosName { Value: "CalGray" })
                    {
                        return 1;
                    }
                    if (family is not CosName { Value: "ICCBased" } || array.Items.Count < 2)
                    {
                        return 0;
                    }
                    if (cos.Resolve(array.Items[1]) is CosStream profile)
                    {
                        // A profile without a numeric N gives 0, so the image is left alone.
                        return (int)((cos.Resolve(profile.Dictionary["N"]) as CosNumber)?.AsLong ?? 0);
                    }
                    break;
                }
        }
        return 0;
    }

    /// <summary>Every object number a subtree refers to, in order of appearance.</summary>
    private static IEnumerable<int> References(CosObject obj, int depth = 0)
    {
        // The depth cap also ends reference cycles, because References never resolves a reference
        // and so only follows nesting.
        if (depth > 32)
        {
            yield break; // cyclic or deeply nested, the rest is dropped
        }
        switch (obj)
        {
            case CosRef reference:
                yield return reference.Number;
                break;
            case CosArray array:
                foreach (int n in array.Items.SelectMany(i => References(i, depth + 1)))
                {
                    yield return n;
                }
                break;
            case CosDict dict:
                foreach (int n in dict.Entries.SelectMany(e => References(e.Value, depth + 1)))
                {
                    yield return n;
                }
                break;
            case CosStream stream:
                foreach (int n in References(stream.Dictionary, depth + 1))
                {
                    yield return n;
                }
                break;
        }
    }

    /// <summary>
    /// A copy of <paramref name="obj"/> with every reference replaced through
    /// <paramref name="renumber"/>; references to anything not in it come out as null,
    /// exactly as they would from a table without them.
    /// </summary>
    private static CosObject Renumbered(CosObject obj, IReadOnlyDictionary<int, int> renumber, int depth = 0)
    {
        if (depth > 32)
        {
            throw new CosException("Objects are nested too deeply.");
        }
        switch (obj)
        {
            case CosRef reference:
                // A reference that was not copied becomes null rather than pointing at a wrong
                // object in the small file.
                return renumber.TryGetValue(reference.Number, out int n) ? new CosRef(n) : CosNull.Instance;
            case CosArray array:
                return new CosArray(array.Items.Select(i => Renumbered(i, renumber, depth + 1)));
            case CosDict dict:
                var copy = new CosDict();
                foreach (var (key, child) in dict.Entries)
                {
                    copy[key] = Renumbered(child, renumber, depth + 1);
                }
                return copy;
            default:
                return obj;
        }
    }
}
