// IncrementalSigner.cs — contract of the incremental signature format: 24 KB
// CMS placeholder, ByteRange over everything outside the hex slot, the
// appended revision, CAdES-BES byte for byte.

using System.Globalization;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using NorroNix.Engine.Cos;

namespace NorroNix.Engine.Signing;

/// <summary>Signs a PDF by appending an incremental revision.</summary>
internal static class IncrementalSigner
{
    /// <summary>
    /// Where the widget goes: a zero-based page index, the widget rectangle in that page's
    /// coordinates, and a rotation. Only 90, 180 and 270 change the appearance; any other value is
    /// drawn unrotated.
    /// </summary>
    public sealed record Placement(
        int PageIndex, double Left, double Bottom, double Right, double Top, int Rotation);

    /// <summary>Bytes reserved for the DER CMS.</summary>
    public const int SignatureSpace = 24 * 1024;

    /// <summary>
    /// Fixed-width ByteRange slot; the real ranges are padded to its width.
    /// </summary>
    private const string ByteRangePlaceholder = "[0 ********** ********** **********]";

    /// <summary>Signs the document and returns the incremental revision.</summary>
    public static byte[] Sign(
        byte[] pdf, Placement place, X509Certificate2 certificate, string signerName,
        string reason, string location, DateTimeOffset now)
    {
        // The input bytes are parsed once here, and the same array is handed to CosUpdate.Append
        // later, which builds the new revision on top of them.
        var cos = CosDocument.Load(pdf);
        if (cos.IsEncrypted)
            throw new CosException("encrypted");

        // New object numbers start at the document's current Size and are handed out in order:
        // signature value, appearance, widget. A new AcroForm, if one is needed, takes the next
        // number after those.
        int next = cos.Size;
        int sigId = next++;
        int appearanceId = next++;
        int widgetId = next++;
        var widgetRef = new CosRef(widgetId, 0);
        // Keyed by object number, so each changed or new object is written at most once; a later
        // assignment to the same number replaces the earlier body.
        var updates = new SortedDictionary<int, (int Gen, byte[] Body)>();

        // Widget into the page's annotations.
        var pageRef = cos.PageRef(place.PageIndex);
        var page = (cos.ResolveDict(pageRef)
                    ?? throw new CosException("The page is missing."))
            .ShallowCopy();
        // Annots can be a reference or a direct array. For a reference that resolves to an array,
        // only that array object is rewritten and the page stays as it is. Otherwise the page copy
        // is changed and rewritten.
        if (page["Annots"] is CosRef annotsRef)
        {
            if (cos.Resolve(annotsRef) is CosArray annotsArray)
            {
                updates[annotsRef.Number] = (Gen: annotsRef.Generation,
                    Text(CosWriter.Write(new CosArray([.. annotsArray.Items, widgetRef]))));
            }
            else
            {
                // The reference does not resolve to an array, so the page gets a fresh direct
                // array holding only the widget.
                page["Annots"] = new CosArray([widgetRef]);
                updates[pageRef.Number] = (Gen: pageRef.Generation,
                    Text(CosWriter.Write(page)));
            }
        }
        else if (page["Annots"] is CosArray directArray)
        {
            page["Annots"] = new CosArray([.. directArray.Items, widgetRef]);
            updates[pageRef.Number] = (Gen: pageRef.Generation,
                Text(CosWriter.Write(page)));
        }
        else
        {
            page["Annots"] = new CosArray([widgetRef]);
            updates[pageRef.Number] = (Gen: pageRef.Generation,
                Text(CosWriter.Write(page)));
        }

        // The widget also becomes a field of the form.
        var rootRef = cos.Trailer["Root"] as CosRef
            ?? throw new CosException("The document has no catalog reference.");
        // Catalog and form are shallow copies, so changing their keys here leaves the loaded
        // document's dictionaries untouched.
        var catalog = cos.Catalog.ShallowCopy();
        if (catalog["AcroForm"] is CosRef acroRef)
        {
            var form = (cos.ResolveDict(acroRef) ?? new CosDict()).ShallowCopy();
            // AddField may also queue the referenced Fields array, so it must run before the form
            // body is serialized on the next line.
            AddField(cos, form, widgetRef, updates);
            updates[acroRef.Number] = (Gen: acroRef.Generation,
                Text(CosWriter.Write(form)));
        }
        else if (catalog["AcroForm"] is CosDict inline)
        {
            var form = inline.ShallowCopy();
            AddField(cos, form, widgetRef, updates);
            // An inline AcroForm lives inside the catalog, so the catalog is rewritten to carry
            // the changed form.
            catalog["AcroForm"] = form;
            updates[rootRef.Number] = (Gen: rootRef.Generation,
                Text(CosWriter.Write(catalog)));
        }
        else
        {
            var form = new CosDict();
            AddField(cos, form, widgetRef, updates);
            int formId = next++;
            updates[formId] = (Gen: 0, Text(CosWriter.Write(form)));
            catalog["AcroForm"] = new CosRef(formId, 0);
            updates[rootRef.Number] = (Gen: rootRef.Generation,
                Text(CosWriter.Write(catalog)));
        }

        // The field name comes from the signing time in Unix milliseconds, so two signatures made
        // in the same millisecond would get the same name.
        var name = "Signature " + now.ToUnixTimeMilliseconds()
            .ToString(CultureInfo.InvariantCulture);
        var widget = new CosDict
        {
            ["Type"] = new CosName("Annot"),
            ["Subtype"] = new CosName("Widget"),
            ["FT"] = new CosName("Sig"),
            ["T"] = CosString.Text(name),
            ["F"] = CosNumber.Of(132),
            ["Rect"] = new CosArray(
            [
                CosNumber.Of(place.Left), CosNumber.Of(place.Bottom),
                CosNumber.Of(place.Right), CosNumber.Of(place.Top),
            ]),
            ["P"] = pageRef,
            ["V"] = new CosRef(sigId, 0),
            ["AP"] = new CosDict { ["N"] = new CosRef(appearanceId, 0) },
            ["MK"] = new CosDict { ["R"] = CosNumber.Of(place.Rotation) },
        };
        updates[widgetId] = (Gen: 0, Text(CosWriter.Write(widget)));
        // Appearance already returns a complete stream object body, so unlike the other bodies it
        // is not passed through Text.
        updates[appearanceId] = (Gen: 0, Appearance(place, signerName, reason, now));

        // Signature dictionary with a zero-filled Contents slot.
        var valueHeader = new System.Text.StringBuilder();
        // The Contents slot holds SignatureSpace * 2 ASCII zeros, which is exactly enough hex
        // digits for SignatureSpace bytes of DER. The ByteRange placeholder reserves a fixed
        // width, so patching it later cannot shift any offset.
        valueHeader.Append(
                "<</Type/Sig/Filter/Adobe.PPKLite/SubFilter/ETSI.CAdES.detached")
            .Append("/ByteRange ").Append(ByteRangePlaceholder)
            .Append("/Contents <").Append('0', SignatureSpace * 2).Append('>')
            .Append("/M ")
            .Append(CosWriter.Write(CosString.Text(PdfDate(now))))
            .Append("/Name ")
            .Append(CosWriter.Write(CosString.Text(signerName)));
        if (!string.IsNullOrWhiteSpace(reason))
            valueHeader.Append("/Reason ")
                .Append(CosWriter.Write(CosString.Text(reason)));
        if (!string.IsNullOrWhiteSpace(location))
            valueHeader.Append("/Location ")
                .Append(CosWriter.Write(CosString.Text(location)));
        valueHeader.Append(">>");
        updates[sigId] = (Gen: 0, Text(valueHeader.ToString()));

        // Written bytes are final from here on. Every later step only overwrites bytes in place,
        // so the offsets and the xref table stay valid.
        var written = CosUpdate.Append(pdf, cos, updates, next);
        var bytes = written.Bytes;
        // The search text runs from the signature object to the xref. Because it starts at that
        // object, the first match of each marker is the signature's own.
        long sigOffset = written.Offsets[sigId];

        // ByteRange, patched in at the same width.
        string signatureText = System.Text.Encoding.Latin1.GetString(
            bytes, (int)sigOffset, (int)(written.XrefOffset - sigOffset));
        int range = (int)sigOffset
            + signatureText.IndexOf(ByteRangePlaceholder, StringComparison.Ordinal);
        // contents is the absolute offset of the '<' that opens the hex string, and hexEnd is just
        // past the closing '>'. For example, with contents 1000 and a file of 60000 bytes, hexEnd
        // = 1000 + 2 + 49152 = 50154, and the ranges are "[0 1000 50154 9846]".
        int contents = (int)sigOffset
            + signatureText.IndexOf("/Contents <", StringComparison.Ordinal) + "/Contents ".Length;
        int hexEnd = contents + 2 + SignatureSpace * 2;
        // The ranges are space-padded to the placeholder's 36 characters. A longer text cannot fit
        // the slot without moving bytes, so signing is refused.
        var ranges = $"[0 {contents} {hexEnd} {bytes.Length - hexEnd}]"
            .PadRight(ByteRangePlaceholder.Length);
        if (ranges.Length != ByteRangePlaceholder.Length)
            throw new CosException("The document is too large to sign.");
        System.Text.Encoding.ASCII.GetBytes(ranges).CopyTo(bytes, range);

        // Exactly what the verifier hashes.
        var signed = new byte[bytes.Length - (hexEnd - contents)];
        bytes.AsSpan(0, contents).CopyTo(signed);
        bytes.AsSpan(hexEnd).CopyTo(signed.AsSpan(contents));

        // Signing happens only after the ByteRange has been patched, because the ByteRange text is
        // itself part of the signed bytes.
        var cms = CreateCms(signed, certificate);
        if (cms.Length > SignatureSpace)
            throw new CosException(
                "The signature is larger than the space reserved for it.");
        // The hex digits overwrite the slot starting right after '<'. Any part of the slot the CMS
        // does not fill stays as zeros.
        System.Text.Encoding.ASCII.GetBytes(Convert.ToHexString(cms))
            .CopyTo(bytes, contents + 1);
        return bytes;
    }

    /// <summary>
    /// Detached CAdES-BES with a SigningCertificateV2 attribute over the
    /// signing certificate; the chain is included without its root.
    /// </summary>
    internal static byte[] CreateCms(byte[] data, X509Certificate2 certificate)
    {
        // Detached means the data is hashed but not embedded; the PDF bytes themselves carry the
        // content.
        var cms = new SignedCms(new ContentInfo(data), detached: true);
        var signer = new CmsSigner(SubjectIdentifierType.IssuerAndSerialNumber, certificate)
        {
            DigestAlgorithm = new System.Security.Cryptography.Oid("2.16.840.1.101.3.4.2.1"),
            IncludeOption = X509IncludeOption.ExcludeRoot,
        };
        // The attribute is added to the signed attributes, so the certificate hash it carries is
        // covered by the signature.
        signer.SignedAttributes.Add(new AsnEncodedData(
            "1.2.840.113549.1.9.16.2.47", SigningCertificateV2(certificate)));
        // With silent false, the platform is allowed to show a prompt if the private key needs
        // one.
        cms.ComputeSignature(signer, silent: false);
        return cms.Encode();
    }

    /// <summary>
    /// Builds the DER value of the attribute: a sequence of certs holding one ESSCertIDv2. That
    /// entry has no hash algorithm field, followed by the SHA-256 hash of the whole certificate and
    /// an IssuerSerial.
    /// </summary>
    private static byte[] SigningCertificateV2(X509Certificate2 certificate)
    {
        var writer = new System.Formats.Asn1.AsnWriter(
            System.Formats.Asn1.AsnEncodingRules.DER);
        using (writer.PushSequence()) // SigningCertificateV2
        using (writer.PushSequence()) // certs
        using (writer.PushSequence()) // one ESSCertIDv2
        {
            writer.WriteOctetString(SHA256.HashData(certificate.RawData));
            using (writer.PushSequence()) // IssuerSerial
            {
                // The issuer is one GeneralName of the explicit [4] directoryName form. It wraps
                // the issuer Name bytes exactly as they appear in the certificate, so a verifier's
                // comparison matches byte for byte.
                using (writer.PushSequence()) // GeneralNames
                using (writer.PushSequence(new System.Formats.Asn1.Asn1Tag(
                           System.Formats.Asn1.TagClass.ContextSpecific, 4)))
                {
                    // Issuer name as encoded in the certificate.
                    writer.WriteEncodedValue(certificate.IssuerName.RawData);
                }
                // SerialNumberBytes is big-endian, as written in the certificate, which is the
                // order WriteInteger expects.
                writer.WriteInteger(certificate.SerialNumberBytes.Span);
            }
        }
        return writer.Encode();
    }

    private static void AddField(
        CosDocument cos, CosDict form, CosRef widgetRef,
        SortedDictionary<int, (int Gen, byte[] Body)> updates)
    {
        // This mirrors the Annots logic. If Fields is a reference that resolves to an array, only
        // that array object is queued. Otherwise the form copy gets a direct array, and the caller
        // writes the form.
        if (form["Fields"] is CosRef fieldsRef)
        {
            if (cos.Resolve(fieldsRef) is CosArray fields)
            {
                updates[fieldsRef.Number] = (Gen: fieldsRef.Generation,
                    Text(CosWriter.Write(new CosArray([.. fields.Items, widgetRef]))));
            }
            else
            {
                form["Fields"] = new CosArray([widgetRef]);
            }
        }
        else if (form["Fields"] is CosArray directFields)
        {
            form["Fields"] = new CosArray([.. directFields.Items, widgetRef]);
        }
        else
        {
            form["Fields"] = new CosArray([widgetRef]);
        }
        // SigFlags is always overwritten, whatever value the form had.
        form["SigFlags"] = CosNumber.Of(3);
    }

    private static byte[] Appearance(
        Placement place, string signerName, string reason, DateTimeOffset now)
    {
        double width = place.Right - place.Left;
        double height = place.Top - place.Bottom;
        // For 90 and 270 the form's own width and height are swapped, and the Matrix turns the
        // form so that it fills the widget rectangle.
        double formWidth = place.Rotation is 90 or 270 ? height : width;
        double formHeight = place.Rotation is 90 or 270 ? width : height;
        string matrix = place.Rotation switch
        {
            90 => "0 1 -1 0 0 0",
            180 => "-1 0 0 -1 0 0",
            270 => "0 -1 1 0 0 0",
            _ => "1 0 0 1 0 0",
        };

        var lines = new List<string>
        {
            "Digitally signed by",
            signerName,
            "Date: " + now.ToString("yyyy-MM-dd HH:mm:ss zzz",
                CultureInfo.InvariantCulture),
        };
        if (!string.IsNullOrWhiteSpace(reason))
            lines.Add("Reason: " + reason);

        // The font size is the smaller of a height fit (1.25 leading per line) and a width fit
        // (0.52 of the size per character), kept between 3 and 14. Example: 200 by 50 with three
        // lines and a longest line of 32 characters gives pad 3, 44 / 3.75 = 11.73 and 194 / 16.64
        // = 11.66, so the size is 11.66.
        double pad = Math.Max(2, formHeight * 0.06);
        int longest = lines.Max(l => l.Length);
        double size = Math.Clamp(
            Math.Min(
                (formHeight - 2 * pad) / (lines.Count * 1.25),
                (formWidth - 2 * pad) / Math.Max(1, longest * 0.52)),
            3, 14);

        var content = new System.Text.StringBuilder();
        // The border rectangle is inset by 0.4 so that its 0.8-wide stroke stays inside the BBox.
        content.Append(Inv($"q 0.0 0.149 0.263 RG 0.8 w 0.4 0.4 {formWidth - 0.8:0.###} {formHeight - 0.8:0.###} re S Q\n"));
        // The text starts one size below the top padding. TL sets the leading that each T* uses to
        // move to the next line.
        content.Append(Inv($"BT /Helv {size:0.###} Tf 0.11 0.18 0.43 rg {size * 1.25:0.###} TL {pad:0.###} {formHeight - pad - size:0.###} Td\n"));
        for (int i = 0; i < lines.Count; i++)
            content.Append(i == 0 ? "" : "T* ").Append('(')
                .Append(EscapeLiteral(lines[i])).Append(") Tj\n");
        content.Append("ET");
        // Latin1 turns characters up to U+00FF into single bytes, matching the WinAnsi Helvetica
        // font. EscapeLiteral has already replaced anything higher.
        byte[] data = System.Text.Encoding.Latin1.GetBytes(content.ToString());

        // Length is the byte count of the encoded content, which excludes the newlines placed
        // before endstream and after stream.
        byte[] header = Text(
            Inv($"<</Type/XObject/Subtype/Form/BBox[0 0 {formWidth:0.###} {formHeight:0.###}]/Matrix[{matrix}]")
            + "/Resources<</Font<</Helv<</Type/Font/Subtype/Type1/BaseFont/Helvetica/Encoding/WinAnsiEncoding>>>>>>"
            + $"/Length {data.Length}>>\nstream\n");
        byte[] footer = Text("\nendstream");
        return [.. header, .. data, .. footer];
    }

    /// <summary>Escapes a PDF literal string; characters above U+00FF become '?'.</summary>
    private static string EscapeLiteral(string text)
    {
        var sb = new System.Text.StringBuilder(text.Length);
        foreach (char ch in text)
        {
            // Example: "a(b)" becomes "a\(b\)", and a character such as U+0141 becomes '?'.
            char c = ch > 0xFF ? '?' : ch;
            if (c is '(' or ')' or '\\')
                sb.Append('\\');
            sb.Append(c);
        }
        return sb.ToString();
    }

    private static string PdfDate(DateTimeOffset when)
    {
        // The sign comes from the whole offset. Hours and minutes are printed as absolute values,
        // so an offset of -05:30 becomes "-05'30'".
        char sign = when.Offset < TimeSpan.Zero ? '-' : '+';
        return Inv($"D:{when:yyyyMMddHHmmss}")
            + $"{sign}{Math.Abs(when.Offset.Hours):00}'{Math.Abs(when.Offset.Minutes):00}'";
    }

    private static byte[] Text(string text) => System.Text.Encoding.Latin1.GetBytes(text);

    /// <summary>
    /// Interpolated numbers always use '.' as the decimal separator, whatever the current culture.
    /// </summary>
    private static string Inv(FormattableString text) =>
        text.ToString(CultureInfo.InvariantCulture);
}
