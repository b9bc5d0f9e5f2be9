using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using NorroNix.App.Dialogs;
using NorroNix.Engine;

namespace NorroNix.App;

public partial class MainWindow : Window
{
    /// <summary>Makes the open PDF readable by screen readers: recognises scanned text, then adds the tags, title and other fixes asked for.</summary>
    private async Task FixAccessibilityAsync(IReadOnlySet<AccessibilityFix> wanted)
    {
        // The document is captured once so every await below can check whether the user closed or
        // replaced it meanwhile; each such check returns without touching the new document.
        var document = _document;
        if (_fixingAccessibility || document == null || !await LicenseAllowsChangesAsync("make this PDF accessible")) return;
        // Saving this copy obsoletes a signature, so say so before anything runs.
        if (document.GetSignatures().Count > 0 && await Dialog.AskAsync(this, "This PDF is signed", "Making it accessible changes the file, so its signature will show as changed since signing. The original signed file stays as it is unless you save over it.",
                "Carry on", "Cancel") != "Carry on"
            || _document != document) return;
        if (wanted.Contains(AccessibilityFix.RecognizeText)
            && _accessibility?.FirstOrDefault(c => c.Fix == AccessibilityFix.RecognizeText && c.Status != AccessibilityStatus.Passed)
                is { } readable)
        {
            // Its own Undo entry, so Ctrl+Z takes back the text it added without taking back
            // the tags and title the same command is about to add.
            if (!BeforeEdit()) return;
            using (var cancel = new CancellationTokenSource())
            {
                var (worked, _, stopped) = await RecognizePagesAsync(document, readable.Pages, cancel);
                HideProgress();
                // Progress is hidden before this check so a closed document does not leave the bar
                // showing.
                if (_document != document) return;
                if (worked.Count > 0) AfterEdit(worked.ToArray());
                else _undo.RemoveLast();
                if (stopped != null || cancel.IsCancellationRequested)
                { StatusText.Text = stopped ?? "Stopped."; return; }
                // Recognising the text can change what the page still needs, so the
                // accessibility checks are run again to see whether tags are still missing.
                var rechecked = await InBackground<IReadOnlyList<AccessibilityCheck>>(document.CheckAccessibility, []);
                // Text recognition is removed from the set, and Tags is added back only if the
                // recheck still finds it failing; an empty set means there is nothing left to do.
                wanted = wanted.Where(f => f != AccessibilityFix.RecognizeText)
                    .Concat(rechecked.Where(c => c.Status != AccessibilityStatus.Passed && c.Fix == AccessibilityFix.Tags)
                        .Select(c => c.Fix))
                    .ToHashSet();
                if (wanted.Count == 0) { await CheckAccessibilityAsync(); return; }
            }
        }
        string? title = null, language = null;
        if (wanted.Contains(AccessibilityFix.Title) || wanted.Contains(AccessibilityFix.Language))
        {
            // The document's own title, else one guessed from its text, else the file name;
            // the language defaults to US English.
            var (currentTitle, currentLanguage) = await InBackground(document.GetTitleAndLanguage, ("", ""));
            var suggestedTitle = currentTitle.Length > 0 ? currentTitle
                : await InBackground(document.SuggestedTitle, "");
            if (suggestedTitle.Length == 0)
                suggestedTitle = Path.GetFileNameWithoutExtension(_documentPath) ?? "";
            var answer = await TitleLanguageDialog.AskAsync(this, suggestedTitle,
                currentLanguage.Length > 0 ? currentLanguage : "en-US");
            if (answer == null || _document != document) return;
            title = answer.Title;
            language = answer.Language;
        }
        var fixes = new AccessibilityFixes(title, language,
            wanted.Contains(AccessibilityFix.Tags),
            wanted.Contains(AccessibilityFix.FieldDescriptions),
            wanted.Contains(AccessibilityFix.TabOrder),
            wanted.Contains(AccessibilityFix.LinkDescriptions),
            wanted.Contains(AccessibilityFix.Bookmarks));
        // A second Undo copy, separate from the one for recognised text, so the two steps undo one
        // at a time.
        if (!BeforeEdit()) { StatusText.Text = "NorroNix couldn't keep an Undo copy, so it didn't make the change."; return; }
        // Guards against a second run starting while this one rewrites the document; cleared in
        // finally even when the rewrite throws.
        _fixingAccessibility = true;
        using (var cancel = new CancellationTokenSource())
        {
            var started = DateTime.UtcNow;
            var pages = document.PageCount;
            // The steps report the percent done; on a long PDF whose first steps say little, the
            // time gone keeps the bar moving, held below 90% until the steps catch up.
            void ShowFixProgress(double percent) => ShowProgress($"Making {Pages(pages)} accessible…",
                Math.Max(percent, Math.Min(90, 100 * (DateTime.UtcNow - started).TotalSeconds / (1 + pages * 0.06))),
                cancel.Cancel);
            ShowFixProgress(0);
            string? failure;
            try
            {
                // Rewriting a whole PDF, in the background so the window stays alive.
                var progress = new Progress<double>(ShowFixProgress);
                failure = await InBackground(() => document.FixAccessibility(fixes,
                    step: (_, done, total) => ((IProgress<double>)progress).Report(100.0 * done / Math.Max(total, 1)),
                    isCancelled: () => cancel.IsCancellationRequested),
                    "The PDF was closed.");
            }
            catch (OperationCanceledException) { failure = "Stopped. Nothing was changed."; }
            finally { _fixingAccessibility = false; HideProgress(); }
            if (_document != document) return;
            // On failure the Undo copy is removed so Undo does not restore a state identical to
            // the current one.
            if (failure != null)
            {
                _undo.RemoveLast();
                await Dialog.ShowMessageAsync(this, "Not changed", failure);
                return;
            }
            // Every page's words and pictures will have moved.
            AfterEdit(Enumerable.Range(0, _pages.Count).ToArray());
            // Cached paragraphs describe the old layout, so they are dropped and read again on
            // demand.
            ForgetParagraphs();
            await CheckAccessibilityAsync();
            StatusText.Text = (fixes.Tags ? "Tagged the PDF and fixed what NorroNix can. " : "Fixed. ")
                + "Save to keep it; Undo (Ctrl+Z) takes it back.";
        }
    }

    /// <summary>Shows the editable paragraphs and pictures of the pages in or near the view, reading those not yet known.</summary>
    private async Task LoadVisibleParagraphsAsync()
    {
        if (!_editingText || _document is not { } document) return;
        var viewport = Math.Max(1, PagesScroller.Viewport.Height);
        foreach (var page in _pages.ToList())
        {
            var top = TopInViewport(page);
            // Pages are loaded from one viewport above to two below the view; NaN means the page
            // has no position yet.
            if (double.IsNaN(top) || top + page.Height < -viewport || top > 2 * viewport) continue;
            // A page is shown from the cache only when both its paragraphs and pictures are known.
            if (_paragraphs.TryGetValue(page.Index, out var known) && _pictures.ContainsKey(page.Index))
            {
                page.SetParagraphs(known, _activeParagraph?.PageIndex == page.Index ? _activeParagraph : null);
                ShowPictures(page);
                continue;
            }
            // Add returns false when this page is already loading, so the same page is never read
            // twice at once.
            if (!_paragraphsLoading.Add(page.Index)) continue;
            try
            {
                var index = page.Index;
                var (paragraphs, pictures) = await InBackground<(IReadOnlyList<PageParagraph>, IReadOnlyList<PagePicture>)>(
                    () => document.GetParagraphsAndPictures(index),
                    (Array.Empty<PageParagraph>(), Array.Empty<PagePicture>()));
                // Editing may have stopped or the document changed during the read; the results
                // would then belong to nothing shown.
                if (_document != document || !_editingText) return;
                _paragraphs[index] = paragraphs;
                _pictures[index] = pictures;
                // The page list can shrink while reading, so the index is checked before use.
                if (index < _pages.Count)
                {
                    _pages[index].SetParagraphs(paragraphs, _activeParagraph?.PageIndex == index ? _activeParagraph : null);
                    ShowPictures(_pages[index]);
                }
            }
            finally { _paragraphsLoading.Remove(page.Index); }
        }
    }

    private async Task OfferToRemovePasswordAsync(PdfDocument document, string name)
    {
        if (await Dialog.AskAsync(this, "This PDF has a password", "NorroNix can save a copy that opens without a password. The protected original stays as it is.",
                "Save a copy without the password", "Cancel") != "Save a copy without the password"
            || _document != document) return;
        // Rewriting the PDF takes a while for a long file, so it runs in the background
        // and the progress bar says so.
        ShowProgress("Making a copy without the password…", 30);
        // A null byte array means failure, and the second value says why; the fallback covers a
        // document closed mid-read.
        var (bytes, failure) = await InBackground<(byte[]?, string?)>(document.UnprotectedCopy, (null, "The PDF was closed."));
        HideProgress();
        if (bytes == null)
        {
            // The original stays as it is; say why.
            await Dialog.ShowMessageAsync(this, "Not saved", failure ?? "NorroNix couldn't make a copy without the password.");
            return;
        }
        var path = await PickSavePathAsync("Save the copy without a password", $"{name} (no password).pdf");
        if (path == null)
        {
            StatusText.Text = "Not saved.";
            return;
        }
        // The write runs off the UI thread and reports success as a bool instead of throwing.
        StatusText.Text = (await Task.Run(() => SafeIo.WriteSafely(path, Write))
            ? $"Saved {Path.GetFileName(path)}, which opens without a password."
            : $"NorroNix couldn't save {Path.GetFileName(path)}. The folder may be read-only or full.");
        void Write(string destination) => File.WriteAllBytes(destination, bytes);
    }
}
