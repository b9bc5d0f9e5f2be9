using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using NorroNix.App.Dialogs;
using NorroNix.App.Storage;
using NorroNix.Engine;
using NorroNix.Engine.Compare;

namespace NorroNix.App;

public partial class MainWindow
{
	// --- Compare two PDFs ---------------------------------------------

	/// <summary>What a kind of change is drawn in, and its label.</summary>
	private static (Color Color, bool Solid, string Label) Look(ChangeKind kind) => kind switch
	{
		ChangeKind.Added => (Color.Parse("#00bb7f"), false, "Added"),
		ChangeKind.Removed => (Color.Parse("#e0343d"), false, "Removed"),
		ChangeKind.Reworded => (Color.Parse("#dd7400"), false, "Reworded"),
		ChangeKind.LooksDifferent => (Color.Parse("#006fb9"), true, "Looks different"),
		ChangeKind.PageAdded => (Color.Parse("#00bb7f"), true, "Page added"),
		_ => (Color.Parse("#e0343d"), true, "Page removed"),
	};

	/// <summary>Put two PDFs next to each other and find the differences.
	/// The open file is offered as the newer of the two; both are chosen
	/// in a dialog.</summary>
	private async Task CompareAsync()
	{
		var newer = _document is not null ? _documentPath : null;
		var choice = await CompareDialog.AskAsync(this, newer, await StartFolderAsync());
		if (choice is null) return;

		// Make sure the newer of the two is the open document itself:
		// its pages are where ours are, so a difference on the list
		// scrolls the right one into view.
		if (!string.Equals(_documentPath, choice.NewerPath, StringComparison.OrdinalIgnoreCase) || _document is null)
		{
			if (!await ConfirmDiscardAsync("comparing")) return;
			await OpenPathAsync(choice.NewerPath);
			// Opening can fail or land on another file; then there is nothing to compare.
			if (_document is null || !string.Equals(_documentPath, choice.NewerPath, StringComparison.OrdinalIgnoreCase)) return;
		}
		else if (_document.IsModified
			&& await Dialogs.Dialog.AskAsync(this, "Compare with your changes?",
				"This PDF has changes you haven't saved. The comparison uses it as it is now, changes included.", "Compare", "Cancel") != "Compare")
			return;

		var newerDocument = _document;
		ShowProgress("Opening " + Path.GetFileName(choice.OlderPath) + "…", 5);
		using var older = await OpenSourceAsync(choice.OlderPath);
		// The older file is read only for the comparison and is disposed when this method ends.
		if (older is null || !ReferenceEquals(_document, newerDocument)) { HideProgress(); return; }

		using var cancel = new CancellationTokenSource();
		var started = DateTime.UtcNow;
		var pages = Math.Max(older.PageCount, newerDocument.PageCount);

		void Report(double fraction) => ShowProgress("Comparing the two documents…",
			100 * Math.Max(fraction, Math.Min(0.9, (DateTime.UtcNow - started).TotalSeconds / (1 + pages * 0.06))),
			() => cancel.Cancel());

		Report(0);
		var progress = new Progress<double>(Report);

		CompareResult? result;
		try
		{
			result = await InBackground(() => Comparer.Compare(older, newerDocument, progress, cancel.Token));
		}
		catch (OperationCanceledException)
		{
			HideProgress();
			StatusText.Text = "Comparison cancelled.";
			return;
		}
		HideProgress();
		// A comparison is dropped when another document was opened while it ran.
		if (result is null || !ReferenceEquals(_document, newerDocument)) return;

		// One panel at a time over the document: the work modes switch off.
		ExitEditText();
		ExitOrganize();
		ExitComments();
		ExitRedact();
		ExitPrepareForm();
		ExitAccessibility();
		ShowFillSign(false);
		EndPlacement();

		ShowView(DocumentView);
		_comparison = result;
		_comparedOlder = choice.OlderPath;
		_currentChange = -1;
		ComparePanel.IsVisible = true;
		// Column 2 holds the side panels; the compare panel takes the same width as Fill & Sign.
		ViewerGrid.ColumnDefinitions[2].Width = new(FillSignWidth);
		ShowCompareMarks();
		BuildComparePanel();

		StatusText.Text = "Compared with " + Path.GetFileName(choice.OlderPath) + ": " + result.Summary;
		if (result.Changes.Count > 0) SelectChange(0);
	}

	private void ExitCompare()
	{
		if (_comparison is null) return;
		_comparison = null;
		_comparedOlder = null;
		_currentChange = -1;
		ComparePanel.IsVisible = false;
		// The side column is collapsed only when none of the other side panels is still showing.
		if (!FillSignPanel.IsVisible && !EditPanel.IsVisible && !CommentsPanel.IsVisible && !RedactPanel.IsVisible)
			ViewerGrid.ColumnDefinitions[2].Width = new(0);
		foreach (var page in _pages)
			page.SetCompareMarks([], []);
	}

	/// <summary>Marks every difference of the page (in its change's
	/// colour); the selected change's areas are passed along too when
	/// it's on this page.</summary>
	private void ShowCompareMarks()
	{
		if (_comparison is null) return;
		// A change index out of range, such as -1 after a fresh comparison, leaves nothing
		// selected.
		var selected = _currentChange >= 0 && _currentChange < _comparison.Changes.Count ? _comparison.Changes[_currentChange] : null;
		foreach (var page in _pages)
		{
			// Only changes located on the newer document's pages are marked, since only those
			// pages are shown.
			var marks = _comparison.Changes.Where(c => c.NewPage == page.Index)
				.SelectMany(c => c.NewRects.Select(r => (r, Look(c.Kind).Color, Look(c.Kind).Solid))).ToList();
			page.SetCompareMarks(marks, selected?.NewPage == page.Index ? selected.NewRects : []);
		}
	}

	/// <summary>Moves to one difference: the page it's on comes up, and
	/// the marks and the list are shown again.</summary>
	private void SelectChange(int index)
	{
		if (_comparison is not { Changes: { Count: > 0 } changes }) return;
		// The index is clamped, so stepping past either end stays on the first or last difference.
		_currentChange = Math.Clamp(index, 0, changes.Count - 1);
		var change = changes[_currentChange];
		GoToPage(change.NewPage);
		ShowCompareMarks();
		BuildComparePanel();
		StatusText.Text = $"Difference {_currentChange + 1:N0} of {changes.Count:N0}: {Describe(change)}";
	}
}
