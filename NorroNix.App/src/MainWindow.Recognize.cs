using Avalonia.Controls;
using Avalonia.Interactivity;
using NorroNix.App.Dialogs;
using NorroNix.Engine;

namespace NorroNix.App;

// Making scanned pages searchable: read the words off their pictures with the text recognition
// built into Windows, and write them back as text that can be selected, copied and found. The
// pages look exactly as they did.
public partial class MainWindow
{
    private async Task RecognizeTextAsync()
    {
        if (_document is not { } document || !await LicenseAllowsChangesAsync("make a PDF searchable"))
        {
            return;
        }

        // Windows reads text only in a language that has text recognition installed.
        var language = TextRecognition.Language;
        if (language is null)
        {
            await Dialog.ShowMessageAsync(this, "Text recognition isn't set up",
                "Windows reads text in the languages installed on this computer, and none of them includes text recognition yet. " +
                "To add it: open Settings, choose Time & language, then Language & region. Next to your language, choose the three dots, " +
                "then Language options, and install \"Optical character recognition\". Then try again.");
            return;
        }

        // Decide which pages have no text, off the screen thread.
        ShowProgress("Looking for scanned pages…", 0, null);
        // PageHasText may be slow across many pages. The empty list is the result if the
        // background work can't run.
        var scanned = await InBackground(
            () => Enumerable.Range(0, document.PageCount).Where(p => !document.PageHasText(p)).ToList(),
            [])!;
        HideProgress();
        // The PDF may have been closed while pages were being checked.
        if (_document != document)
        {
            return;
        }
        if (scanned.Count == 0)
        {
            await Dialog.ShowMessageAsync(this, "Already searchable",
                "Every page of this PDF already has text, so there's nothing to recognise. Find text (Ctrl+F) works on it now.");
            return;
        }

        var pagesPhrase = scanned.Count == 1 ? "1 scanned page" : $"{scanned.Count:N0} scanned pages";
        // Adding a text layer changes the signed bytes, so signed files get a warning in the
        // question.
        var signed = document.GetSignatures().Count > 0;
        var choice = await Dialog.AskAsync(this, "Make this PDF searchable",
            $"NorroNix will read the words on {pagesPhrase} with the text recognition built into Windows ({language}). " +
            "The pages look exactly the same afterwards, but you can search them and select and copy their words. Nothing leaves this computer." +
            (signed ? " This PDF is signed: adding text changes what was signed, so the signature will show as changed." : ""),
            "Make searchable", "Cancel");
        // The document is checked again after the question. BeforeEdit is taken only once the user
        // agreed.
        if (choice != "Make searchable" || _document != document || !BeforeEdit())
        {
            return;
        }

        using var cancel = new CancellationTokenSource();
        var (changed, words, failure) = await RecognizePagesAsync(document, scanned, cancel);
        HideProgress();

        // BeforeEdit took an undo step; give it back when nothing changed. A PDF closed or
        // replaced meanwhile took its undo steps with it, so none is given back then.
        if (changed.Count > 0)
        {
            // Only pages that gained text are refreshed.
            AfterEdit(changed.ToArray());
        }
        else if (_document == document)
        {
            _undo.RemoveLast();
        }

        var pagesDone = changed.Count == 1 ? "1 page" : $"{changed.Count:N0} pages";
        // A failure message takes priority. A stop part-way still reports the pages that were
        // finished, since those changes stay.
        StatusText.Text = failure ?? (changed.Count == 0
            ? (cancel.IsCancellationRequested ? "Stopped. No page was made searchable."
                : "No words were found on the scanned pages. They may be pictures without text, or too faint to read.")
            : (cancel.IsCancellationRequested ? "Stopped. " : "") + $"Made {pagesDone} searchable ({words:N0} words). Save to keep it; Undo takes it back.");
    }
}
