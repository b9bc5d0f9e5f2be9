using PDFiumCore;
using NorroNix.Engine.Forms;

namespace NorroNix.Engine;

// The form: PDFium's form-fill environment for the open file, and its fields read back.
public sealed partial class PdfDocument
{
    /// <summary>The words printed beside each field, by the field's name and its box in page space
    /// (whole points), which stay the same when pages move: finding them reads the page's text, so
    /// it's done once per field (ReplaceContents' replaceFormCache starts again).</summary>
    readonly Dictionary<(string Name, int Left, int Bottom, int Right, int Top), string> _fieldLabels = new();

    /// <summary>
    /// Starts PDFium's form-fill environment for the open document, which fields' appearances
    /// are drawn with and their values read through. Without one (_form null) pages still draw
    /// and the file has no fields to read. Call inside <see cref="Pdfium"/>.
    /// </summary>
    void InitForms()
    {
        // PDFium keeps the info block for as long as the environment lives, so it is held here.
        _formInfo = new FPDF_FORMFILLINFO { Version = 1 };
        var form = fpdf_formfill.FPDFDOCInitFormFillEnvironment(_document, _formInfo);
        _form = form is null || form.__Instance == IntPtr.Zero ? null! : form;
    }

    /// <summary>Ends the form-fill environment before its document closes or is replaced.
    /// Call inside <see cref="Pdfium"/>.</summary>
    void ExitForms()
    {
        if (_form is not null) fpdf_formfill.FPDFDOCExitFormFillEnvironment(_form);
        _form = null!;
    }

    /// <summary>Stores an edit still open in a field (typed, not yet committed), as leaving the
    /// field would.</summary>
    void CommitPendingFormEdits() => Pdfium.Run(() =>
    {
        if (!_disposed && _form is not null) fpdf_formfill.FORM_ForceToKillFocus(_form);
    });

    /// <summary>
    /// Every form field's widget, page by page in annotation order, with its current value. At
    /// most <see cref="MaxFormFields"/> are listed. Empty for a file without a form.
    /// </summary>
    public IReadOnlyList<FormField> GetFormFields()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // FORMTYPE_NONE: no AcroForm, so no page needs to be opened.
        if (Pdfium.Run(() => _disposed || _form is null || fpdf_formfill.FPDF_GetFormType(_document) == 0))
            return [];
        var fields = new List<FormField>();
        for (int pageIndex = 0; pageIndex < PageCount && fields.Count < MaxFormFields; pageIndex++)
        {
            if (GetPageSize(pageIndex) is not { } size) continue;
            int room = MaxFormFields - fields.Count;
            if (WithPage(pageIndex, page => ReadFields(page, pageIndex, size, room)) is { } onPage)
                fields.AddRange(onPage);
        }
        return fields;
    }

    unsafe List<FormField> ReadFields(FpdfPageT page, int pageIndex, (double Width, double Height) size, int room)
    {
        var fields = new List<FormField>();
        FpdfTextpageT? textPage = null;
        try
        {
            int count = fpdf_annot.FPDFPageGetAnnotCount(page);
            for (int i = 0; i < count && fields.Count < room; i++)
            {
                var annot = fpdf_annot.FPDFPageGetAnnot(page, i);
                if (annot is null || annot.__Instance == IntPtr.Zero) continue;
                try
                {
                    if (fpdf_annot.FPDFAnnotGetSubtype(annot) != AnnotWidget) continue;
                    var form = _form;
                    var kind = fpdf_annot.FPDFAnnotGetFormFieldType(form, annot) switch
                    {
                        1 => FormFieldKind.PushButton,
                        2 => FormFieldKind.Checkbox,
                        3 => FormFieldKind.Radio,
                        4 => FormFieldKind.ComboBox,
                        5 => FormFieldKind.ListBox,
                        6 => FormFieldKind.Text,
                        7 => FormFieldKind.Signature,
                        _ => FormFieldKind.Unknown,
                    };
                    using var rect = new FS_RECTF_();
                    fpdf_annot.FPDFAnnotGetRect(annot, rect);
                    int flags = fpdf_annot.FPDFAnnotGetFormFieldFlags(form, annot);
                    string name = ReadWide((b, l) => (int)fpdf_annot.FPDFAnnotGetFormFieldName(form, annot, b, l));
                    string value = ReadWide((b, l) => (int)fpdf_annot.FPDFAnnotGetFormFieldValue(form, annot, b, l));
                    if (value.Length > MaxFieldTextChars) value = value[..MaxFieldTextChars];
                    string export = ReadWide((b, l) => (int)fpdf_annot.FPDFAnnotGetFormFieldExportValue(form, annot, b, l));

                    // Choices: -1 options means the field has none (it isn't a list or combo box).
                    var options = new List<string>();
                    int selected = -1;
                    int optionCount = Math.Min(fpdf_annot.FPDFAnnotGetOptionCount(form, annot), MaxFormFields);
                    for (int o = 0; o < optionCount; o++)
                    {
                        options.Add(ReadWide((b, l) => (int)fpdf_annot.FPDFAnnotGetOptionLabel(form, annot, o, b, l)));
                        if (selected < 0 && fpdf_annot.FPDFAnnotIsOptionSelected(form, annot, o) != 0) selected = o;
                    }

                    // The label: the field's own description (TU) when it has one, otherwise the
                    // words printed beside it.
                    string label = ReadWide((b, l) => (int)fpdf_annot.FPDFAnnotGetFormFieldAlternateName(form, annot, b, l)).Trim();
                    if (label.Length == 0)
                    {
                        var key = (name, (int)Math.Round(rect.Left), (int)Math.Round(rect.Bottom),
                            (int)Math.Round(rect.Right), (int)Math.Round(rect.Top));
                        lock (_fieldLabels)
                        {
                            if (!_fieldLabels.TryGetValue(key, out label!))
                            {
                                textPage ??= fpdf_text.FPDFTextLoadPage(page);
                                label = textPage is null || textPage.__Instance == IntPtr.Zero ? ""
                                    : FieldLabels.Near(textPage, Math.Min(rect.Left, rect.Right), Math.Min(rect.Bottom, rect.Top),
                                        Math.Max(rect.Left, rect.Right), Math.Max(rect.Bottom, rect.Top), MaxFieldLabelChars);
                                _fieldLabels[key] = label;
                            }
                        }
                    }
                    else if (label.Length > MaxFieldLabelChars) label = label[..MaxFieldLabelChars];
                    // With neither, the field's own name is what there is to call it by.
                    if (label.Length == 0) label = name;

                    fields.Add(new FormField(pageIndex, i, name, label, kind,
                        ToDisplay(page, size, rect.Left, rect.Bottom, rect.Right, rect.Top),
                        value, fpdf_annot.FPDFAnnotIsChecked(form, annot) != 0, export, options, selected,
                        (flags & FieldFlagReadOnly) != 0, (flags & FieldFlagRequired) != 0,
                        (flags & FieldFlagMultiline) != 0, (flags & FieldFlagPassword) != 0));
                }
                finally
                {
                    fpdf_annot.FPDFPageCloseAnnot(annot);
                }
            }
        }
        finally
        {
            if (textPage is not null && textPage.__Instance != IntPtr.Zero) fpdf_text.FPDFTextClosePage(textPage);
        }
        return fields;
    }
}
