using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using NorroNix.Engine;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace NorroNix.App;

/// <summary>
/// The editor window: the viewer plus the Edit, Fill &amp; Sign, Comments, Organize, Prepare form and Accessibility controls.
/// </summary>
public partial class MainWindow : Window
{
	/// <summary>
	/// Adds one form field on the page it was drawn on. The dialog that asks for its name and whether it must be filled in is the longest step, and a PDF can close while it is open, so the answer is taken first and the document is checked again afterwards; a field added to the wrong file would be worse than one not added at all.
	/// </summary>
	private async Task AddFieldAsync(int pageIndex, PageRect box)
	{
		var document = _document;
		var kind = _prepareKind;
		// The default name counts the fields already there, so a form with 2 fields suggests
		// "Field 3"; a signature always starts as "Signature".
		var name = kind switch { NewFieldKind.Checkbox => "Tick box " + ((document?.GetFormFields().Count ?? 0) + 1), NewFieldKind.Signature => "Signature", _ => "Field " + ((document?.GetFormFields().Count ?? 0) + 1) };
		var answer = document == null ? null : await Dialogs.NewFieldDialog.AskAsync(this, kind, name);
		// The document and the tool kind are read before the dialog awaits, so the answer applies
		// to the PDF and kind that were current when the box was drawn; BeforeEdit runs only after
		// these checks so nothing is recorded for a field that is abandoned.
		if (answer == null || !ReferenceEquals(_document, document) || !BeforeEdit())
		{
			return;
		}
		var error = document.AddFormFields(new[] { new NewFormField(pageIndex, box, kind, answer.Value.Label, answer.Value.Required) });
		if (error != null)
		{
			// BeforeEdit recorded an undo step; it is dropped here so Undo doesn't restore a state
			// for a field that was never added.
			_undo.RemoveLast();
			await Dialogs.Dialog.ShowMessageAsync(this, "Field not added", error);
			return;
		}
		RebuildDocumentViews(_currentPage);
		SelectPrepareKind(kind);
		ShowPreparedFields();
		StatusText.Text = "Added \"" + answer.Value.Label + "\". Save to keep the form; Undo takes the field away.";
	}

	private void InitializePrinting() => PrintButton.Click += async (_, _) => await PrintAsync();

	/// <summary>
	/// Prints the open PDF through a Windows printer driver. Nothing is saved to the file.
	/// </summary>
	private async Task PrintAsync()
	{
		// The flag stops a second print starting while one is running; it is cleared in finally
		// even if printing fails.
		if (_document is not { } document || _printing)
		{
			return;
		}
		var choice = Printing.WindowsPrinter.Ask(TryGetPlatformHandle()?.Handle ?? IntPtr.Zero, document.PageCount, _currentPage);
		if (choice == null)
		{
			return;
		}
		_printing = true;
		using var cancel = new CancellationTokenSource();
		var total = choice.Pages.Count;
		ShowProgress("Printing page 1 of " + total.ToString("N0") + "…", 0, cancel.Cancel);
		var progress = new Progress<int>(done =>
		{
			// After Cancel, late progress reports are ignored so they don't redraw the bar over
			// the cancellation.
			if (!cancel.IsCancellationRequested)
			{
				// done counts finished pages, so the label shows the next page, capped at the
				// total once all are sent.
				ShowProgress("Printing page " + Math.Min(done + 1, total).ToString("N0") + " of " + total.ToString("N0") + "…", 100.0 * done / total, cancel.Cancel);
			}
		});
		try
		{
			var (sent, error) = await Printing.WindowsPrinter.PrintAsync(document, choice, Path.GetFileName(_documentPath) ?? "NorroNix", progress, cancel.Token);
			// An error from the printer wins over the cancelled or sent messages.
			StatusText.Text = error
	?? (cancel.IsCancellationRequested
		? "Printing cancelled after " + sent.ToString("N0") + " of " + total.ToString("N0") + " pages."
		: "Sent " + sent.ToString("N0") + " page" + (sent == 1 ? "" : "s") + " to " + choice.Settings.PrinterName + ".");
		}
		finally
		{
			HideProgress();
			_printing = false;
		}
	}
	/// <summary>
	/// Writes a password-protected copy of what is open under a new name, and leaves the open file as it was. A PDF that is already protected is offered a copy without its password instead.
	/// </summary>
	private async Task ProtectAsync()
	{
		if (_document is not { } document || !await LicenseAllowsChangesAsync("protect a PDF"))
		{
			return;
		}
		var name = Path.GetFileNameWithoutExtension(_documentPath) ?? "Document";
		if (document.IsPasswordProtected)
		{
			await OfferToRemovePasswordAsync(document, name);
			return;
		}
		if (await Dialogs.ProtectDialog.AskAsync(this, Path.GetFileName(_documentPath) ?? "this PDF") is not { } password)
		{
			return;
		}
		// The password dialog is awaited, so the document is checked again before encrypting it.
		if (!ReferenceEquals(_document, document))
		{
			return;
		}
		ShowProgress("Encrypting a protected copy…", 30, null);
		// The fallback result is used if the background work can't report back, so the message
		// then says the PDF was closed.
		var (bytes, error) = await InBackground(() => document.ProtectedCopy(password), (bytes: null as byte[], error: "The PDF was closed."));
		HideProgress();
		if (bytes == null)
		{
			await Dialogs.Dialog.ShowMessageAsync(this, "Not protected", error ?? "NorroNix couldn't protect this PDF.");
			return;
		}
		var path = await PickSavePathAsync("Save the protected copy", name + " (protected).pdf");
		if (path is null)
		{
			StatusText.Text = "Not saved. This PDF hasn't changed.";
			return;
		}
		StatusText.Text = await Task.Run(() => NorroNix.Engine.Storage.AtomicFile.TryWrite(path, bytes))
? "Saved a password-protected copy as " + Path.GetFileName(path) + ". It asks for the password before it opens. This PDF hasn't changed."
: "NorroNix couldn't save " + Path.GetFileName(path) + ". The folder may be read-only or full.";
	}

	/// <summary>
	/// Asks where to save a copy. Choosing the open file itself is refused, so the original is kept.
	/// </summary>
	private async Task<string?> PickSavePathAsync(string title, string suggestedName)
	{
		var saved = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
		{
			Title = title,
			SuggestedFileName = suggestedName,
			SuggestedStartLocation = await StartFolderAsync(),
			DefaultExtension = "pdf",
			FileTypeChoices = new[] { new FilePickerFileType("PDF document") { Patterns = new[] { "*.pdf" } } },
			ShowOverwritePrompt = true
		});
		var path = saved is not null ? saved.TryGetLocalPath() : null;
		// Paths are compared fully resolved and case-insensitively, so a different spelling of the
		// open file is still refused; a cancelled picker returns null without a message. With no
		// open file there is nothing to refuse.
		if (path is null || _documentPath is not null && string.Equals(Path.GetFullPath(path), Path.GetFullPath(_documentPath), StringComparison.OrdinalIgnoreCase))
		{
			if (saved is not null)
			{
				await Dialogs.Dialog.ShowMessageAsync(this, "Choose another name", "That's the PDF that's open. Save the copy under a different name, so the original is kept.");
			}
			return null;
		}
		return path;
	}
	// Mark words or areas for removal, review the list, then apply.
	private enum RedactTool { Area, Text }
	/// <summary>
	/// Wires the strip's buttons once.
	/// </summary>
	private void InitializeRedact()
	{
		RedactAreaButton.Click += (_, _) => SelectRedactTool(RedactTool.Area);
		RedactTextButton.Click += (_, _) => SelectRedactTool(RedactTool.Text);
		RedactFindButton.Click += (_, _) => Fire(FindAndMarkAsync());
		RedactApplyButton.Click += (_, _) => Fire(ApplyRedactionsAsync());
		RedactDoneButton.Click += (_, _) => ExitRedact();
	}
	/// <summary>
	/// Starts marking, after leaving every other mode.
	/// </summary>
	private async Task EnterRedactAsync()
	{
		if (_document == null || !await LicenseAllowsChangesAsync("redact"))
		{
			return;
		}
		ExitEditText();
		ExitOrganize();
		ExitComments();
		ExitPrepareForm();
		ExitCompare();
		ExitAccessibility();
		ShowFillSign(false);
		EndPlacement();
		_redacting = true;
		RedactBar.IsVisible = true;
		RedactPanel.IsVisible = true;
		// The side column is opened to hold the marks list.
		ViewerGrid.ColumnDefinitions[2].Width = new GridLength(FillSignWidth);
		SelectRedactTool(_redactTool);
		ShowRedactMarks();
	}

	private void ExitRedact()
	{
		if (!_redacting)
		{
			return;
		}
		_redacting = false;
		// A half-dragged box is dropped with the rest; the marks already made are kept until applied or until the PDF closes.
		_redactDragStart = null;
		RedactBar.IsVisible = false;
		RedactPanel.IsVisible = false;
		if (!FillSignPanel.IsVisible && !EditPanel.IsVisible && !CommentsPanel.IsVisible)
		{
			// The side column is collapsed only when no other panel still uses it.
			ViewerGrid.ColumnDefinitions[2].Width = new GridLength(0);
		}
		foreach (var page in _pages)
		{
			// Only the drawing is cleared; the marks stay in the list until applied or the PDF
			// closes.
			page.SetRedactionMarks(Array.Empty<PageRect>(), null);
			page.Overlay.Cursor = new Cursor(StandardCursorType.Ibeam);
		}
		StatusText.Text = "Left Redact." + (_redactMarks.Count > 0 ? " The " + _redactMarks.Count.ToString("N0") + " marked area" + (_redactMarks.Count == 1 ? " is" : "s are") + " kept until you apply them or close the PDF; nothing has been blacked out yet." : "");
	}

	private void SelectRedactTool(RedactTool tool)
	{
		_redactTool = tool;
		RedactAreaButton.IsChecked = tool == RedactTool.Area;
		RedactTextButton.IsChecked = tool == RedactTool.Text;
		RedactHint.Text = tool == RedactTool.Area ? "Drag a box over anything to mark it." : "Select words to mark them.";
		var cursor = new Cursor(tool == RedactTool.Area ? StandardCursorType.Cross : StandardCursorType.Ibeam);
		foreach (var page in _pages)
		{
			page.Overlay.Cursor = cursor;
		}
		// Switching to the text tool with words already selected marks them at once.
		if (tool == RedactTool.Text && _selection != null)
		{
			MarkSelection();
		}
	}

	private bool HandleRedactPressed(PageView page, PointerPressedEventArgs e)
	{
		if (!_redacting || _redactTool != RedactTool.Area || !e.GetCurrentPoint(page.Overlay).Properties.IsLeftButtonPressed)
		{
			return false;
		}
		var (x, y) = page.ToPageFraction(e.GetPosition(page.Overlay));
		_redactDragStart = (page, x, y);
		e.Pointer.Capture(page.Overlay);
		e.Handled = true;
		return true;
	}

	private bool HandleRedactMoved(PageView page, PointerEventArgs e)
	{
		// Moves only draw while a drag started on this same page; a pointer passing over another
		// page is ignored.
		if (_redactDragStart is not var (start, sx, sy) || start != page)
		{
			return false;
		}
		var (x, y) = page.ToPageFraction(e.GetPosition(page.Overlay));
		// The preview shows the marks already on this page plus the box being dragged, which is
		// not stored until release.
		page.SetRedactionMarks(MarksOn(page.Index), Between(sx, sy, x, y));
		return true;
	}

	private void HandleRedactReleased(PageView page, PointerReleasedEventArgs e)
	{
		if (!_redacting)
		{
			return;
		}
		if (_redactDragStart is var (start, sx, sy) && start == page)
		{
			_redactDragStart = null;
			var (x, y) = page.ToPageFraction(e.GetPosition(page.Overlay));
			var box = Between(sx, sy, x, y);
			// A box must be more than 3 points wide and tall on the page; a click or tiny twitch
			// gives a near-zero box, which is discarded and the live preview redrawn without it.
			if (box.Width * page.WidthPoints > 3 && box.Height * page.HeightPoints > 3)
			{
				AddMarks(new[] { new RedactionMark(page.Index, box) });
			}
			else
			{
				ShowRedactMarks();
			}
			return;
		}
		// A release without a drag while the text tool is chosen marks the selected words.
		if (_redactTool == RedactTool.Text)
		{
			MarkSelection();
		}
	}

	/// <summary>
	/// Normalises a drag in any direction, so dragging up and left still gives Left below Right and
	/// Top below Bottom.
	/// </summary>
	private static PageRect Between(double x1, double y1, double x2, double y2) => new(Math.Min(x1, x2), Math.Min(y1, y2), Math.Max(x1, x2), Math.Max(y1, y2));

	/// <summary>
	/// Marks the words chosen with the select tool, each box padded a touch.
	/// </summary>
	private void MarkSelection()
	{
		if (_selection is not var (page, text, a, b))
		{
			return;
		}
		// The selection can run backwards, so its ends are ordered before asking for the
		// rectangles between them.
		var first = Math.Min(a, b);
		var last = Math.Max(a, b);
		var rects = text.RectsBetween(first, last);
		// The selection is cleared before adding, so a later release does not mark the same words
		// twice.
		ClearSelection();
		AddMarks(rects.Select(r => new RedactionMark(page.Index, Padded(r))).ToList());
	}
	/// <summary>
	/// Searches the whole document for one phrase and marks every place it appears, by its own word boxes, on every page. The list then shows what was marked so a wrong match can be removed before anything is written.
	/// </summary>
	private async Task FindAndMarkAsync()
	{
		if (_document is not { } document)
		{
			return;
		}
		var response = await Dialogs.TextPromptDialog.AskAsync(this, "Find and mark", "Every place this appears is marked for redaction, on every page. For example a name, an account number or an email address.", "", false);
		// A closed or swapped document while the prompt was open ends the search rather than
		// marking the wrong file.
		if (string.IsNullOrWhiteSpace(response) || !ReferenceEquals(_document, document))
		{
			return;
		}
		ShowProgress("Finding \"" + response.Trim() + "\"…", 50, null);
		var matches = await InBackground(() => document.Find(response.Trim()), Array.Empty<TextMatch>());
		HideProgress();
		if (matches.Count == 0)
		{
			StatusText.Text = "\"" + response.Trim() + "\" wasn't found as text. Scanned pages can't be searched until they're made searchable (Scan & OCR); mark them by area instead.";
			return;
		}
		// One match can span several word boxes, for example across a line break, and each box
		// becomes its own mark; the status counts matches, not boxes.
		AddMarks(matches.SelectMany(m => m.Rects.Select(r => new RedactionMark(m.PageIndex, Padded(r)))).ToList());
		StatusText.Text = "Marked " + matches.Count.ToString("N0") + " place" + (matches.Count == 1 ? "" : "s") + " where \"" + response.Trim() + "\" appears. Check them in the list, then Apply redactions.";
	}
	/// <summary>
	/// Widens a box a touch, so font metrics that are a little off never leave a sliver of the text uncovered at its edge.
	/// </summary>
	private static PageRect Padded(PageRect r) => new(Math.Max(0, r.Left - 0.002), Math.Max(0, r.Top - 0.002), Math.Min(1, r.Right + 0.002), Math.Min(1, r.Bottom + 0.002));

	private void AddMarks(IReadOnlyList<RedactionMark> marks)
	{
		// Empty boxes are skipped so the list never holds marks that cover nothing.
		_redactMarks.AddRange(marks.Where(m => !m.Box.IsEmpty));
		ShowRedactMarks();
	}
	/// <summary>
	/// Clears the pending marks when the pages themselves change underneath them, and returns a sentence that says so.
	/// </summary>
	private string ForgetRedactMarksAfterPageChange()
	{
		if (_redactMarks.Count == 0)
		{
			return "";
		}
		var count = _redactMarks.Count;
		// Marks are positions on pages, so after pages move they would cover the wrong areas and
		// are dropped.
		_redactMarks.Clear();
		ShowRedactMarks();
		return " The " + count.ToString("N0") + " area" + (count == 1 ? "" : "s") + " marked for redaction " + (count == 1 ? "was" : "were") + " unmarked because the pages changed; mark " + (count == 1 ? "it" : "them") + " again.";
	}

	private IReadOnlyList<PageRect> MarksOn(int pageIndex) => _redactMarks.Where(m => m.PageIndex == pageIndex).Select(m => m.Box).ToList();
}
