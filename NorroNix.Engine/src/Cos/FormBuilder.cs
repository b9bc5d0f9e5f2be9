/*
 * Adds new form fields to a PDF as one incremental update. Add loads the bytes as COS objects,
 * numbers new objects upward from the document's current size, and queues every new or rewritten
 * object in a map keyed by object number; CosUpdate.Append writes that map out at the end. Two
 * font objects are shared by all widgets through the form's /DR. Each field becomes one widget
 * dictionary plus one or two appearance streams built by Border and Appearance. Page /Annots and
 * the AcroForm's /Fields are rewritten once, after all widgets exist.
 */
using System.Globalization;
using System.Text;

namespace NorroNix.Engine.Cos;

/// <summary>One field to add — geometry and identity in PDF user-space points, origin bottom-left.
/// <see cref="PageRotation"/> is the page's own /Rotate, so the appearance can be drawn in the page's upright
/// frame and rotated with it.</summary>
internal sealed record PlacedField(int PageIndex, NewFieldKind Kind, string Name, string Label, bool Required,
    double Left, double Bottom, double Right, double Top, int PageRotation);

/// <summary>Adds form fields to a document the engine wrote — one appended update bringing the AcroForm and the
/// widgets in together. Each new widget is appended to the AcroForm's /Fields and to its page's /Annots.
/// Appearance streams are embedded so the fields render without relying on NeedAppearances.</summary>
internal static class FormBuilder
{
    /// <summary>
    /// Field flag values for /Ff: 1 &lt;&lt; 1 is 2 (Required) and 1 &lt;&lt; 12 is 4096
    /// (Multiline), so a required multiline field gets 4098.
    /// </summary>
    private const int FlagRequired = 1 << 1, FlagMultiline = 1 << 12;

    public static byte[] Add(byte[] pdf, IReadOnlyList<PlacedField> fields)
    {
        var cos = CosDocument.Load(pdf);
        if (cos.IsEncrypted) throw new CosException("Fields can't be added to a password-protected PDF.");
        // Every new object takes next++, and the final value of next is passed to Append as the
        // new object count.
        int next = cos.Size;
        // Keyed by object number and kept in number order; storing a number twice keeps only the
        // last object.
        var updates = new SortedDictionary<int, (int Generation, byte[] Bytes)>();
        // Put takes the generation the loaded document reports for the number. PutStream always
        // writes generation 0 and is only called with freshly allocated numbers.
        void Put(int number, CosObject obj) => updates[number] = (cos.GenerationOf(number), CosUpdate.Text(CosWriter.Write(obj)));
        void PutStream(int number, CosDict dict, string content)
        {
            byte[] body = Encoding.Latin1.GetBytes(content);
            // Latin1 maps each char to one byte, so the byte count is the exact /Length.
            dict["Length"] = CosNumber.Of(body.Length);
            updates[number] = (0, CosUpdate.Text(CosWriter.Write(dict) + "\nstream\n").Concat(body).Concat(CosUpdate.Text("\nendstream")).ToArray());
        }

        var root = (cos.Trailer["Root"] as CosRef) ?? throw new CosException("No catalog.");
        var catalog = cos.Catalog.ShallowCopy();
        // A document without an AcroForm starts from an empty dictionary; the catalog is rewritten
        // further down only in that case.
        var form = cos.ResolveDict(catalog["AcroForm"])?.ShallowCopy() ?? new CosDict();

        // Resource dictionary the engine needs on every appearance stream it embeds, so /Tf and its operands
        // resolve regardless of whether the viewer chooses to use this field's own DA or the AcroForm's.
        int fontNumber = next++, zapfNumber = next++;
        Put(fontNumber, new CosDict { ["Type"] = new CosName("Font"), ["Subtype"] = new CosName("Type1"), ["BaseFont"] = new CosName("Helvetica"), ["Encoding"] = new CosName("WinAnsiEncoding") });
        Put(zapfNumber, new CosDict { ["Type"] = new CosName("Font"), ["Subtype"] = new CosName("Type1"), ["BaseFont"] = new CosName("ZapfDingbats") });
        // Fonts already in /DR are kept, and only the SDHelv and SDZaDb entries are set.
        var dr = cos.ResolveDict(form["DR"])?.ShallowCopy() ?? new CosDict();
        var drFont = cos.ResolveDict(dr["Font"])?.ShallowCopy() ?? new CosDict();
        drFont["SDHelv"] = new CosRef(fontNumber, 0);
        drFont["SDZaDb"] = new CosRef(zapfNumber, 0);
        dr["Font"] = drFont;
        form["DR"] = dr;
        // An existing form-level /DA is left untouched.
        if (form["DA"] is null) form["DA"] = CosString.Text("/SDHelv 0 Tf 0 g");

        var fieldsArray = cos.Resolve(form["Fields"]) as CosArray;
        // Existing fields are kept; if /Fields is missing or not an array, the list starts empty.
        var fieldList = fieldsArray?.Items.ToList() ?? new List<CosObject>();
        var annotsByPage = new Dictionary<int, List<CosObject>>();

        foreach (var placed in fields)
        {
            var pageRef = cos.PageRef(placed.PageIndex);
            // Each page's current annotations are read once, so several fields on one page add to
            // the same list.
            if (!annotsByPage.ContainsKey(placed.PageIndex))
            {
                var pageDict = cos.ResolveDict(pageRef) ?? throw new CosException("A page couldn't be read.");
                annotsByPage[placed.PageIndex] = (cos.Resolve(pageDict["Annots"]) as CosArray)?.Items.ToList() ?? new List<CosObject>();
            }
            int widget = next++;
            int fieldRotation = placed.PageRotation;
            bool sideways = fieldRotation is 90 or 270;
            // On a 90°/270° page the appearance is drawn in the page's upright frame, so width and height swap.
            double bboxWidth = sideways ? placed.Top - placed.Bottom : placed.Right - placed.Left;
            double bboxHeight = sideways ? placed.Right - placed.Left : placed.Top - placed.Bottom;
            // The matrix turns the upright appearance by the page rotation; any value other than
            // 90, 180 or 270 gets the identity.
            string matrix = fieldRotation switch
            {
                90 => "0 1 -1 0 0 0",
                180 => "-1 0 0 -1 0 0",
                270 => "0 -1 1 0 0 0",
                _ => "1 0 0 1 0 0",
            };
            // The widget dictionary also carries the field entries (/T, /FT, /Ff), so one object
            // is both the field and its annotation.
            var dict = new CosDict
            {
                ["Type"] = new CosName("Annot"),
                ["Subtype"] = new CosName("Widget"),
                ["T"] = CosString.Text(placed.Name),
                ["TU"] = CosString.Text(placed.Label),
                ["Rect"] = new CosArray([Number(placed.Left), Number(placed.Bottom), Number(placed.Right), Number(placed.Top)]),
                ["P"] = pageRef,
                ["F"] = CosNumber.Of(4),
            };
            int flags = placed.Required ? FlagRequired : 0;
            var mk = new CosDict
            {
                ["BC"] = new CosArray([Number(0.45), Number(0.55), Number(0.65)]),
                ["R"] = CosNumber.Of(fieldRotation),
            };
            string border = Border(bboxWidth, bboxHeight);
            switch (placed.Kind)
            {
                case NewFieldKind.Checkbox:
                {
                    int onStream = next++, offStream = next++;
                    dict["FT"] = new CosName("Btn");
                    // /V and /AS both start at Off, so a new checkbox shows unticked.
                    dict["V"] = new CosName("Off");
                    dict["AS"] = new CosName("Off");
                    dict["DA"] = CosString.Text("/SDZaDb 0 Tf 0 g");
                    // /CA "4" is the ZapfDingbats character that yesText draws as the tick.
                    mk["CA"] = CosString.Text("4");
                    // The tick is the character for the /Yes appearance — the same field reads as an empty box
                    // on Off and a tick on Yes.
                    double size = Math.Min(bboxWidth, bboxHeight) * 0.8;
                    string yesText = $"q BT 0 g /SDZaDb {size.ToString("0.##", CultureInfo.InvariantCulture)} Tf {((bboxWidth - size * 0.85) / 2).ToString("0.##", CultureInfo.InvariantCulture)} {((bboxHeight - size * 0.75) / 2).ToString("0.##", CultureInfo.InvariantCulture)} Td (4) Tj ET Q";
                    PutStream(onStream, Appearance(bboxWidth, bboxHeight, matrix, "SDZaDb", zapfNumber), border + yesText);
                    PutStream(offStream, Appearance(bboxWidth, bboxHeight, matrix, "SDZaDb", zapfNumber), border);
                    dict["AP"] = new CosDict { ["N"] = new CosDict { ["Yes"] = new CosRef(onStream, 0), ["Off"] = new CosRef(offStream, 0) } };
                    break;
                }
                case NewFieldKind.Signature:
                {
                    int apNumber = next++;
                    dict["FT"] = new CosName("Sig");
                    // Font size is 30% of the height, clamped to 6–12: height 30 gives 9, height
                    // 10 gives 6 and height 100 gives 12.
                    string sigText = $"q BT 0.45 0.55 0.65 rg /SDHelv {Math.Clamp(bboxHeight * 0.3, 6, 12).ToString("0.##", CultureInfo.InvariantCulture)} Tf 4 4 Td (Sign here) Tj ET Q";
                    PutStream(apNumber, Appearance(bboxWidth, bboxHeight, matrix, "SDHelv", fontNumber), border + sigText);
                    dict["AP"] = new CosDict { ["N"] = new CosRef(apNumber, 0) };
                    break;
                }
                default:
                {
                    int apNumber = next++;
                    dict["FT"] = new CosName("Tx");
                    dict["DA"] = CosString.Text("/SDHelv 0 Tf 0 g");
                    // Every kind that is not Checkbox or Signature becomes a text field; only
                    // MultilineText adds the Multiline flag.
                    if (placed.Kind == NewFieldKind.MultilineText) flags |= FlagMultiline;
                    PutStream(apNumber, Appearance(bboxWidth, bboxHeight, matrix, "SDHelv", fontNumber), border);
                    dict["AP"] = new CosDict { ["N"] = new CosRef(apNumber, 0) };
                    break;
                }
            }
            dict["MK"] = mk;
            // /Ff is written only when some flag is set.
            if (flags != 0) dict["Ff"] = CosNumber.Of(flags);

            Put(widget, dict);
            fieldList.Add(new CosRef(widget, 0));
            annotsByPage[placed.PageIndex].Add(new CosRef(widget, 0));
        }

        foreach (var (pageIndex, annots) in annotsByPage)
        {
            var pageRef = cos.PageRef(pageIndex);
            var pageDict = cos.ResolveDict(pageRef);
            // An /Annots held as its own object is rewritten as that array object; otherwise the
            // page is rewritten with the array inline.
            if (pageDict["Annots"] is CosRef annotsRef) Put(annotsRef.Number, new CosArray(annots));
            else { var page = pageDict.ShallowCopy(); page["Annots"] = new CosArray(annots); Put(pageRef.Number, page); }
        }

        form["Fields"] = new CosArray(fieldList);
        // An indirect AcroForm is overwritten under its own number. An inline or missing one gets
        // a new object, and the catalog is rewritten to point at it.
        if (catalog["AcroForm"] is CosRef af) Put(af.Number, form);
        else
        {
            int formNumber = next++;
            Put(formNumber, form);
            catalog["AcroForm"] = new CosRef(formNumber, 0);
            Put(root.Number, catalog);
        }

        return CosUpdate.Append(pdf, cos, updates, next).Bytes;
    }

    /// <summary>
    /// Up to three decimals with trailing zeros dropped and an invariant dot: 0.45 stays "0.45" and
    /// 12.3456 becomes "12.346".
    /// </summary>
    private static CosNumber Number(double value) => new(value.ToString("0.###", CultureInfo.InvariantCulture));

    /// <summary>
    /// Fills the whole bbox with a light background, then strokes a 1-point outline inset by half a
    /// point so the line stays inside it. Width 100 gives an outline from 0.5 to 99.5.
    /// </summary>
    private static string Border(double width, double height) =>
        $"q 0.93 0.96 1 rg 0 0 {width.ToString("0.##", CultureInfo.InvariantCulture)} {height.ToString("0.##", CultureInfo.InvariantCulture)} re f 0.45 0.55 0.65 RG 1 w 0.5 0.5 {(width - 1).ToString("0.##", CultureInfo.InvariantCulture)} {(height - 1).ToString("0.##", CultureInfo.InvariantCulture)} re S Q ";

    /// <summary>
    /// Form XObject with its bbox at the origin, the rotation matrix split into numbers, and
    /// resources naming just the one font the stream's Tf uses.
    /// </summary>
    private static CosDict Appearance(double width, double height, string matrix, string fontName, int font) => new()
    {
        ["Type"] = new CosName("XObject"),
        ["Subtype"] = new CosName("Form"),
        ["BBox"] = new CosArray([CosNumber.Of(0), CosNumber.Of(0), Number(width), Number(height)]),
        ["Matrix"] = new CosArray(matrix.Split(' ').Select(n => new CosNumber(n))),
        ["Resources"] = new CosDict { ["Font"] = new CosDict { [fontName] = new CosRef(font, 0) } },
    };
}
