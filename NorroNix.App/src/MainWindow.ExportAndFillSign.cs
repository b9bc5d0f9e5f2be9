/*
 * Exports the open PDF as text, a Word file or one picture per page, and builds the Fill & Sign
 * side panel from the document's signatures and form fields. Fire runs a hand-started command and,
 * if it faults, logs the error and reports it on the UI thread. ExportAsync asks for the pages and
 * format, then hands off to the text or picture path. Each path keeps the document it began with
 * and compares it with _document after its pickers, stopping if another PDF has replaced it. The
 * Fill & Sign toggle drives ShowFillSign, which closes the other side modes, sizes the panel's
 * grid column and rebuilds the panel's contents.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Automation;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using Avalonia.Threading;
using Avalonia.VisualTree;
using NorroNix.App.Dialogs;
using NorroNix.App.Icons;
using NorroNix.App.Storage;
using NorroNix.Engine;
using NorroNix.Engine.Export;
using NorroNix.Engine.Storage;

namespace NorroNix.App
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Runs a long-running command someone asked for by hand. A failure here would otherwise
        /// vanish without a word while what they'd asked for never happened, so log it and report
        /// it where they'll see it.
        /// </summary>
        private void Fire(Task work)
            => _ = work.ContinueWith(failed =>
            {
                // The continuation only runs when the task faulted, so Exception is set;
                // GetBaseException unwraps the AggregateException to the error that was actually
                // thrown.
                var error = failed.Exception!.GetBaseException();
                ErrorLog.Write("A command failed", error);
                // The continuation runs on the thread pool, so the report is posted back to the UI
                // thread before any control is touched.
                Dispatcher.UIThread.Post(() => ReportError(error));
            }, CancellationToken.None, TaskContinuationOptions.OnlyOnFaulted,
               TaskScheduler.Default);

        internal void ReportError(Exception error)
        {
            // The failed command may have left a progress bar showing, so it is hidden before the
            // message goes up.
            HideProgress();
            StatusText.Text =
                $"Something went wrong ({error.GetType().Name}: {Short(error.Message)}). " +
                $"Your PDF is still open and nothing was lost. The details are in {ErrorLog.CurrentPath}.";
        }

        /// <summary>
        /// Messages over 160 characters are cut to their first 157 plus an ellipsis. A
        /// 200-character message therefore becomes 158 characters.
        /// </summary>
        private static string Short(string message)
            => message.Length > 160 ? message[..157] + "…" : message;

        // --------------------------------------------------------------- export

        /// <summary>
        /// Writes some or all of the open PDF out as its text, as a Word document, or as one
        /// picture per page into a folder on this computer. Exporting only copies what the
        /// selected pages already say - it never changes the PDF.
        /// </summary>
        private async Task ExportAsync()
        {
            var document = _document;
            // The document is captured before the first await, so later checks can tell whether
            // the PDF was closed or replaced while a dialog was open.
            if (document is null || !await LicenseAllowsChangesAsync("export")) return;
            var choice = await ExportDialog.AskAsync(this, document.PageCount);
            // If a different PDF is open by the time the dialog closes, the export is dropped
            // rather than run against the wrong file.
            if (choice is null || _document != document) return;
            // If there is no path to take a name from, the suggested file names begin with
            // "Document".
            var baseName = Path.GetFileNameWithoutExtension(_documentPath) ?? "Document";
            if (choice.IsPictures)
                await ExportPicturesAsync(document, choice, baseName);
            else
                await ExportTextAsync(document, choice, baseName);
        }

        private async Task ExportTextAsync(PdfDocument document, ExportChoice choice,
            string baseName)
        {
            var word = choice.Format == ExportFormat.Word;
            var file = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
            {
                Title = word ? "Save as a Word document" : "Save as text",
                SuggestedStartLocation = await StartFolderAsync(),
                SuggestedFileName = baseName + choice.Extension,
                DefaultExtension = choice.Extension.TrimStart('.'),
                FileTypeChoices = new[]
                {
                    word
                        ? new FilePickerFileType("Word document") { Patterns = new[] { "*.docx" } }
                        : new FilePickerFileType("Text file") { Patterns = new[] { "*.txt" } }
                },
                ShowOverwritePrompt = true
            });
            // The path is null when the picker was dismissed or the chosen item has no local path,
            // and the export stops quietly.
            var path = file?.TryGetLocalPath();
            if (path is null || _document != document) return;
            using var cancel = new System.Threading.CancellationTokenSource();
            var total = choice.Pages.Count;
            // The Progress instance is created on the UI thread, so its callback runs there. With
            // 3 of 12 pages done it shows "Reading page 3 of 12…" at 25%.
            var progress = new Progress<int>(done => ShowProgress(
                $"Reading page {done:N0} of {total:N0}…", 100.0 * done / total, cancel.Cancel));
            // The first message goes up at once, because the first progress report only comes
            // after a page has been read.
            ShowProgress($"Reading page 1 of {total:N0}…", 0, cancel.Cancel);
            string? failure = null;
            byte[]? bytes = null;
            try
            {
                // For text, the UTF-8 byte-order mark is put in front of the encoded text. The
                // Word path produces the whole file as bytes.
                bytes = await InBackground(() => word
                    ? PdfExport.Word(document, choice.Pages, progress, cancel.Token)
                        : Encoding.UTF8.GetPreamble().Concat(Encoding.UTF8.GetBytes(
                            PdfExport.Text(document, choice.Pages, progress, cancel.Token))).ToArray());
                // A null result is reported as the PDF having been closed during the export.
                if (bytes is null)
                    failure = "The PDF was closed while it was being exported.";
                else if (!await Task.Run(() => AtomicFile.TryWrite(path, bytes)))
                    failure = $"NorroNix couldn't save {Path.GetFileName(path)}. The folder may be read-only or full.";
            }
            catch (OperationCanceledException)
            {
                // They pressed Cancel. Nothing was written.
                HideProgress();
                // This returns early because the progress bar is already hidden and a cancel needs
                // no dialog.
                StatusText.Text = "Export cancelled. Nothing was saved.";
                return;
            }
            catch (InvalidOperationException error)
            {
                // An InvalidOperationException's message is shown to the user as it stands.
                failure = error.Message;
            }
            HideProgress();
            if (failure is not null)
            {
                await Dialog.ShowMessageAsync(this, "The export stopped", failure);
                return;
            }
            // A single page reads "1 page"; 40 pages read "40 pages".
            StatusText.Text = $"Exported {(total == 1 ? "1 page" : $"{total:N0} pages")} to {path}. "
                + "This PDF hasn't changed.";
        }

        private async Task ExportPicturesAsync(PdfDocument document, ExportChoice choice,
            string baseName)
        {
            var folders = await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
            {
                Title = "Choose the folder for the pictures",
                SuggestedStartLocation = await StartFolderAsync(),
                AllowMultiple = false
            });
            // An empty list means the folder picker was dismissed.
            var folder = folders.Count == 0 ? null : folders[0].TryGetLocalPath();
            if (folder is null || _document != document) return;
            using var cancel = new System.Threading.CancellationTokenSource();
            var total = choice.Pages.Count;
            var written = new List<string>();
            string? failure = null;
            // Page numbers in the choice start at zero, so names and messages add one.
            foreach (var page in choice.Pages)
            {
                // Cancel is only checked between pages. A picture that is already being drawn when
                // Cancel is pressed is still written and counted.
                if (cancel.IsCancellationRequested) break;
                // The file path is built from the folder, the base name, a "page N" label and the
                // chosen extension.
                var path = PageRanges.FreePath(folder, baseName,
                    $"page {page + 1}", choice.Extension);
                // The percentage counts pictures already written. With 2 of 8 saved it shows
                // "Saving picture 3 of 8" at 25%.
                ShowProgress(
                    $"Saving picture {written.Count + 1:N0} of {total:N0}: {Path.GetFileName(path)}",
                    100.0 * written.Count / total, cancel.Cancel);
                // Each picture is drawn and written on its own, so the pages don't all have to
                // fit in memory at once.
                var bytes = await InBackground(() => PagePicture(document, page, choice));
                // The closed-document check comes before the null check, so a missing picture
                // caused by closing the PDF is reported as a closed PDF.
                if (_document != document)
                {
                    failure = "The PDF was closed while it was being exported.";
                    break;
                }
                if (bytes is null)
                {
                    failure = $"Page {page + 1} couldn't be drawn at that quality. Try a lower picture quality.";
                    break;
                }
                // Pictures written before a failure stay in the folder; the messages below say how
                // many.
                if (!await Task.Run(() => AtomicFile.TryWrite(path, bytes)))
                {
                    failure = $"NorroNix couldn't save {Path.GetFileName(path)}. "
                        + "The folder may be read-only or full.";
                    break;
                }
                written.Add(path);
            }
            HideProgress();
            // One picture reads "1 picture"; 12 read "12 pictures".
            var made = written.Count == 1 ? "1 picture" : $"{written.Count:N0} pictures";
            if (failure is not null)
                await Dialog.ShowMessageAsync(this, "The export stopped",
                    $"{failure} {made} of {total:N0} were saved in {folder} before it stopped.");
            // Cancel takes precedence. After a failure that is not a cancel, the status text is
            // left alone because the dialog has already explained what happened.
            StatusText.Text = cancel.IsCancellationRequested
                ? $"Export cancelled. {made} of {total:N0} were saved in {folder}."
                : failure is null
                    ? $"Saved {made} in {folder}. This PDF hasn't changed."
                    : StatusText.Text;
        }

        /// <summary>Draws one page and encodes it as a PNG or JPEG at the dialog's size.</summary>
        internal static byte[]? PagePicture(PdfDocument document, int pageIndex, ExportChoice choice)
        {
            // A width of zero or less skips rendering and yields null, as does a page that
            // RenderPage can't draw.
            var width = PdfExport.WidthForDpi(document, pageIndex, choice.Dpi);
            var page = width <= 0 ? null : document.RenderPage(pageIndex, width);
            if (page is null) return null;
            // PNG output is passed the DPI; JPEG output is encoded at quality 88.
            return choice.Format == ExportFormat.Png
                ? PdfExport.Png(page, choice.Dpi)
                : Imaging.Jpeg(page, false, 88);
        }

        // ------------------------------------------------------- fill & sign

        private void InitializeFillSign()
        {
            // The toggle is the single trigger, so the panel opens and closes through ShowFillSign
            // whichever way the toggle changes.
            FillSignToggle.IsCheckedChanged += (_, _) => ShowFillSign(FillSignToggle.IsChecked == true);
            PlacementCancelButton.Click += (_, _) => EndPlacement("Cancelled.");
        }

        private void ShowFillSign(bool show)
        {
            // Opening Fill & Sign leaves text editing and closes the other side modes first, so
            // only one of them is active at a time.
            if (show && _editingText) ExitEditText();
            if (show)
            {
                ExitComments();
                ExitRedact();
                ExitPrepareForm();
                ExitCompare();
                ExitAccessibility();
            }
            // If the toggle doesn't match yet, setting it raises IsCheckedChanged, which calls
            // this method again with the two in step. Returning here stops the panel work from
            // running twice.
            if (FillSignToggle.IsChecked != show)
            {
                FillSignToggle.IsChecked = show;
                return;
            }
            FillSignPanel.IsVisible = show;
            // Column 2 of the viewer grid holds the panel; a width of zero hides it.
            ViewerGrid.ColumnDefinitions[2].Width = show
                ? new GridLength(FillSignWidth)
                : new GridLength(0);
            // The panel is rebuilt every time it opens, so it matches the current document.
            // Closing it ends any placement in progress without a message.
            if (show) BuildFillSignPanel();
            else EndPlacement(null);

            ShowFieldOutlines();
        }

        private void BuildFillSignPanel()
        {
            // The old controls and editors are cleared before the no-document return, so a closed
            // PDF leaves no stale fields behind.
            FillSignContent.Children.Clear();
            _fieldEditors.Clear();
            if (_document is not { } document) return;

            // The fields are kept in _fields for the other Fill & Sign code.
            _fields = document.GetFormFields();
            var signatures = document.GetSignatures();
            if (signatures.Count > 0)
            {
                FillSignContent.Children.Add(SectionHeading("SIGNATURES IN THIS PDF"));
                foreach (var signature in signatures) FillSignContent.Children.Add(SignatureStatus(signature));
            }

            FillSignContent.Children.Add(SectionHeading("SIGN"));
            FillSignContent.Children.Add(PanelButton("signature", "Add my signature or initials…",
                true, async () => await AddSignatureAsync()));
            // Each saved signature row is given its position in the loaded list.
            foreach (var (signature, index) in SavedSignatures.Load().Select((s, i) => (s, i)))
                FillSignContent.Children.Add(SavedSignatureRow(signature, index));
            FillSignContent.Children.Add(PanelButton("badge-check", "Sign with a certificate…",
                false, async () => await SignWithCertificateAsync()));

            // Signature fields and fields of unknown kind are left out of the form list.
            var formFields = _fields.Where(f => f.Kind is not FormFieldKind.Signature and not FormFieldKind.Unknown).ToList();
            // Radio buttons that share a name count as one field. Three text fields plus four
            // radios named "Size" give "FORM (4 FIELDS)".
            FillSignContent.Children.Add(SectionHeading(formFields.Count == 0
                ? "FORM"
                : $"FORM ({formFields.Count(f => f.Kind != FormFieldKind.Radio) + formFields.Where(f => f.Kind == FormFieldKind.Radio).Select(f => f.Name).Distinct().Count()} FIELDS)"));
            if (formFields.Count == 0)
            {
                FillSignContent.Children.Add(PanelText(
                    "This PDF has no fillable fields. You can still add your signature anywhere."));
                ShowFieldOutlines();
                return;
            }
            var header = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            header.Children.Add(PanelButton("sparkles", "Fill with my details",
                false, async () => await FillWithMyDetailsAsync()));
            var edit = new Button { Content = "Edit my details", Classes = { "bar" }, FontSize = 14 };
            edit.Click += async (_, _) => await EditMyDetailsAsync();
            header.Children.Add(edit);
            FillSignContent.Children.Add(header);
            // Radios are grouped by name into one editor; any other field gets a key such as "0/5"
            // from its page and annotation index, so it stands alone.
            foreach (var group in formFields.GroupBy(f => f.Kind == FormFieldKind.Radio ? f.Name : $"{f.PageIndex}/{f.AnnotIndex}"))
                FillSignContent.Children.Add(FieldEditor(group.ToList()));
            FillSignContent.Children.Add(PanelButton("stamp", "Flatten the form…", false,
                async () => await FlattenAsync()));
            FillSignContent.Children.Add(PanelText(
                "Flattening makes the filled-in values a permanent part of the pages, so they look the "
                + "same everywhere and can't be changed."));
            ShowFieldOutlines();
        }

        private static TextBlock SectionHeading(string text)
            => new()
            {
                Text = text,
                Classes = { "label" },
                Margin = new Thickness(0, 14, 0, 2)
            };

        private TextBlock PanelText(string text)
            => new()
            {
                Text = text, TextWrapping = TextWrapping.Wrap, FontSize = 14,
                Foreground = Brush("Ink2Brush")
            };

        /// <summary>
        /// Primary buttons take the "primary" style; the others take "tool" with a one-pixel line
        /// border. The button's text is also set as its automation name, so screen readers announce
        /// it.
        /// </summary>
        private Button PanelButton(string icon, string text, bool primary, Func<Task> action)
        {
            var content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
            content.Children.Add(new IconView(icon, IconSize) { VerticalAlignment = VerticalAlignment.Center });
            content.Children.Add(new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center });
            var button = new Button
            {
                Content = content,
                Classes = { primary ? "primary" : "tool" },
                HorizontalAlignment = HorizontalAlignment.Stretch,
                FontSize = 16,
                Padding = new Thickness(14, 10)
            };
            if (!primary)
            {
                button.BorderBrush = Brush("LineBrush");
                button.BorderThickness = new Thickness(1);
            }
            AutomationProperties.SetName(button, text);
            button.Click += async (_, _) => await action();
            return button;
        }

        private Border SignatureStatus(SignatureInfo signature)
        {
            // Any state not listed here falls through to the "info" icon and the "can't be
            // checked" wording below.
            var (icon, color) = signature.State switch
            {
                SignatureState.Valid => ("badge-check", "#007956"),
                SignatureState.ValidButChangedSince => ("circle-alert", "#8a4b00"),
                SignatureState.Invalid => ("x", "#a8232b"),
                _ => ("info", "#3d5273")
            };
            var brush = new SolidColorBrush(Color.Parse(color));
            var text = signature.State switch
            {
                SignatureState.Valid => "Valid signature",
                SignatureState.ValidButChangedSince => "Valid, but the PDF changed after signing",
                SignatureState.Invalid => "Signature not valid",
                _ => "Signature can't be checked"
            };
            var panel = new StackPanel { Spacing = 3 };
            panel.Children.Add(new TextBlock
            {
                Text = text, FontWeight = FontWeight.SemiBold, Foreground = brush, FontSize = 15
            });
            panel.Children.Add(new TextBlock { Text = signature.Summary, TextWrapping = TextWrapping.Wrap, FontSize = 14 });
            // The signing time is optional and is shown in local time in the full date-and-time
            // format.
            if (signature.SignedAt is { } date)
                panel.Children.Add(new TextBlock
                {
                    Text = $"Signed {date.LocalDateTime:f}", FontSize = 13, Foreground = Brush("Ink2Brush")
                });

            // The icon sits in the Auto column and the text in the star column, so the text wraps
            // beside the icon.
            var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
            grid.Children.Add(new IconView(icon, 22)
            {
                Foreground = brush, Margin = new Thickness(0, 0, 10, 0), VerticalAlignment = VerticalAlignment.Top
            });
            Grid.SetColumn(panel, 1);
            grid.Children.Add(panel);
            return new Border
            {
                Child = grid, BorderBrush = brush, BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8), Padding = new Thickness(12, 10)
            };
        }
    }
}
