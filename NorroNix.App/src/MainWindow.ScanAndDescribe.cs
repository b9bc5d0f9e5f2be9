/*
 * Two window actions live here: scanning paper into a new PDF, and saving a picture's description.
 * The scan path finds scanners, asks which one and whether to use the feeder or the glass, then
 * scans into a temporary folder with cancellable progress. It hands the scanned files to
 * MakeFromPictureFilesAsync and deletes the folder in every outcome. The describe path runs the
 * edit in the background and removes the last undo entry on error. It then rebuilds the
 * accessibility checks and figure list and moves on to the next picture.
 */
using Avalonia;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using NorroNix.App.Creating;
using NorroNix.Engine;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace NorroNix.App;

public partial class MainWindow : Avalonia.Controls.Window
{
    /// <summary>Scan from a connected scanner: pick the scanner, glass or feeder, then the scanned pages become a new PDF.</summary>
    private async System.Threading.Tasks.Task CreateFromScannerAsync(PicturePageSize pageSize)
    {
        this.ShowProgress("Looking for scanners…", 20, null);
        var scanners = await Scanning.FindScannersAsync();
        this.HideProgress();
        if (scanners.Count == 0)
        {
            await Dialogs.Dialog.ShowMessageAsync(this, "No scanner found",
                "Windows doesn't see a scanner. Check it's switched on and connected (or on the same network), then try again. If it's new, add it first in Settings, Bluetooth & devices, Printers & scanners.");
            return;
        }
        ScannerInfo scanner = scanners[0];
        if (scanners.Count > 1)
        {
            // Only the first three scanner names are offered as buttons, with Cancel added after
            // them.
            var names = scanners.Select(s => s.Name).Take(3).ToArray();
            var picked = await Dialogs.Dialog.AskAsync(this, "Which scanner?", "Choose the scanner to use.", [.. names, "Cancel"]);
            if (picked == null || picked == "Cancel") return;
            // The answer is matched back by name, so if two scanners share a name the first one is
            // used.
            scanner = scanners.First(s => s.Name == picked);
        }

        bool usefeeder = false;
        if (scanner.HasFeeder)
        {
            var how = await Dialogs.Dialog.AskAsync(this, "Scan from",
                scanner.Name + " has a document feeder. Scan the stack in the feeder, or one page from the glass?",
                ["The feeder (all pages)", "The glass (one page)", "Cancel"]);
            if (how == null || how == "Cancel") return;
            // The choice is read from the button text's prefix, so this string must match the
            // feeder button's label.
            usefeeder = how.StartsWith("The feeder", StringComparison.Ordinal);
        }

        // Scanned pages land in this temporary folder, and the finally block deletes it even on
        // error or cancel.
        string folder = Directory.CreateTempSubdirectory("norronix-scan-").FullName;
        var cancel = new CancellationTokenSource();
        try
        {
            DateTime started = DateTime.UtcNow;
            this.ShowProgress($"Scanning on {scanner.Name}…", 5, cancel.Cancel);
            // Reports below 5 count as no real progress, so the bar follows elapsed time instead,
            // 40 seconds per 50%: after 20 seconds it shows 25%.
            var progress = new Progress<int>(percent =>
            {
                if (percent >= 5) this.ShowProgress($"Scanning on {scanner.Name}…", percent);
                else this.ShowProgress($"Scanning on {scanner.Name}…",
                    DateTime.UtcNow.Subtract(started).TotalSeconds / 40 * 50);
            });
            (IReadOnlyList<string> files, string? error) = await Scanning.ScanAsync(scanner, usefeeder, folder, progress, cancel.Token);
            this.HideProgress();
            if (error != null)
            {
                await Dialogs.Dialog.ShowMessageAsync(this, "Scan didn't finish", error);
                return;
            }
            // This is awaited inside the try, so the pictures are used before the finally block
            // deletes their folder.
            await this.MakeFromPictureFilesAsync(files, pageSize, $"Scan {DateTime.Now:yyyy-MM-dd HHmm}");
        }
        catch (OperationCanceledException)
        {
            this.HideProgress();
            this.StatusText.Text = "Scan cancelled.";
        }
        finally
        {
            // A failed cleanup is ignored so it can't hide the scan's result.
            try { Directory.Delete(folder, true); } catch (IOException) { }
            cancel.Dispose();
        }
    }

    /// <summary>
    /// Saves the description (alt text) of a picture, or takes it back to a decorative one (empty description).
    /// </summary>
    private async System.Threading.Tasks.Task DescribeFigureAsync(PdfFigure figure, string description)
    {
        PdfDocument? document = _document;
        if (document == null || !await this.LicenseAllowsChangesAsync("describe pictures")) return;
        if (!this.BeforeEdit()) return;
        string? error = await InBackground(() => document.DescribeFigure(figure, description), "The PDF was closed.");
        // Another document may have been opened while the edit ran, so the results are dropped
        // rather than shown against it.
        if (_document != document) return;
        if (error != null)
        {
            // The edit failed, so the last undo entry is taken off and undo can't step back to an
            // unchanged state.
            _undo.RemoveLast();
            await Dialogs.Dialog.ShowMessageAsync(this, "Not saved", error);
            return;
        }
        this.UpdateEditState();
        // Check again, then show the next picture to describe
        _accessibility = await InBackground(() => document.CheckAccessibility(), _accessibility ?? Array.Empty<AccessibilityCheck>());
        _figures = await InBackground(() => document.GetFigures(), _figures);
        // The figure list is rebuilt, so the picture is found again by page and figure index, and
        // the next one is the one after it. It becomes null if that picture no longer appears or
        // was the last.
        _currentFigure = _figures.Select((f, i) => (Figure: f, Index: i))
            .Where(x => x.Figure.PageIndex == figure.PageIndex && x.Figure.Element == figure.Element)
            .Select(x => x.Index + 1).DefaultIfEmpty(-1).First() is >= 0 and var nextIndex && nextIndex < _figures.Count ? nextIndex : null;
        this.BuildAccessibilityPanel();
        this.ShowFigureMarks();
        // With five figures, saving the one at index 3 moves to index 4; saving index 4 gives 5,
        // which isn't below 5, so no next picture is shown.
        if (_currentFigure is int next) this.GoToPage(_figures[next].PageIndex);
        // A description of only spaces counts as removed, since it is trimmed before the length
        // check.
        this.StatusText.Text = description.Trim().Length == 0 ? "Description removed." :
            "Description saved." + (_currentFigure != null ? " Here's the next picture to describe." : "");
    }
}
