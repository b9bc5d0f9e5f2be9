using Avalonia.Controls;
using Avalonia.Platform.Storage;
using NorroNix.App.Dialogs;
using NorroNix.Engine;

namespace NorroNix.App;

// Changing a PDF safely: a copy kept before every change so Undo can go back, the changed pages
// drawn again afterwards, saving, and asking before unsaved changes are lost.
public partial class MainWindow
{
    /// <summary>The password the open PDF was opened with, so a copy kept for Undo opens again.</summary>
    private string? _documentPassword;

    /// <summary>
    /// Whether the PDF differs from the file on disk: changed since it was opened or saved, or
    /// taken back by Undo to a state that was never saved.
    /// </summary>
    private bool HasUnsavedChanges =>
        _document is { } document && (document.IsModified || _undo.Count != _savedUndoDepth);

    private void InitializeEditing()
    {
        // Closing the window with unsaved changes asks first, as closing the PDF does. The close
        // is held back while the question is open, then made again once it's answered.
        Closing += async (_, e) =>
        {
            if (_closingConfirmed || !HasUnsavedChanges) return;
            e.Cancel = true;
            if (!await ConfirmDiscardAsync("closing NorroNix")) return;
            _closingConfirmed = true;
            Close();
        };
    }

    /// <summary>
    /// Keeps a copy of the PDF as it is now, so the change about to be made can be undone. False
    /// when changes aren't allowed or no copy could be made; then the change must not be made.
    /// </summary>
    private bool BeforeEdit()
    {
        if (_document is not { } document || !LicenseAllowsChanges("change this PDF")) return false;
        var copy = document.SaveToBytes();
        if (copy is null) return false;
        _undo.AddLast(copy);
        // The oldest copies go once there are more than MaxUndoSteps or they take more than
        // MaxUndoBytes together; the newest is always kept. Every depth counted from the bottom
        // moves down one with each copy dropped.
        var kept = _undo.Sum(c => (long)c.Length);
        while (_undo.Count > 1 && (_undo.Count > MaxUndoSteps || kept > MaxUndoBytes))
        {
            kept -= _undo.First!.Value.Length;
            _undo.RemoveFirst();
            _savedUndoDepth--;   // below zero, the saved state can no longer be reached by Undo
            // With the last copy from before a redaction gone, Undo can't bring the words back.
            if (_redactedAtUndoDepth > 0 && --_redactedAtUndoDepth == 0) _redactedAtUndoDepth = -1;
        }
        return true;
    }

    /// <summary>
    /// After a change: the changed pages (and their thumbnails) are drawn again, and the window
    /// shows that there's something to save.
    /// </summary>
    private void AfterEdit(params int[] changedPages)
    {
        foreach (var index in changedPages.Distinct())
        {
            if ((uint)index >= (uint)_pages.Count) continue;
            _pages[index].Release();
            if (index < _thumbnails.Count && _thumbnails[index].Image is { Source: { } old } thumbnail)
            {
                thumbnail.Source = null;
                (old as IDisposable)?.Dispose();
            }
        }
        // A selection on a changed page may cover words that moved or went.
        if (_selection is { } selection && changedPages.Contains(selection.Page.Index)) ClearSelection();
        // A page still being drawn from before the change is thrown away when it lands.
        _renderGeneration++;
        ScheduleRender();
        ScheduleThumbnails();
        ScheduleParagraphOutlines();
        UpdateEditState();
    }

    /// <summary>The window's title names the open PDF, with a dot while it has unsaved changes.</summary>
    private void UpdateEditState()
        => Title = _document is null
            ? "NorroNix"
            : (HasUnsavedChanges ? "• " : "") + Path.GetFileName(_documentPath) + " – NorroNix";

    /// <summary>Takes back the last change: the PDF goes back to the copy kept before it.</summary>
    private void Undo()
    {
        if (_document is not { } document) return;
        if (_undo.Last is not { } last)
        {
            StatusText.Text = "There's nothing to undo.";
            return;
        }
        var opened = PdfDocument.Open(last.Value, _documentPassword);
        if (opened.Document is not { } earlier)
        {
            StatusText.Text = "NorroNix couldn't go back to the copy kept before the last change. " + opened.Message;
            return;
        }
        _undo.RemoveLast();
        // Going back past the redaction brings the blacked-out words back.
        var redactionUndone = _redactedAtUndoDepth > _undo.Count;
        if (redactionUndone) _redactedAtUndoDepth = -1;

        // The open paragraph and the selected picture belong to the pages being replaced.
        CloseParagraph();
        _selectedPicture = null;
        _document = earlier;
        document.Dispose();
        ForgetParagraphs();
        RebuildDocumentViews(_currentPage);
        if (_editingText) BuildEditPanel();
        if (_commenting) Fire(BuildCommentsPanelAsync());
        if (_preparing) ShowPreparedFields();
        if (_redacting) ShowRedactMarks();
        // The new pages carry no marks yet; a comparison or the pictures to describe are marked again.
        if (_comparison is not null) ShowCompareMarks();
        else if (_accessibility is not null) ShowFigureMarks();
        StatusText.Text = (redactionUndone ? "Undid the redaction: what was blacked out is back." : "Undone.")
            + (_undo.Count == 0 ? " There's nothing more to undo." : "");
    }

    /// <summary>Saves the open PDF over its file. False when it wasn't saved.</summary>
    private async Task<bool> SaveAsync()
    {
        if (_document is not { } document) return false;
        if (_documentPath is not { } path) return await SaveAsAsync();
        return await SaveToAsync(document, path);
    }

    /// <summary>Saves the open PDF under a name chosen now, and goes on with that file.</summary>
    private async Task<bool> SaveAsAsync()
    {
        if (_document is not { } document) return false;
        var file = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = "Save as",
            SuggestedStartLocation = await StartFolderAsync(),
            SuggestedFileName = Path.GetFileName(_documentPath) ?? "Document.pdf",
            DefaultExtension = "pdf",
            FileTypeChoices = [new FilePickerFileType("PDF document") { Patterns = ["*.pdf"] }],
            ShowOverwritePrompt = true,
        });
        // The picker awaited; a PDF closed or swapped meanwhile isn't saved under the new name.
        if (file?.TryGetLocalPath() is not { } path || !ReferenceEquals(_document, document)) return false;
        return await SaveToAsync(document, path);
    }

    private async Task<bool> SaveToAsync(PdfDocument document, string path)
    {
        ShowProgress($"Saving {Path.GetFileName(path)}…", 50);
        var result = await InBackground(() => document.Save(path),
            SaveResult.Failure("The PDF was closed before it could be saved."));
        HideProgress();
        if (!result.Succeeded)
        {
            await Dialog.ShowMessageAsync(this, "Not saved", result.Message);
            return false;
        }
        if (!ReferenceEquals(_document, document)) return true;
        // Once a redaction is saved it is for good: the copies kept from before it, which still
        // hold the blacked-out words, are let go, so Undo can't bring them back.
        var redactionKept = _redactedAtUndoDepth > 0 && _undo.Count >= _redactedAtUndoDepth;
        if (redactionKept)
        {
            for (var i = 0; i < _redactedAtUndoDepth; i++) _undo.RemoveFirst();
            _redactedAtUndoDepth = -1;
        }
        _savedUndoDepth = _undo.Count;
        _documentPath = path;
        ShowRecentFiles(_recent.Add(path));
        UpdateEditState();
        StatusText.Text = $"Saved {Path.GetFileName(path)}."
            + (redactionKept ? " The redaction is permanent now." : "");
        return true;
    }

    /// <summary>
    /// Before something that would lose unsaved changes: asks whether to save them first. True
    /// when it may go ahead (saved, or the changes may go); false when it's cancelled.
    /// </summary>
    private async Task<bool> ConfirmDiscardAsync(string what)
    {
        if (!HasUnsavedChanges) return true;
        var answer = await Dialog.AskAsync(this, "Save your changes?",
            $"{Path.GetFileName(_documentPath) ?? "This PDF"} has changes you haven't saved. Save them before {what}?",
            "Save", "Don't save", "Cancel");
        return answer switch
        {
            "Save" => await SaveAsync(),
            "Don't save" => true,
            _ => false,
        };
    }

    /// <summary>
    /// Where a file picker opens: the folder of the open PDF, else of the PDF opened last, else
    /// Documents.
    /// </summary>
    private async Task<IStorageFolder?> StartFolderAsync()
    {
        var near = _documentPath ?? _recent.Load().FirstOrDefault();
        if (Path.GetDirectoryName(near) is { Length: > 0 } folder && Directory.Exists(folder)
            && await StorageProvider.TryGetFolderFromPathAsync(folder) is { } beside)
            return beside;
        return await StorageProvider.TryGetWellKnownFolderAsync(WellKnownFolder.Documents);
    }
}
