using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using NorroNix.App.Creating;
using NorroNix.App.Dialogs;
using NorroNix.Engine;

namespace NorroNix.App;

// Pictures and text boxes: putting new objects on a page, and what the panels do with the object
// that's already there.
public partial class MainWindow
{
    // Adding a picture: choose the file, read and shrink it off the screen thread (a phone photo is
    // too big to paint at full size, and decoding is slow), then ask where it goes.
    private async Task AddPictureAsync()
    {
        if (_document is not { } document || !await LicenseAllowsChangesAsync("add a picture"))
        {
            return;
        }
        ClearEditFocus();

        var picks = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Choose a picture to add",
            AllowMultiple = false,
            SuggestedStartLocation = await StartFolderAsync(),
            FileTypeFilter =
            [
                new FilePickerFileType("Pictures") { Patterns = PictureLoader.Patterns },
            ],
        });
        // The picker awaited; a different PDF may have been opened meanwhile, so the picture must
        // not land in it.
        if (picks.Count == 0 || picks[0].TryGetLocalPath() is not { } path || _document != document)
        {
            return;
        }

        ShowProgress("Reading " + Path.GetFileName(path) + "…", 40, null);
        // Decoding runs off the screen thread; the engine's MaxImageSide is handed to the loader as
        // the size limit for the shrink.
        var (picture, problem) = await Task.Run(() => PictureLoader.Load(path, PdfDocument.MaxImageSide));
        HideProgress();
        if (picture is null)
        {
            await Dialog.ShowMessageAsync(this, "That picture can't be used", problem ?? "NorroNix couldn't read it.");
            return;
        }

        var aspect = PictureLoader.Aspect(picture);
        BeginPlacement("Click on the page where the picture goes, or drag a box for its size. (Esc to cancel.)",
            byDragging: true,
            (page, box) => PutPictureAsync(document, picture, page, box),
            (page, x, y) =>
            {
                // A click puts the picture at a sensible size: 34% of the page's width, keeping its
                // shape, then shrunk so it takes no more than 60% of the height.
                var width = 0.34;
                // Width and height are fractions of the page, so the picture's pixel shape is
                // converted into page fractions. Example: a 612×792 page and a 4:3 picture give
                // 0.34 × 0.773 / 1.333 ≈ 0.197 of the height.
                var height = width * (page.WidthPoints / page.HeightPoints) / aspect;
                // A tall picture on a wide page would otherwise run past 60% of the height; the
                // width is scaled by the same factor so the shape is kept.
                if (height > 0.6)
                {
                    width *= 0.6 / height;
                    height = 0.6;
                }
                // The click point becomes the centre, clamped so the box stays on the page. Width
                // is at most 0.34, so 1 − width is never negative.
                var left = Math.Clamp(x - width / 2, 0, 1 - width);
                // The Math.Max guard keeps the clamp's upper bound at zero or above.
                var top = Math.Clamp(y - height / 2, 0, Math.Max(0, 1 - height));
                return new PageRect(left, top, left + width, top + height);
            });
    }

    private async Task PutPictureAsync(PdfDocument document, PictureSource picture, int pageIndex, PageRect box)
    {
        // Placement is a separate click after the picker, so the document is checked again.
        // BeforeEdit takes an undo step that the failure path gives back.
        if (_document != document || !BeforeEdit())
        {
            return;
        }
        ShowProgress("Adding the picture…", 60, null);
        var added = await InBackground(() => document.AddPicture(pageIndex, box, picture), false);
        HideProgress();
        // While the picture was being added the PDF may have been closed or replaced; it must not
        // be refreshed or reported on.
        if (_document != document)
        {
            return;
        }
        if (!added)
        {
            // Nothing changed, so the undo step taken by BeforeEdit is dropped; otherwise Undo
            // would restore nothing.
            _undo.RemoveLast();
            await Dialog.ShowMessageAsync(this, "Not added", "NorroNix couldn't add that picture to the page.");
            return;
        }
        AfterEdit(pageIndex);
        // While text editing is on, the pictures on the page are read again so the new one can be
        // selected.
        if (_editingText)
        {
            await ReloadPicturesAsync(pageIndex, box);
        }
        StatusText.Text = "Picture added. Drag it to move it or a corner to resize it. Undo (Ctrl+Z) takes it off.";
    }

    // Adding a text box: drag out where it goes (the box's width is where the lines wrap, so the
    // words reflow to fit it), then type the words.
    private async Task AddTextBoxAsync()
    {
        if (_document is not { } document || !await LicenseAllowsChangesAsync("add a text box"))
        {
            return;
        }
        ClearEditFocus();

        BeginPlacement("Drag a box on the page where the text goes (its width is where the lines wrap), or click for a standard size. (Esc to cancel.)",
            byDragging: true,
            async (page, box) => await PutTextBoxAsync(document, page, box),
            (page, x, y) =>
            {
                const double width = 0.40, height = 0.08;
                // A click puts the box's top-left corner just up and left of the pointer, so
                // typing starts where the user clicked.
                var left = Math.Clamp(x - 0.02, 0, 1 - width);
                var top = Math.Clamp(y - 0.02, 0, 1 - height);
                return new PageRect(left, top, left + width, top + height);
            });
    }

    private async Task PutTextBoxAsync(PdfDocument document, int pageIndex, PageRect box)
    {
        // The dialog is awaited before BeforeEdit, so cancelling it leaves no undo step behind.
        // The document is checked again after the wait.
        if (await TextBoxDialog.AskAsync(this) is not { } choice || _document != document || !BeforeEdit())
        {
            return;
        }
        var result = await InBackground(
            () => document.AddTextBox(pageIndex, box, choice.Text, choice.FontSize, choice.Color),
            TextBoxResult.Failure("The PDF was closed."));
        if (_document != document)
        {
            return;
        }
        if (!result.Succeeded)
        {
            _undo.RemoveLast();
            await Dialog.ShowMessageAsync(this, "Not added", result.Message!);
            return;
        }
        AfterEdit(pageIndex);
        // The page's text layout changed, so paragraphs remembered for text editing are out of
        // date.
        ForgetParagraphs(pageIndex);
        StatusText.Text = result.Message + " Click it to change the words. Undo (Ctrl+Z) takes it off.";
    }

    // Close the paragraph being edited and deselect the picture before a new action starts.
    private void ClearEditFocus()
    {
        if (_activeParagraph is not null)
        {
            CloseParagraph();
        }
        if (_selectedPicture is not null)
        {
            DeselectPicture();
            // The panel shows the selected picture, so it is rebuilt once nothing is selected.
            BuildEditPanel();
        }
    }

    // A picture on the page is selected: say what it is, and what to do with it.
    private void BuildPicturePanel(PagePicture picture, Button done)
    {
        EditContent.Children.Add(new TextBlock
        {
            Text = $"Picture · {picture.PixelWidth:N0} × {picture.PixelHeight:N0} pixels · page {picture.PageIndex + 1}",
            FontSize = 14,
            FontWeight = FontWeight.SemiBold,
            Foreground = Brush("InkBrush"),
            TextWrapping = TextWrapping.Wrap,
        });
        EditContent.Children.Add(PanelText("Drag the picture to move it. Drag a corner to make it bigger or smaller; it keeps its shape."));
        EditContent.Children.Add(PanelText("From the keyboard: arrow keys move it (hold Shift for small steps), + and − resize it, Delete removes it."));
        EditContent.Children.Add(PanelButton("trash", "Remove this picture", false, () => RemovePictureAsync(picture)));
        EditContent.Children.Add(PanelButton("x", "Deselect", false, () =>
        {
            DeselectPicture();
            BuildEditPanel();
            return Task.CompletedTask;
        }));
        EditContent.Children.Add(done);
    }

    private void AddLayoutButtons()
    {
        EditContent.Children.Add(SectionHeading("ADD TO THE PAGE"));
        EditContent.Children.Add(PanelButton("image", "Add a picture", false, AddPictureAsync));
        EditContent.Children.Add(PanelButton("type", "Add a text box", false, AddTextBoxAsync));
        EditContent.Children.Add(PanelText("Pictures on the pages are outlined in orange: click one to move, resize or remove it. Full-page pictures, such as scanned pages, aren't offered, so they can't be moved by accident."));
    }
}
