using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using NorroNix.App.Dialogs;
using NorroNix.App.Icons;
using NorroNix.App.Storage;
using NorroNix.Engine;

namespace NorroNix.App;

public partial class MainWindow : Window
{
    private Control FieldEditor(List<FormField> group)
    {
        var field = group[0];
        var label = new TextBlock
        {
            Text = Readable(field.Label) + (field.IsRequired ? " *" : ""),
            FontWeight = FontWeight.SemiBold,
            FontSize = 15,
            TextWrapping = TextWrapping.Wrap,
        };
        var wrapper = new StackPanel { Spacing = 4, Margin = new Thickness(0, 4, 0, 4) };
        wrapper.Children.Add(label);

        Control editor;
        switch (field.Kind)
        {
            case FormFieldKind.Text:
                var box = new TextBox
                {
                    Text = field.Value,
                    FontSize = 16,
                    Padding = new Thickness(10, 8),
                    IsEnabled = !field.IsReadOnly && _license.CanChange,
                    AcceptsReturn = field.IsMultiline,
                    TextWrapping = field.IsMultiline ? TextWrapping.Wrap : TextWrapping.NoWrap,
                    MinHeight = field.IsMultiline ? 90 : 0,
                    PasswordChar = field.IsPassword ? '•' : '\0',
                };
                // This holds the value last written to the field, starting with the editor's. The
                // lambda closes over it, so focus leaving a box that wasn't changed since doesn't
                // add an undo step.
                var committed = field.Value;
                box.LostFocus += (_, _) =>
                {
                    if (box.Text != committed && ApplyField(field, d => d.SetFieldText(field, box.Text))) { committed = box.Text; }
                };
                box.KeyDown += (_, e) =>
                {
                    // In a single-line field Enter doesn't move on, so focus stays in the box.
                    if (e.Key == Key.Enter && !field.IsMultiline) { box.Focus(); }
                };
                editor = box;
                break;
            case FormFieldKind.Checkbox:
                var check = new CheckBox { Content = "Yes", IsChecked = field.IsChecked, FontSize = 16, IsEnabled = !field.IsReadOnly && _license.CanChange };
                check.IsCheckedChanged += (_, _) => ApplyField(field, d => d.SetFieldChecked(field, check.IsChecked == true));
                editor = check;
                break;
            case FormFieldKind.Radio:
                var stack = new StackPanel { Spacing = 4 };
                foreach (var option in group)
                {
                    var radio = new RadioButton
                    {
                        GroupName = "field:" + option.Name,
                        Content = string.IsNullOrWhiteSpace(option.ExportValue) ? $"Option {group.IndexOf(option) + 1}" : Readable(option.ExportValue),
                        IsChecked = option.IsChecked,
                        FontSize = 16,
                        IsEnabled = !option.IsReadOnly && _license.CanChange,
                    };
                    // Unchecking also raises this event, so only the option that became checked is
                    // applied.
                    radio.IsCheckedChanged += (_, _) => { if (radio.IsChecked == true) { ApplyField(field, d => d.ChooseRadio(option)); } };
                    radio.GotFocus += (_, _) => FocusField(option, fromEditor: true);
                    stack.Children.Add(radio);
                }
                editor = stack;
                break;
            case FormFieldKind.ComboBox:
            case FormFieldKind.ListBox:
                var combo = new ComboBox
                {
                    ItemsSource = field.Options,
                    SelectedIndex = field.SelectedOption,
                    FontSize = 16,
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    IsEnabled = !field.IsReadOnly && _license.CanChange,
                };
                combo.SelectionChanged += (_, _) =>
                {
                    // The guard ignores the -1 raised when the selection is cleared, and the
                    // re-raise when the index matches the document already, so no extra undo steps
                    // are added.
                    if (combo.SelectedIndex >= 0 && combo.SelectedIndex != field.SelectedOption) { ApplyField(field, d => d.SelectFieldOption(field, combo.SelectedIndex)); }
                };
                editor = combo;
                break;
            case FormFieldKind.Signature:
                var signed = !string.IsNullOrEmpty(field.Value);
                var stackSig = new StackPanel { Spacing = 6 };
                if (signed) { stackSig.Children.Add(PanelText("This signature field is signed. See the check at the top of this panel.")); }
                else
                {
                    stackSig.Children.Add(PanelButton("signature", "Put my signature here", false, () => AddSignatureAsync((field.PageIndex, field.Rect))));
                    stackSig.Children.Add(PanelButton("badge-check", "Sign here with a certificate", false, () => SignWithCertificateAsync((field.PageIndex, field.Rect))));
                }
                editor = stackSig;
                break;
            default:
                editor = PanelText("This field can't be filled in here.");
                break;
        }

        editor.GotFocus += (_, _) => FocusField(field, fromEditor: true);
        AutomationProperties.SetName(editor, Readable(field.Label));
        wrapper.Children.Add(editor);
        // Every widget of a radio group points to the same editor, so a click on any of its boxes
        // on the page finds the panel.
        foreach (var f in group) { _fieldEditors[(f.PageIndex, f.AnnotIndex)] = editor; }
        if (field.IsReadOnly) { wrapper.Children.Add(new TextBlock { Text = "This field is locked.", FontSize = 13, Foreground = Brush("Ink2Brush") }); }
        return wrapper;
    }

    /// <summary>One thing changing at a time: save first, so anything can be undone.</summary>
    private bool ApplyField(FormField field, Func<PdfDocument, bool> change)
    {
        // BeforeEdit takes the undo snapshot first. If the change then fails, that snapshot is
        // popped below, so a failed edit leaves no empty undo step.
        var document = _document; if (document is null || !BeforeEdit()) { return false; }
        if (!change(document))
        {
            // This pops the snapshot BeforeEdit just pushed, so undo doesn't go back to a state
            // that never changed.
            _undo.RemoveLast();
            StatusText.Text = $@"Couldn't change ""{Readable(field.Label)}"".";
            return false;
        }
        AfterEdit(new[] { field.PageIndex });
        StatusText.Text = $@"Filled in ""{Readable(field.Label)}"". Remember to save.";
        return true;
    }

    /// <summary>Moving around a form moves focus to the matching editor, without moving the focus away again.</summary>
    /// <remarks>
    /// Both directions exist: clicking a box on the page opens its editor in the panel, and tabbing
    /// along the panel moves your eyes there. The flag stops one from ending in the other half again.
    /// </remarks>
    private void FocusField(FormField field, bool fromEditor)
    {
        _activeField = field;
        ShowFieldOutlines();
        // If the editor already has focus, only the page scrolls. Focusing the editor again would
        // raise GotFocus and call this method once more.
        if (fromEditor) { ScrollToSpot(field.PageIndex, field.Rect); return; }
        if (_fieldEditors.TryGetValue((field.PageIndex, field.AnnotIndex), out var editor))
        {
            editor.BringIntoView();
            editor.Focus();
        }
    }

    /// <summary>The form's boxes, with the one being filled in standing out, but only while the Forms pane is open.</summary>
    private void ShowFieldOutlines()
    {
        // An empty map once the pane is hidden clears the outlines on every page, not just the
        // ones with fields.
        var byPage = FillSignPanel.IsVisible
            ? _fields.Where(f => f.Kind is not FormFieldKind.PushButton and not FormFieldKind.Unknown)
                     .GroupBy(f => f.PageIndex).ToDictionary(g => g.Key, g => (IReadOnlyList<FormField>)g.ToList())
            : new Dictionary<int, IReadOnlyList<FormField>>();
        foreach (var page in _pages) { page.SetFields(byPage.TryGetValue(page.Index, out var f) ? f : Array.Empty<FormField>(), _activeField?.PageIndex == page.Index ? _activeField : null); }
    }

    /// <summary>A field name, said plainly when it's machine-made and left alone when a person chose it.</summary>
    private static string Readable(string label)
    {
        if (string.IsNullOrWhiteSpace(label)) { return "Unnamed field"; }
        // A label with a space was chosen by a person and is only trimmed. Labels without spaces
        // get split on '_', '.', '-' and at lower-to-upper changes. Example: "firstName_2" becomes
        // "First name 2".
        if (label.Contains(' ', StringComparison.Ordinal)) { return label.Trim(); }
        var parts = new System.Text.StringBuilder();
        for (var i = 0; i < label.Length; i++)
        {
            var c = label[i];
            if (c is '_' or '.' or '-') { parts.Append(' '); continue; }
            if (char.IsUpper(c) && i > 0 && char.IsLower(label[i - 1])) { parts.Append(' '); }
            // Only the very first character is upper-cased and the rest are lowered, so an
            // all-caps acronym turns into a lower-case word.
            parts.Append(parts.Length == 0 ? char.ToUpper(c, System.Globalization.CultureInfo.CurrentCulture) : char.ToLower(c, System.Globalization.CultureInfo.CurrentCulture));
        }
        return parts.ToString().Trim();
    }

    /// <summary>Opens the details dialog and saves what comes back.</summary>
    private async Task EditMyDetailsAsync()
    {
        var saved = await new MyDetailsDialog(MyDetails.Load()).ShowDialog<MyDetails?>(this);
        if (saved is null) { return; }
        StatusText.Text = saved.Save() ? "Your details are saved (encrypted, on this computer only)." : "Your details couldn't be saved.";
    }

    /// <summary>Ask once for your details, then fill in every empty field this form recognises.</summary>
    private async Task FillWithMyDetailsAsync()
    {
        if (!await LicenseAllowsChangesAsync("fill in forms")) { return; }
        var details = MyDetails.Load();
        if (details.IsEmpty)
        {
            var filled = await new MyDetailsDialog(details).ShowDialog<MyDetails?>(this);
            // A dialog that was cancelled or left empty fills nothing, and nothing is saved.
            if (filled is null || filled.IsEmpty) { return; }
            filled.Save();
            details = filled;
        }
        var document = _document; if (document is null) { return; }

        // The matching happens against the fields as they are now (not as the panel was built, which
        // would miss values typed since), so a form that doesn't ask a question gets nothing.
        var matches = document.GetFormFields()
            .Select(f => (Field: f, Value: FieldMatcher.ValueFor(f, details, DateTime.Today)))
            .Where(m => m.Value is not null)
            .ToList();
        if (matches.Count == 0) { StatusText.Text = "No empty fields here match your details."; return; }
        // The snapshot comes only after a match is known, so a form with nothing to fill adds no
        // undo step.
        if (!BeforeEdit()) { return; }
        // This counts the fields the document really took, which can be fewer than the matches.
        var filledCount = matches.Count(m => document.SetFieldText(m.Field, m.Value!));
        AfterEdit(matches.Select(m => m.Field.PageIndex).Distinct().ToArray());
        BuildFillSignPanel();
        StatusText.Text = $"Filled {filledCount} field{(filledCount == 1 ? "" : "s")} with your details. Check them before you save.";
    }

    /// <summary>Asks for a signature, keeps it for next time when wanted, and puts it on the page.</summary>
    private async Task AddSignatureAsync((int Page, PageRect Box)? fixedBox = null)
    {
        if (!await LicenseAllowsChangesAsync("sign")) { return; }
        var dialog = new SignatureDialog();
        var artwork = await dialog.ShowDialog<SignatureArtwork?>(this);
        if (artwork is null) { return; }
        // If the signature can't be kept, that doesn't stop it going on the page, because it is
        // still placed below.
        if (dialog.KeepForNextTime && !SavedSignatures.Add(artwork)) { StatusText.Text = "Your signature couldn't be saved for next time."; }
        await PlaceArtworkAsync(artwork, fixedBox);
        if (FillSignPanel.IsVisible) { BuildFillSignPanel(); }
    }

    /// <summary>
    /// Picks where a signature goes: a click on the page, or a box given beforehand.
    /// </summary>
    /// <remarks>
    /// The signature keeps its own aspect ratio, because a signature stretched either way no longer
    /// looks like the one that was signed. A single click puts it at a default size; a given box gets
    /// the signature shrunk to fit inside it.
    /// </remarks>
    private async Task PlaceArtworkAsync(SignatureArtwork artwork, (int Page, PageRect Box)? fixedBox)
    {
        if (fixedBox is { } at) { await PutArtworkAsync(artwork, at.Page, FitInside(at.Box, artwork, at.Page)); return; }
        BeginPlacement(artwork.IsInitials ? "Click on the page where your initials should go." : "Click on the page where your signature should go.",
                       byDragging: false,
                       place: async (page, box) => await PutArtworkAsync(artwork, page, box),
                       preview: (page, x, y) => BoxAround(artwork, page, x, y));
    }

    /// <summary>Puts the artwork on a page as one undoable edit, and says so when it couldn't.</summary>
    private async Task PutArtworkAsync(SignatureArtwork artwork, int pageIndex, PageRect box)
    {
        var document = _document; if (document is null || !BeforeEdit()) { return; }
        bool added;
        if (artwork.Kind == "ink")
        {
            added = document.AddInk(pageIndex, box, artwork.InkStrokes, NorroNix.Engine.InkColor.SignatureBlue, artwork.IsInitials ? 1.4 : 1.8);
        }
        else if (artwork.Kind == "text")
        {
            added = document.AddText(pageIndex, box, artwork.Text, SignatureDialog.FontBytes(artwork.Font), NorroNix.Engine.InkColor.SignatureBlue);
        }
        else if (artwork.Kind == "image")
        {
            added = document.AddImage(pageIndex, box, artwork.ImageWidth, artwork.ImageHeight, artwork.ImagePixels);
        }
        else { added = false; }
        // Unknown kinds and failed adds drop the snapshot taken by BeforeEdit, so undo doesn't
        // hold a step with no change.
        if (!added) { _undo.RemoveLast(); await Dialog.ShowMessageAsync(this, "Couldn't add your signature", "NorroNix couldn't put your signature on that page. Try another spot, or a different signature."); return; }
        AfterEdit(new[] { pageIndex });
        StatusText.Text = $"{(artwork.IsInitials ? "Initials" : "Signature")} added to page {pageIndex + 1}. Remember to save. (Ctrl+Z to undo.)";
    }

    /// <summary>Where the signature goes after a click: centred on it, with its own shape, on the page.</summary>
    private PageRect BoxAround(SignatureArtwork artwork, PageView page, double x, double y)
    {
        // Initials take a smaller share of the page width than a signature.
        var width = artwork.IsInitials ? 0.12 : 0.30;
        // Height is a fraction of page height: width fraction times page width over page height,
        // divided by the artwork's aspect, which is floored at 0.5 so a very tall signature can't
        // give a box taller than the page allows. Example: a 0.30-wide signature with aspect 3 on
        // a 612×792 page gives 0.30 × 0.7727 / 3 ≈ 0.077 of the page height.
        var height = width * (page.WidthPoints / page.HeightPoints) / Math.Max(0.5, artwork.Aspect);
        // Width is never above 0.30, so 1 - width stays positive and the box can always be pulled
        // back inside the page horizontally.
        var left = Math.Clamp(x - width / 2, 0, 1 - width);
        // The upper bound is floored at 0, because when height goes past 1 the bound 1 - height
        // turns negative and Math.Clamp throws if its maximum is below its minimum.
        var top = Math.Clamp(y - height / 2, 0, Math.Max(0, 1 - height));
        return new PageRect(left, top, left + width, top + height);
    }

    /// <summary>A requested spot, with the signature shrunk to fit inside it at its own shape and moved to its middle.</summary>
    private PageRect FitInside(PageRect box, SignatureArtwork artwork, int pageIndex)
    {
        // The index is clamped so a page number beyond the range still finds a page for its size.
        // This expects at least one page to be loaded.
        var page = _pages[Math.Clamp(pageIndex, 0, _pages.Count - 1)];
        // The box's aspect in points, not in page fractions, because fractions of a non-square
        // page don't share a unit. The floor on the height keeps a zero-height box from dividing
        // by zero.
        var boxAspect = box.Width * page.WidthPoints / Math.Max(1e-6, box.Height * page.HeightPoints);
        double width, height;
        // Wider than the box: the box's width binds, and the height follows from the artwork's
        // aspect, turned back into a fraction of the page height.
        if (artwork.Aspect > boxAspect)
        {
            width = box.Width;
            height = box.Width * (page.WidthPoints / page.HeightPoints) / artwork.Aspect;
        }
        else
        {
            // Taller than the box: the box's height binds. Example: a box 0.2 wide and 0.1 high on
            // a 612×792 page has aspect about 1.55, so artwork with aspect 3 takes width 0.2 and
            // height 0.2 × 0.7727 / 3 ≈ 0.052.
            width = box.Height * (page.HeightPoints / page.WidthPoints) * artwork.Aspect;
            height = box.Height;
        }
        // Centring uses what is left over on each axis, so one of these offsets is zero.
        var left = box.Left + (box.Width - width) / 2;
        var top = box.Top + (box.Height - height) / 2;
        return new PageRect(left, top, left + width, top + height);
    }

    /// <summary>One saved signature: a picture of it, a button to use it, and a small X to throw it away.</summary>
    private Control SavedSignatureRow(SignatureArtwork artwork, int index)
    {
        var preview = SignaturePreview(artwork, 64);
        var use = new Button
        {
            Content = preview, Classes = { "tool" }, HorizontalAlignment = HorizontalAlignment.Stretch,
            Padding = new Avalonia.Thickness(10, 6),
        };
        ToolTip.SetTip(use, artwork.IsInitials ? "Use these initials" : "Use this signature");
        use.Click += async (_, _) => await PlaceArtworkAsync(artwork, null);
        var delete = new Button
        {
            Content = new IconView("trash", 18), Classes = { "bar" },
            Padding = new Avalonia.Thickness(8, 4), VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
        };
        ToolTip.SetTip(delete, "Forget this saved signature");
        // The saved signature is removed by its position, and the panel is rebuilt at once so the
        // indexes of the other rows stay current.
        delete.Click += (_, _) => { SavedSignatures.Remove(index); BuildFillSignPanel(); };
        var row = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        row.Children.Add(use);
        Grid.SetColumn(delete, 1);
        row.Children.Add(delete);
        return row;
    }

    /// <summary>A signature as it will appear on the page, at a size that fits in the panel.</summary>
    private static Control SignaturePreview(SignatureArtwork artwork, double height)
    {
        // The width is capped at 300 so a very wide signature still fits in the panel.
        var width = Math.Min(300, height * artwork.Aspect);
        if (artwork.Kind == "text")
        {
            return new TextBlock
            {
                Text = artwork.Text,
                FontFamily = artwork.Font == SignatureFont.Casual ? SignatureDialog.CasualFont : SignatureDialog.ElegantFont,
                FontSize = artwork.Font == SignatureFont.Casual ? height * 0.38 : height * 0.55,
                Foreground = new SolidColorBrush(Avalonia.Media.Color.Parse("#1A2E6E")),
                TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis,
            };
        }
        // The buffer must hold at least width × height × 4 bytes of BGRA, or the row copies below
        // would read past its end. Images that fail this are drawn as ink instead.
        if (artwork.Kind == "image" && artwork.ImagePixels.Length >= artwork.ImageWidth * artwork.ImageHeight * 4 && artwork.ImageWidth > 0)
        {
            var bitmap = new Avalonia.Media.Imaging.WriteableBitmap(new Avalonia.PixelSize(artwork.ImageWidth, artwork.ImageHeight),
                new Avalonia.Vector(96, 96), Avalonia.Platform.PixelFormat.Bgra8888, Avalonia.Platform.AlphaFormat.Premul);
            using (var buffer = bitmap.Lock())
            {
                for (var y = 0; y < artwork.ImageHeight; y++)
                {
                    // Each row is copied on its own, because the bitmap's RowBytes can be longer
                    // than width × 4 with padding.
                    System.Runtime.InteropServices.Marshal.Copy(artwork.ImagePixels, y * artwork.ImageWidth * 4, buffer.Address + y * buffer.RowBytes, artwork.ImageWidth * 4);
                }
            }
            return new Avalonia.Controls.Image { Source = bitmap, Height = height, Width = width, Stretch = Avalonia.Media.Stretch.Uniform, HorizontalAlignment = HorizontalAlignment.Left };
        }
        var canvas = new Canvas { Width = width, Height = height };
        var brush = new SolidColorBrush(Avalonia.Media.Color.Parse("#1A2E6E"));
        foreach (var stroke in artwork.InkStrokes)
        {
            var line = new Avalonia.Controls.Shapes.Polyline
            {
                Points = stroke.Select(p => new Avalonia.Point(p.X * width, p.Y * height)).ToList(),
                Stroke = brush, StrokeThickness = 1.8,
                StrokeLineCap = Avalonia.Media.PenLineCap.Round, StrokeJoin = Avalonia.Media.PenLineJoin.Round,
            };
            canvas.Children.Add(line);
        }
        return canvas;
    }
}
