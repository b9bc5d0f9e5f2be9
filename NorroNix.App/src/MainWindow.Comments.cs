/*
 * Runs the window's comment mode: it picks a markup tool and colour, turns pointer presses, moves
 * and releases on a page into highlights, underlines, strike-outs, sticky notes or freehand
 * drawings, and lists the document's comments as cards with Go to, edit and delete buttons. A
 * drawing lives in _stroke and _strokePage from press to release. Each change calls BeforeEdit
 * first; if the document then refuses the change, the last _undo entry is removed. On success,
 * CommentAdded redraws the page and rebuilds the panel, and steps that await check that _document
 * is still the same object before touching it.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using NorroNix.App.Dialogs;
using NorroNix.App.Storage;
using NorroNix.Engine;

namespace NorroNix.App;

public partial class MainWindow
{
	// --- the comment tools -------------------------------------------

	private void SelectCommentTool(CommentTool tool)
	{
		_commentTool = tool;
		// Each toggle button mirrors whether it matches the tool, so only the chosen tool's button
		// stays checked.
		CommentHighlightButton.IsChecked = tool == CommentTool.Highlight;
		CommentUnderlineButton.IsChecked = tool == CommentTool.Underline;
		CommentStrikeButton.IsChecked = tool == CommentTool.StrikeOut;
		CommentNoteButton.IsChecked = tool == CommentTool.Note;
		CommentDrawButton.IsChecked = tool == CommentTool.Draw;
		CommentsHint.Text = tool switch
		{
			CommentTool.Note => "Click on the page where the note goes.",
			CommentTool.Draw => "Draw on the page with the mouse.",
			_ => "Select text to " + ToolVerb(tool) + " it.",
		};

		// The page cursor follows the tool: a cross for notes and
		// drawing, the ordinary I-beam everywhere else.
		var cursor = new Cursor(tool is CommentTool.Note or CommentTool.Draw
			? StandardCursorType.Cross : StandardCursorType.Ibeam);
		// Every page view gets the same cursor, so pages scrolled into view later already match.
		foreach (var page in _pages)
			page.Overlay.Cursor = cursor;

		// A selection in hand is marked up with the newly chosen kind.
		if (tool <= CommentTool.StrikeOut && _selection is not null) ApplyTextMarkup();
	}

	private void ShowCommentColors()
	{
		foreach (var button in CommentColors.Children.OfType<Button>())
		{
			// A button counts as chosen only when its Tag is an InkColor equal to the current
			// colour; the rest get a thinner white border.
			var chosen = button.Tag is InkColor color && color == _commentColor;
			button.BorderBrush = chosen ? Brush("NavyBrush") : Brushes.White;
			button.BorderThickness = new(chosen ? 3 : 2);
		}
	}

	/// <summary>
	/// Note and Draw fall through to "highlight", but SelectCommentTool shows its own hint for
	/// those two and never uses this verb for them.
	/// </summary>
	private static string ToolVerb(CommentTool tool) => tool switch
	{
		CommentTool.Underline => "underline",
		CommentTool.StrikeOut => "strike out",
		_ => "highlight",
	};

	// --- on the page -------------------------------------------------

	/// <summary>True when the comment tools took the press (the reading
	/// tools must not also take it).</summary>
	private bool HandleCommentPressed(PageView page, PointerPressedEventArgs e)
	{
		// Returning false hands the press to the reading tools when comment mode is off or the
		// left button isn't the one pressed.
		if (!_commenting || !e.GetCurrentPoint(page.Overlay).Properties.IsLeftButtonPressed) return false;
		// Positions are stored as fractions of the page, not as screen pixels, so they hold at any
		// zoom.
		var (x, y) = page.ToPageFraction(e.GetPosition(page.Overlay));

		switch (_commentTool)
		{
			case CommentTool.Note:
				e.Handled = true;
				// The note dialog runs without being awaited, so the press handler returns at
				// once.
				Fire(AddNoteAsync(page.Index, x, y));
				return true;

			case CommentTool.Draw:
				e.Handled = true;
				// A new stroke starts at the press point; capturing the pointer keeps moves and
				// the release arriving at this overlay even outside it.
				_stroke = [(x, y)];
				_strokePage = page;
				e.Pointer.Capture(page.Overlay);
				return true;

			default: return false; // text markup is a selection, not a drag
		}
	}

	private bool HandleCommentMoved(PageView page, PointerEventArgs e)
	{
		// Any move during a stroke on this page is swallowed (true), even when no point gets
		// added.
		if (_stroke is null || _strokePage != page) return false;
		var point = page.ToPageFraction(e.GetPosition(page.Overlay));
		var (lastX, lastY) = _stroke[^1];
		// A point is kept only if it is more than 0.0015 of the page away, counting across plus
		// down: a move of 0.0008 across and 0.0005 down sums to 0.0013 and is skipped. Past
		// MaxDrawingPoints, further points are dropped while the stroke goes on.
		if (System.Math.Abs(point.X - lastX) + System.Math.Abs(point.Y - lastY) > 0.0015 && _stroke.Count < PdfDocument.MaxDrawingPoints)
		{
			_stroke.Add(point);
			// The preview width turns DrawingWidth from page points into shown pixels: a page 612
			// points wide shown 918 pixels wide scales it by 1.5.
			page.SetInkPreview(_stroke, Color.FromRgb(_commentColor.R, _commentColor.G, _commentColor.B),
				DrawingWidth * page.ShownSize.Width / page.WidthPoints);
		}
		return true;
	}

	private void HandleCommentReleased(PageView page)
	{
		if (!_commenting) return;
		if (_stroke is not null && _strokePage == page)
		{
			// The stroke is kept before CancelStroke clears the fields and the preview.
			var stroke = _stroke;
			CancelStroke();
			// A stroke of one point, a click without moving, is dropped and makes no undo step.
			if (stroke.Count >= 2 && BeforeEdit())
			{
				if (_document!.AddDrawing(page.Index, [stroke], _commentColor, DrawingWidth, Author()))
					CommentAdded(page.Index, "Drawing added.");
				else
				{
					_undo.RemoveLast();
					StatusText.Text = "NorroNix couldn't add that drawing.";
				}
			}
			// Returning here keeps a drawing's release from also applying text markup.
			return;
		}
		// Highlight / underline / strike out take the selection in hand.
		if (_commentTool <= CommentTool.StrikeOut) ApplyTextMarkup();
	}

	private void CancelStroke()
	{
		_strokePage?.SetInkPreview(null, Colors.Transparent, 0);
		_stroke = null;
		_strokePage = null;
	}

	private void ApplyTextMarkup()
	{
		// Without a selection or an open document there is nothing to mark.
		if (_selection is not (var page, var pageText, var anchor, var caret) || _document is null) return;
		// A selection made backwards has its anchor after the caret, so the two are ordered first.
		var (from, to) = (Math.Min(anchor, caret), Math.Max(anchor, caret));
		var rects = pageText.RectsBetween(from, to);
		// A selection that is all whitespace, or covers no rectangles, is ignored.
		if (rects.Count == 0 || pageText.TextBetween(from, to).Trim().Length == 0) return;

		var kind = _commentTool switch
		{
			CommentTool.Underline => CommentKind.Underline,
			CommentTool.StrikeOut => CommentKind.StrikeOut,
			_ => CommentKind.Highlight,
		};

		// The selection is cleared before BeforeEdit, so it is gone even when BeforeEdit declines.
		ClearSelection();
		if (!BeforeEdit()) return;
		if (_document.AddTextMarkup(page.Index, kind, rects, _commentColor, null, Author()))
			CommentAdded(page.Index, kind switch
			{
				CommentKind.Underline => "Underlined.",
				CommentKind.StrikeOut => "Struck out.",
				_ => "Highlighted.",
			});
		else
		{
			_undo.RemoveLast();
			StatusText.Text = "NorroNix couldn't mark that text.";
		}
	}

	private async Task AddNoteAsync(int pageIndex, double x, double y)
	{
		var document = _document;
		var text = await TextPromptDialog.AskAsync(this, "Sticky note",
			"Type your note. It shows as a note icon on the page, and in the comment list.", multiline: true);
		if (string.IsNullOrWhiteSpace(text) || document is null || !ReferenceEquals(_document, document) || !BeforeEdit()) return;

		if (document.AddNote(pageIndex, x, y, text.Trim(), Author())) CommentAdded(pageIndex, "Sticky note added.");
		else
		{
			_undo.RemoveLast();
			StatusText.Text = "NorroNix couldn't add the note.";
		}
	}

	/// <summary>The changed page needs its drawing again, and the
	/// comments list is built anew.</summary>
	private void CommentAdded(int pageIndex, string what)
	{
		AfterEdit(pageIndex);
		StatusText.Text = what + " Remember to save.";
		Fire(BuildCommentsPanelAsync());
	}

	/// <summary>The person comments are signed with: the "my details"
	/// full name, if it's set.</summary>
	private static string? Author() => MyDetails.Load()?.FullName is { Length: > 0 } name ? name : null;

	// --- the panel ---------------------------------------------------

	private async Task BuildCommentsPanelAsync()
	{
		if (!_commenting || _document is not { } document) return;
		// Each build takes a new generation number; if another build starts during the background
		// read, this one's results are thrown away.
		var generation = ++_commentsGeneration;
		var comments = await InBackground(document.Comments, []);
		if (generation != _commentsGeneration || !ReferenceEquals(_document, document) || !_commenting) return;

		CommentsContent.Children.Clear();
		CommentsContent.Children.Add(new TextBlock
		{
			Text = comments.Count == 0 ? "COMMENTS" : $"COMMENTS ({comments.Count:N0})",
			FontSize = 12,
			FontWeight = FontWeight.ExtraBold,
			LetterSpacing = 1,
			Classes = { "secondary" },
		});

		if (comments.Count == 0)
		{
			CommentsContent.Children.Add(new TextBlock
			{
				Text = "No comments yet. Choose a tool above: select text to highlight it, click to add a sticky note, or draw.",
				TextWrapping = TextWrapping.Wrap,
				FontSize = 15,
				Classes = { "secondary" },
			});
			return;
		}

		// The card count is capped by MaxCommentCards; the rest are counted in one line.
		const int MaxCommentCards = 2000;
		foreach (var comment in comments.Take(MaxCommentCards))
			CommentsContent.Children.Add(CommentCard(document, comment));
		if (comments.Count > MaxCommentCards)
			CommentsContent.Children.Add(new TextBlock { Text = $"…and {comments.Count - MaxCommentCards:N0} more.", Classes = { "secondary" } });
	}

	private Border CommentCard(PdfDocument document, PageComment comment)
	{
		var stack = new StackPanel { Spacing = 6 };

		// The kind (in its colour) and the page.
		var header = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
		header.Children.Add(new Border
		{
			Width = 12,
			Height = 12,
			CornerRadius = new(6),
			Background = new SolidColorBrush(Color.FromRgb(comment.Color.R, comment.Color.G, comment.Color.B)),
			VerticalAlignment = VerticalAlignment.Center,
		});
		// PageIndex counts from zero, so the first page shows as page 1.
		header.Children.Add(new TextBlock { Text = $"{comment.KindName} · page {comment.PageIndex + 1}", FontWeight = FontWeight.SemiBold, FontSize = 15 });
		stack.Children.Add(header);

		// Who, and when changed.
		var meta = string.Join(" · ", new[] { comment.Author, ReadableDate(comment.Modified) }.Where(s => !string.IsNullOrWhiteSpace(s)));
		if (meta.Length > 0) stack.Children.Add(new TextBlock { Text = meta, FontSize = 13, Classes = { "secondary" } });

		if (comment.Text.Length > 0)
			stack.Children.Add(new TextBlock
			{
				Text = comment.Text,
				TextWrapping = TextWrapping.Wrap,
				FontSize = 15,
				MaxLines = 8,
				TextTrimming = TextTrimming.CharacterEllipsis,
			});

		var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
		var goTo = new Button { Content = "Go to", Classes = { "bar" } };
		goTo.Click += (_, _) => GoToPage(comment.PageIndex);
		// The label depends on whether the comment already has text.
		var edit = new Button { Content = comment.Text.Length > 0 ? "Edit note" : "Add a note", Classes = { "bar" } };
		edit.Click += (_, _) => Fire(EditCommentAsync(document, comment));
		var delete = new Button { Content = "Delete", Classes = { "bar" } };
		delete.Click += (_, _) => DeleteComment(document, comment);
		foreach (var button in new[] { goTo, edit, delete })
		{
			// Screen readers hear which comment a button acts on, as in "Delete (Highlight, page
			// 3)".
			Avalonia.Automation.AutomationProperties.SetName(button, $"{button.Content} ({comment.KindName}, page {comment.PageIndex + 1})");
			buttons.Children.Add(button);
		}
		stack.Children.Add(buttons);

		return new Border
		{
			Child = stack,
			Padding = new(12, 10),
			CornerRadius = new(10),
			BorderThickness = new(1),
			BorderBrush = Brush("LineBrush"),
			Background = Brush("GroundBrush"),
		};
	}

	private async Task EditCommentAsync(PdfDocument document, PageComment comment)
	{
		var text = await TextPromptDialog.AskAsync(this, comment.KindName,
			"The note that goes with this comment.", comment.Text, multiline: true);
		// A null answer means the dialog was cancelled; text identical to the old text makes no
		// edit.
		if (text is null || text == comment.Text || !ReferenceEquals(_document, document) || !BeforeEdit()) return;

		// A false result means the comment changed after the list was built, so the list is
		// rebuilt to show it as it is now.
		if (document.SetCommentText(comment, text.Trim())) CommentAdded(comment.PageIndex, "Note changed.");
		else
		{
			_undo.RemoveLast();   // nothing moved
			StatusText.Text = "That comment has changed since the list was made. Try again.";
			Fire(BuildCommentsPanelAsync());
		}
	}

	private void DeleteComment(PdfDocument document, PageComment comment)
	{
		if (!ReferenceEquals(_document, document) || !BeforeEdit()) return;

		if (document.DeleteComment(comment)) CommentAdded(comment.PageIndex, $"{comment.KindName} deleted (Undo brings it back).");
		else
		{
			_undo.RemoveLast();   // nothing moved
			StatusText.Text = "That comment has changed since the list was made. Try again.";
			Fire(BuildCommentsPanelAsync());
		}
	}

	// Dates in a comment are stored the PDF way ("D:20260131123456+10'00'");
	// in this panel they're shown the way the computer formats dates.

	/// <summary>A PDF date, spelled out (empty when it can't be read).</summary>
	internal static string ReadableDate(string pdfDate)
	{
		// Only the eight digits after "D:" are read as year, month and day; any time and offset
		// after them are ignored, and anything shorter or without "D:" gives "".
		if (pdfDate is null || pdfDate.Length < 10 || !pdfDate.StartsWith("D:", StringComparison.Ordinal)) return "";
		return DateTime.TryParseExact(pdfDate.Substring(2, 8), "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)
			? d.ToString("MMM d, yyyy", CultureInfo.CurrentCulture)
			: "";
	}
}
