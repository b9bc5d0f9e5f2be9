/*
 * Exercises PdfDocument's editing calls on small hand-built PDFs: moving, inserting and turning
 * pages, placed and drawn pictures, ink, typed text and text boxes, form flattening, and
 * Comparer's change list. Most tests edit one document, save it with SaveToBytes and open those
 * bytes again, so each rule is checked on what was written to the file and not only on state held
 * in memory. Boxes are PageRect fractions of the shown page, given as left, top, right and bottom.
 * Top counts down from the top edge, so pixel checks multiply these fractions by a rendered page's
 * width and height.
 */
extern alias cli;

using NorroNix.Engine;
using NorroNix.Engine.Compare;
using NorroNix.Tests.Cli;

namespace NorroNix.Tests.Engine;

/// <summary>
/// The rules the app's page and placing edits rest on: pages land where they were sent and stay
/// turned once saved, placed pictures sit where they were put, and a flattened form shows its
/// values as page text.
/// </summary>
public sealed class EngineEditTests
{
    /// <summary>
    /// Fails the test with the open result's own message, so a broken fixture shows the reason and
    /// not a null document later on.
    /// </summary>
    private static PdfDocument OpenBytes(byte[] pdf)
    {
        var result = PdfDocument.Open(pdf);
        Assert.True(result.Succeeded, result.Message);
        return result.Document;
    }

    /// <summary>
    /// Gives one trimmed text per page in page order, so a page's position can be checked by
    /// comparing whole arrays.
    /// </summary>
    private static string[] Texts(PdfDocument document) =>
        [.. Enumerable.Range(0, document.PageCount).Select(i => document.GetPageText(i).Text.Trim())];

    /// <summary>
    /// Each edge may differ by up to 0.01 of the page's width or height.
    /// </summary>
    private static void Near(PageRect expected, PageRect actual)
    {
        Assert.Equal(expected.Left, actual.Left, 0.01);
        Assert.Equal(expected.Top, actual.Top, 0.01);
        Assert.Equal(expected.Right, actual.Right, 0.01);
        Assert.Equal(expected.Bottom, actual.Bottom, 0.01);
    }

    /// <summary>An opaque red picture, BGRA.</summary>
    private static RenderedPage Red(int width, int height)
    {
        // Four bytes per pixel with no row padding, which matches the stride passed below.
        var pixels = new byte[width * height * 4];
        // Bytes in BGRA order: blue 0, green 0, red 255, alpha 255.
        for (int i = 0; i < pixels.Length; i += 4) (pixels[i], pixels[i + 1], pixels[i + 2], pixels[i + 3]) = (0, 0, 255, 255);
        return new RenderedPage(0, width, height, width * 4, pixels);
    }

    [Fact]
    public void PagesMoveInsertAndTurnWhereTheyWereSent()
    {
        using var document = OpenBytes(TestPdf.Pages("One", "Two", "Three", "Four"));
        // The target index counts positions after the moved pages are taken out: removing One and
        // Two leaves Three and Four, and index 2 puts the moved pages at the end.
        Assert.True(document.MovePages([0, 1], 2));
        Assert.Equal(["Three", "Four", "One", "Two"], Texts(document));
        // With one page taken out only three remain, so index 4 is past the end and the move is
        // refused.
        Assert.False(document.MovePages([0], 4));

        // The source document is disposed right after the insert, yet the texts read below still
        // include its pages.
        using (var other = OpenBytes(TestPdf.Pages("Five", "Six")))
            Assert.True(document.InsertPages(1, other));
        // Five and Six land at index 1, before Four, which was at index 1.
        Assert.Equal(["Three", "Five", "Six", "Four", "One", "Two"], Texts(document));

        // Page 1 turns one quarter and page 2 turns one quarter the other way, and both end up
        // sideways.
        Assert.True(document.RotatePages([1], 1));
        Assert.True(document.RotatePages([2], -1));
        // Saving and reopening checks that the turns are written to the file.
        using var reopened = OpenBytes(document.SaveToBytes()!);
        Assert.Equal(6, reopened.PageCount);
        // A turned Letter page is shown sideways: wider than it is tall.
        (int, int) Shown(int page) => reopened.GetPageSize(page) is var (w, h) ? ((int)Math.Round(w), (int)Math.Round(h)) : default;
        // Sizes are in points of the 612 by 792 MediaBox that TestPdf writes. The two turned pages
        // report them swapped, and Shown gives (0, 0) if no size comes back.
        Assert.Equal([(612, 792), (792, 612), (792, 612), (612, 792)], Enumerable.Range(0, 4).Select(Shown));
    }

    [Fact]
    public void PicturesSitWhereTheyWerePutAndMoveAndGo()
    {
        using var document = OpenBytes(TestPdf.Pages("Hello world", "Turned"));
        // Left 0.1, top 0.2, right 0.4, bottom 0.35 of the first page.
        var box = new PageRect(0.1, 0.2, 0.4, 0.35);
        // A PictureSource carries either raw pixels, as here, or encoded bytes, as in the JPEG
        // below, with the other half left null.
        Assert.True(document.AddPicture(0, box, new PictureSource(null!, Red(60, 30))));
        // The JPEG encoder comes from the command-line assembly, reached through the extern alias
        // declared at the top.
        var jpeg = cli::NorroNix.App.Imaging.Jpeg(Red(40, 40), gray: false, quality: 90)!;
        Assert.True(document.AddPicture(0, new PageRect(0.5, 0.5, 0.7, 0.65), new PictureSource(jpeg, null!)));
        // A 3 by 1 image given as 3 × 1 × 4 = 12 bytes, four per pixel.
        Assert.True(document.AddImage(0, new PageRect(0.6, 0.8, 0.9, 0.9), 3, 1, [0, 0, 0, 255, 0, 0, 0, 0, 0, 0, 0, 255]));

        using var saved = OpenBytes(document.SaveToBytes()!);
        var pictures = saved.GetPictures(0);
        // Pictures come back in the order they were added, and the index checks below depend on
        // that order.
        Assert.Equal(3, pictures.Count);
        Near(box, pictures[0].Bounds);
        // The raw pixels keep their 60 by 30 size through saving.
        Assert.Equal((60, 30), (pictures[0].PixelWidth, pictures[0].PixelHeight));
        Near(new PageRect(0.5, 0.5, 0.7, 0.65), pictures[1].Bounds);
        Assert.Equal(40, pictures[1].PixelWidth);
        Near(new PageRect(0.6, 0.8, 0.9, 0.9), pictures[2].Bounds);
        // The picture shows on the page: red in the middle of its box.
        var page = saved.RenderPage(0, 612)!;
        // Byte offset of the box centre. On a 612 by 792 render the row is (int)(0.275 × 792) =
        // 217 and the column is (int)(0.25 × 612) = 153, so the offset is 217 × Stride + 612.
        int at = (int)(0.275 * page.Height) * page.Stride + (int)(0.25 * page.Width) * 4;
        // In BGRA, offset + 2 is red and offset + 1 is green.
        Assert.True(page.Pixels[at + 2] > 200 && page.Pixels[at + 1] < 60, "red where the picture was put");

        var to = new PageRect(0.3, 0.6, 0.5, 0.7);
        Assert.True(saved.MovePicture(pictures[0], to));
        // The list is read again because the earlier list still holds the old bounds.
        Near(to, saved.GetPictures(0)[0].Bounds);
        // The old reading no longer matches the page, so it moves nothing.
        Assert.False(saved.MovePicture(pictures[0], box));
        // The move keeps the order, so index 1 is still the JPEG.
        Assert.True(saved.RemovePicture(saved.GetPictures(0)[1]));
        Assert.Equal(2, saved.GetPictures(0).Count);

        // On a page turned a quarter, the box is still read as the page is shown.
        Assert.True(saved.RotatePages([1], 1));
        // After the turn, the same box fractions read back as given, measured on the sideways
        // page.
        Assert.True(saved.AddPicture(1, box, new PictureSource(null!, Red(20, 10))));
        Near(box, Assert.Single(saved.GetPictures(1)).Bounds);
    }

    [Fact]
    public void SignaturesAndTextBoxesBecomePageContent()
    {
        using var document = OpenBytes(TestPdf.Pages("Sign below"));
        // Two strokes, one of three points and one of a single point, followed by the colour and a
        // 1.8 line width.
        Assert.True(document.AddInk(0, new PageRect(0.1, 0.6, 0.4, 0.7), [[(0, 0.5), (0.5, 0), (1, 1)], [(0.5, 0.5)]], InkColor.SignatureBlue, 1.8));
        // An empty list of strokes adds nothing and returns false.
        Assert.False(document.AddInk(0, new PageRect(0.1, 0.6, 0.4, 0.7), [], InkColor.Black, 1));
        // Typed text is drawn with font bytes taken from FallbackFonts.
        Assert.True(document.AddText(0, new PageRect(0.5, 0.6, 0.9, 0.7), "Ada Lovelace", FallbackFonts.Data("LiberationSerif-Italic"), InkColor.SignatureBlue));

        // 12 is the font size; the result carries Succeeded, Message and RunsPastBox.
        var result = document.AddTextBox(0, new PageRect(0.1, 0.3, 0.5, 0.5), "Paid in full on the first of March", 12, InkColor.Black);
        Assert.True(result.Succeeded, result.Message);
        Assert.False(result.RunsPastBox);
        Assert.Contains("Paid in full", document.GetPageText(0).Text);
        // Written as one of NorroNix's paragraphs, inside the box it was given.
        var paragraph = Assert.Single(document.GetParagraphs(0), p => p.Text.StartsWith("Paid in full"));
        // Wrapped lines come back joined with '\n', so they are turned into spaces before
        // comparing.
        Assert.Equal("Paid in full on the first of March", paragraph.Text.Replace("\n", " "));
        // The left edge stays near the box's 0.1.
        Assert.InRange(paragraph.Bounds.Left, 0.09, 0.12);
        // The right edge lies between 0.2 and 0.51, inside the box's 0.5 with a little slack.
        Assert.InRange(paragraph.Bounds.Right, 0.2, 0.51);
        // A box 0.1 wide and 0.02 tall at size 14 does not hold the sentence, so the result
        // reports RunsPastBox.
        Assert.True(document.AddTextBox(0, new PageRect(0.1, 0.8, 0.2, 0.82), "Far too many words for so small a box", 14, InkColor.Black).RunsPastBox);
        // Text made only of spaces is refused.
        Assert.False(document.AddTextBox(0, new PageRect(0.1, 0.3, 0.5, 0.5), "  ", 12, InkColor.Black).Succeeded);

        using var saved = OpenBytes(document.SaveToBytes()!);
        Assert.Contains("Paid in full", saved.GetPageText(0).Text);
        // The typed signature reads back, inside its box.
        var signed = saved.GetPageText(0).Find("Ada Lovelace");
        // The single match's first rect starts inside the 0.5 to 0.9 box the text was written in.
        Assert.InRange(Assert.Single(signed).Rects[0].Left, 0.5, 0.9);
        // The ink shows: blue where the stroke crosses the middle of its box.
        var page = saved.RenderPage(0, 612)!;
        // Scans rows 0.6 to 0.7 and columns 0.1 to 0.4 of the page, which is the ink box;
        // Enumerable.Range takes a start and a count. A pixel counts as blue when its blue byte is
        // over 80 and its red byte is under 80.
        bool blue = Enumerable.Range((int)(0.6 * page.Height), (int)(0.1 * page.Height)).Any(y =>
            Enumerable.Range((int)(0.1 * page.Width), (int)(0.3 * page.Width)).Any(x => page.Pixels[y * page.Stride + x * 4] > 80 && page.Pixels[y * page.Stride + x * 4 + 2] < 80));
        Assert.True(blue, "the ink is drawn");
    }

    [Fact]
    public void FlattenedFormShowsItsValuesAndHasNoFields()
    {
        using var document = OpenBytes(CliJobTests.Form());
        // CliJobTests.Form builds a form that has a field named "name".
        var name = Assert.Single(document.GetFormFields(), f => f.Name == "name");
        Assert.True(document.SetFieldText(name, "Ada Lovelace"));
        // Flatten leaves the filled value drawn on the page, so it still reads as page text once
        // the field is gone.
        Assert.True(document.Flatten());

        using var saved = OpenBytes(document.SaveToBytes()!);
        // Both checks run on the saved copy: no fields remain, and the value is page text.
        Assert.Empty(saved.GetFormFields());
        Assert.Contains("Ada Lovelace", saved.GetPageText(0).Text);
    }

    [Fact]
    public void ComparingFindsWordsAndPagesWhereTheyChanged()
    {
        // Planned changes: brown becomes red, lazy goes, today is added, a page is put in before
        // the second page, and a picture appears on the otherwise unchanged second page.
        using var older = OpenBytes(TestPdf.Pages("The quick brown fox\njumps over the lazy dog", "Second page stays", "Last words"));
        using var newer = OpenBytes(TestPdf.Pages("The quick red fox\njumps over the dog today", "A page put in", "Second page stays", "Last words"));
        // A single opaque black pixel is placed on newer's page 2, the "Second page stays" page,
        // so only how that page looks differs.
        Assert.True(newer.AddImage(2, new PageRect(0.5, 0.5, 0.7, 0.6), 1, 1, [0, 0, 0, 255]));

        var result = Comparer.Compare(older, newer)!;
        Assert.True(result.WordByWord);
        // The Removed entry is the dropped word lazy; it sits between the reword and the addition
        // and is not examined further.
        Assert.Equal([ChangeKind.Reworded, ChangeKind.Removed, ChangeKind.Added, ChangeKind.PageAdded, ChangeKind.LooksDifferent],
            result.Changes.Select(c => c.Kind));
        var (reworded, added, page, picture) = (result.Changes[0], result.Changes[2], result.Changes[3], result.Changes[4]);
        // Page numbers are zero-based, so 0 is the first page.
        Assert.Equal(("brown", "red", 0), (reworded.OldText, reworded.NewText, reworded.NewPage));
        // "red" stands after "The quick " on the first line.
        Assert.InRange(Assert.Single(reworded.NewRects).Left, 0.25, 0.35);
        Assert.Equal("today", added.NewText);
        // The inserted page is reported at index 1 together with its text.
        Assert.Equal((1, "A page put in"), (page.NewPage, page.NewText));
        Assert.Equal(2, picture.NewPage);
        // The picture's area is marked, to within the squares the pages are compared in.
        Near(new PageRect(0.5, 0.5, 0.7, 0.6), Assert.Single(picture.NewRects));
        // Comparing a document with itself gives an empty change list.
        Assert.Empty(Comparer.Compare(older, older)!.Changes);
    }
}
