using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;
using NorroNix.App.Dialogs;
using NorroNix.Engine;

namespace NorroNix.App;

// Edit text: the paragraphs and pictures on the pages are outlined. A paragraph clicked opens in
// the panel at the side, where its words are changed; once typing pauses the page shows how they
// will look, and Apply writes them in as one undoable change.
public partial class MainWindow
{
    /// <summary>True while a read of the paragraphs in view is waiting to run.</summary>
    private bool _paragraphOutlinesScheduled;

    private void InitializeEditText()
    {
        EditTextToggle.IsCheckedChanged += (_, _) =>
        {
            // The toggle is being set from code; acting on it would enter or leave the mode again.
            if (_syncingEditToggle) return;
            if (EditTextToggle.IsChecked == true) Fire(EnterEditTextAsync());
            else ExitEditText();
        };
        // The page is redrawn with the new words once typing has paused for PreviewDelay.
        _previewTimer.Tick += (_, _) =>
        {
            _previewTimer.Stop();
            Fire(PreviewParagraphAsync());
        };
        // Pages scrolled into view get their outlines.
        PagesScroller.ScrollChanged += (_, _) => ScheduleParagraphOutlines();
    }

    private void SetEditTextToggle(bool on)
    {
        _syncingEditToggle = true;
        // Cleared in finally, so later clicks on the toggle still count if setting it throws.
        try { EditTextToggle.IsChecked = on; }
        finally { _syncingEditToggle = false; }
    }

    private async Task EnterEditTextAsync()
    {
        if (_editingText)
        {
            SetEditTextToggle(true);
            return;
        }
        if (_document is not { } document || !await LicenseAllowsChangesAsync("edit text") || _document != document)
        {
            SetEditTextToggle(false);
            return;
        }
        // One mode at a time: the others share the page display and the column at the side.
        ExitOrganize();
        ExitComments();
        ExitRedact();
        ExitPrepareForm();
        ExitCompare();
        ExitAccessibility();
        ShowFillSign(false);
        EndPlacement();
        ClearSelection();

        _editingText = true;
        SetEditTextToggle(true);
        EditPanel.IsVisible = true;
        ViewerGrid.ColumnDefinitions[2].Width = new GridLength(FillSignWidth);
        BuildEditPanel();
        ScheduleParagraphOutlines();
        StatusText.Text = "Edit text: click a paragraph to change its words, or a picture to move it.";
    }

    private void ExitEditText()
    {
        if (!_editingText)
        {
            SetEditTextToggle(false);
            return;
        }
        // Cleared first, so closing the paragraph doesn't build the panel again.
        _editingText = false;
        SetEditTextToggle(false);
        CloseParagraph();
        _selectedPicture = null;
        EditPanel.IsVisible = false;
        EditContent.Children.Clear();
        // The side column closes only when no other panel still uses it.
        if (!FillSignPanel.IsVisible && !CommentsPanel.IsVisible && !RedactPanel.IsVisible
            && !ComparePanel.IsVisible && !AccessibilityPanel.IsVisible)
            ViewerGrid.ColumnDefinitions[2].Width = new GridLength(0);
        foreach (var page in _pages)
        {
            page.SetParagraphs([], null);
            page.SetPictures([], null);
        }
        // What was read belongs to the pages as they were; other tools may change them before the
        // next time.
        _paragraphs.Clear();
        _pictures.Clear();
        StatusText.Text = HasUnsavedChanges ? "Done editing text. Save to keep the changes." : "Done editing text.";
    }

    /// <summary>A click on a paragraph's outline opens it; the page's pictures are wired up too.</summary>
    private void AttachParagraphClicks(PageView page)
    {
        page.ParagraphClicked += OpenParagraph;
        AttachPictureEvents(page);
    }

    /// <summary>Opens a paragraph in the panel, to change its words.</summary>
    private void OpenParagraph(PageParagraph paragraph)
    {
        if (!_editingText || _applying) return;
        if (!paragraph.CanEdit)
        {
            // Its outline is grey; the status line says why it can't be changed.
            StatusText.Text = paragraph.CannotEdit;
            return;
        }
        if (paragraph.SameAs(_activeParagraph))
        {
            _paragraphBox?.Focus();
            return;
        }
        CloseParagraph();
        DeselectPicture();
        _activeParagraph = paragraph;
        ShowParagraphs(paragraph.PageIndex);
        BuildEditPanel();
        _paragraphBox?.Focus();
        StatusText.Text = "Change the words at the side. The page shows how they'll look; Apply puts them in.";
    }

    /// <summary>
    /// Closes the open paragraph without changing it: words typed but not applied are let go, and
    /// a page showing them is drawn again as it is.
    /// </summary>
    private void CloseParagraph()
    {
        if (_activeParagraph is not { } paragraph) return;
        _previewTimer.Stop();
        // A preview still being made is dropped when it lands.
        _previewGeneration++;
        _activeParagraph = null;
        _paragraphBox = null;
        _previewNote = null;
        _applyButton = null;
        if (_previewPage is { } shown && shown < _pages.Count)
        {
            _pages[shown].Release();
            ScheduleRender();
        }
        _previewPage = null;
        ShowParagraphs(paragraph.PageIndex);
        if (_editingText) BuildEditPanel();
    }

    /// <summary>Outlines the paragraphs read on one page, the open one standing out.</summary>
    private void ShowParagraphs(int pageIndex)
    {
        if (pageIndex < _pages.Count && _paragraphs.TryGetValue(pageIndex, out var paragraphs))
            _pages[pageIndex].SetParagraphs(paragraphs, _activeParagraph?.PageIndex == pageIndex ? _activeParagraph : null);
    }

    /// <summary>
    /// The Edit text panel: the selected picture, or the open paragraph's words, or else what can
    /// be done here.
    /// </summary>
    private void BuildEditPanel()
    {
        EditContent.Children.Clear();
        if (!_editingText) return;
        EditContent.Children.Add(SectionHeading("EDIT TEXT"));
        var done = PanelButton("check", "Done editing", false, () =>
        {
            ExitEditText();
            return Task.CompletedTask;
        });
        if (_selectedPicture is { } picture)
        {
            BuildPicturePanel(picture, done);
            return;
        }
        if (_activeParagraph is { } paragraph)
        {
            BuildParagraphEditor(paragraph, done);
            return;
        }
        EditContent.Children.Add(PanelText(
            "Click a paragraph on the page to change its words. Paragraphs outlined in blue can be changed; "
            + "a grey outline can't, and pointing at it says why."));
        AddLayoutButtons();
        EditContent.Children.Add(done);
    }

    private void BuildParagraphEditor(PageParagraph paragraph, Button done)
    {
        EditContent.Children.Add(PanelText(
            $"Page {paragraph.PageIndex + 1} · {paragraph.FontDisplayName}, {paragraph.FontSize:0.#} pt"));
        // A panel built again while the paragraph stays open keeps what was typed.
        var typed = _paragraphBox is { Tag: PageParagraph open } earlier && ReferenceEquals(open, paragraph)
            ? earlier.Text ?? ""
            : paragraph.Text;
        var box = new TextBox
        {
            Text = typed,
            Tag = paragraph,
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            MinHeight = 120,
            FontSize = 16,
        };
        AutomationProperties.SetName(box, $"The words of the paragraph on page {paragraph.PageIndex + 1}");
        // Every change starts the wait again, so the page is drawn only once typing pauses.
        box.TextChanged += (_, _) =>
        {
            _previewTimer.Stop();
            _previewTimer.Start();
        };
        _paragraphBox = box;
        EditContent.Children.Add(box);

        _previewNote = PanelText("Type the new words. Once you pause, the page shows how they'll look.");
        EditContent.Children.Add(_previewNote);
        _applyButton = PanelButton("check", "Apply", true, ApplyParagraphAsync);
        EditContent.Children.Add(_applyButton);
        EditContent.Children.Add(PanelButton("x", "Cancel", false, () =>
        {
            CloseParagraph();
            StatusText.Text = "The paragraph is as it was.";
            return Task.CompletedTask;
        }));
        EditContent.Children.Add(done);
        if (typed != paragraph.Text) _previewTimer.Start();
    }

    /// <summary>Draws the open paragraph's page with the words typed so far, without changing the PDF.</summary>
    private async Task PreviewParagraphAsync()
    {
        if (_document is not { } document || _activeParagraph is not { } paragraph || _paragraphBox is not { } box
            || _applying || (uint)paragraph.PageIndex >= (uint)_pages.Count)
            return;
        var text = box.Text ?? "";
        var generation = ++_previewGeneration;
        var page = _pages[paragraph.PageIndex];
        if (text == paragraph.Text)
        {
            // Back to the words it had: the page is drawn as it is.
            if (_previewPage is { } shown && shown < _pages.Count)
            {
                _pages[shown].Release();
                ScheduleRender();
            }
            _previewPage = null;
            if (_previewNote is { } note) note.Text = "These are the words it has now.";
            return;
        }
        if (_previewNote is { } drawing) drawing.Text = "Drawing how it will look…";
        var width = (int)Math.Round(page.ShownSize.Width * RenderScaling);
        var (preview, result) = await InBackground<(RenderedPage?, TextEditResult)>(
            () => document.PreviewParagraph(paragraph, text, width),
            (null, TextEditResult.Failure("The PDF was closed.")));
        // More typing, another paragraph or another PDF makes this preview out of date.
        if (generation != _previewGeneration || !ReferenceEquals(_document, document)
            || !ReferenceEquals(_activeParagraph, paragraph))
            return;
        if (preview is not null)
        {
            page.ShowPixels(preview);
            _previewPage = paragraph.PageIndex;
        }
        if (_previewNote is { } said)
            said.Text = result.Succeeded ? "Shown on the page, not put in yet: " + result.Message : result.Message;
        // Words that can't be put in can't be applied either.
        if (_applyButton is { } apply) apply.IsEnabled = result.Succeeded;
    }

    /// <summary>Puts the typed words in place of the open paragraph's, as one undoable change.</summary>
    private async Task ApplyParagraphAsync()
    {
        if (_document is not { } document || _activeParagraph is not { } paragraph || _paragraphBox is not { } box
            || _applying)
            return;
        var text = box.Text ?? "";
        if (text == paragraph.Text)
        {
            CloseParagraph();
            StatusText.Text = "The words are as they were, so nothing changed.";
            return;
        }
        if (!BeforeEdit()) return;
        _applying = true;
        _previewTimer.Stop();
        _previewGeneration++;
        if (_applyButton is { } button) button.IsEnabled = false;
        ShowProgress("Changing the words…", 50);
        TextEditResult result;
        try
        {
            result = await InBackground(() => document.ReplaceParagraph(paragraph, text),
                TextEditResult.Failure("The PDF was closed."));
        }
        finally
        {
            _applying = false;
            HideProgress();
        }
        if (!ReferenceEquals(_document, document)) return;
        if (!result.Succeeded)
        {
            // Nothing changed, so the Undo copy BeforeEdit kept is dropped.
            _undo.RemoveLast();
            if (_applyButton is { } again) again.IsEnabled = true;
            await Dialog.ShowMessageAsync(this, "Not changed", result.Message);
            return;
        }
        // The page is drawn afresh with the change, so the preview needn't be put back.
        if (ReferenceEquals(_activeParagraph, paragraph))
        {
            _previewPage = null;
            CloseParagraph();
        }
        ForgetParagraphs(paragraph.PageIndex);
        AfterEdit(paragraph.PageIndex);
        StatusText.Text = result.Message + " Remember to save. (Ctrl+Z to undo.)";
    }

    /// <summary>
    /// Lets go of the paragraphs and pictures read from one page, or from every page, once their
    /// text has moved; they're read again when next in view.
    /// </summary>
    private void ForgetParagraphs(int? pageIndex = null)
    {
        if (pageIndex is { } one)
        {
            _paragraphs.Remove(one);
            _pictures.Remove(one);
        }
        else
        {
            _paragraphs.Clear();
            _pictures.Clear();
        }
        ScheduleParagraphOutlines();
    }

    /// <summary>Soon reads and outlines the paragraphs and pictures of the pages in view, while editing text.</summary>
    private void ScheduleParagraphOutlines()
    {
        // Several requests before the first runs (a scroll sends many) make one read.
        if (!_editingText || _document is null || _paragraphOutlinesScheduled) return;
        _paragraphOutlinesScheduled = true;
        Dispatcher.UIThread.Post(() =>
        {
            _paragraphOutlinesScheduled = false;
            Fire(LoadVisibleParagraphsAsync());
        }, DispatcherPriority.Background);
    }
}
