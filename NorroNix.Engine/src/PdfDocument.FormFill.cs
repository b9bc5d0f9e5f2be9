using PDFiumCore;

namespace NorroNix.Engine;

// Filling in form fields through PDFium's form-fill environment, the way a person would: the
// widget is focused, typed into or clicked, then left, so the field's value and its appearance
// change together.
public sealed partial class PdfDocument
{
    /// <summary>Types <paramref name="text"/> into a text field (or a combo box), replacing what it held.</summary>
    public bool SetFieldText(FormField field, string text)
    {
        text ??= "";
        if (text.Length > MaxFieldTextChars) text = text[..MaxFieldTextChars];
        var wide = ToWide(text);
        return FillField(field, (page, annot) =>
        {
            if (fpdf_formfill.FORM_SetFocusedAnnot(_form, annot) == 0) return false;
            fpdf_formfill.FORM_SelectAllText(_form, page);
            fpdf_formfill.FORM_ReplaceSelection(_form, page, ref wide[0]);
            fpdf_formfill.FORM_ForceToKillFocus(_form);
            return FieldValue(annot).ReplaceLineEndings() == text.ReplaceLineEndings();
        });
    }

    /// <summary>Ticks or clears a check box, or chooses a radio button (a radio button can't be cleared).</summary>
    public bool SetFieldChecked(FormField field, bool isChecked) => FillField(field, (page, annot) =>
    {
        if (fpdf_annot.FPDFAnnotIsChecked(_form, annot) != 0 != isChecked)
        {
            // A click in the middle of the widget toggles a check box and chooses a radio button.
            using var rect = new FS_RECTF_();
            if (fpdf_annot.FPDFAnnotGetRect(annot, rect) == 0) return false;
            double x = (rect.Left + rect.Right) / 2, y = (rect.Top + rect.Bottom) / 2;
            fpdf_formfill.FORM_OnLButtonDown(_form, page, 0, x, y);
            fpdf_formfill.FORM_OnLButtonUp(_form, page, 0, x, y);
            fpdf_formfill.FORM_ForceToKillFocus(_form);
        }
        return fpdf_annot.FPDFAnnotIsChecked(_form, annot) != 0 == isChecked;
    });

    /// <summary>Chooses one radio button of its group.</summary>
    public bool ChooseRadio(FormField option) => SetFieldChecked(option, true);

    /// <summary>Selects the option at <paramref name="index"/> of a list or combo box.</summary>
    public bool SelectFieldOption(FormField field, int index) => FillField(field, (page, annot) =>
    {
        if (index < 0 || index >= fpdf_annot.FPDFAnnotGetOptionCount(_form, annot)
            || fpdf_formfill.FORM_SetFocusedAnnot(_form, annot) == 0) return false;
        fpdf_formfill.FORM_SetIndexSelected(_form, page, index, true);
        fpdf_formfill.FORM_ForceToKillFocus(_form);
        return fpdf_annot.FPDFAnnotIsOptionSelected(_form, annot, index) != 0;
    });

    /// <summary>
    /// Draws every page's fields (and other annotations) into the page itself, so the values are
    /// part of the page and can no longer be changed. The file is reloaded afterwards, so no field
    /// is left in the form.
    /// </summary>
    public bool Flatten()
    {
        for (int pageIndex = 0; pageIndex < PageCount; pageIndex++)
            if (WithPage(pageIndex, page => fpdf_flatten.FPDFPageFlatten(page, fpdf_flatten.FLAT_NORMALDISPLAY)) == fpdf_flatten.FLATTEN_FAIL)
                return false;
        return SaveToBytes(incremental: false) is { } flat && ReplaceContents(flat, replaceFormCache: true);
    }

    /// <summary>Runs <paramref name="fill"/> on the field's widget, found where the field was read
    /// and still carrying its name; marks the document changed when it reports success.</summary>
    unsafe bool FillField(FormField field, Func<FpdfPageT, FpdfAnnotationT, bool> fill)
    {
        ArgumentNullException.ThrowIfNull(field);
        if (field.IsReadOnly || _form is null) return false;
        var done = WithPage(field.PageIndex, page =>
        {
            var annot = fpdf_annot.FPDFPageGetAnnot(page, field.AnnotIndex);
            if (annot is null) return false;
            try
            {
                return ReadWide((b, l) => (int)fpdf_annot.FPDFAnnotGetFormFieldName(_form, annot, b, l)) == field.Name
                    && fill(page, annot);
            }
            finally
            {
                fpdf_annot.FPDFPageCloseAnnot(annot);
            }
        });
        if (done) MarkModified();
        return done;
    }

    unsafe string FieldValue(FpdfAnnotationT annot) =>
        ReadWide((b, l) => (int)fpdf_annot.FPDFAnnotGetFormFieldValue(_form, annot, b, l));
}
