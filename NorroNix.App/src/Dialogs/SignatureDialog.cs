/*
 * Builds a modal dialog with three tabbed pages (draw, type and picture) that all feed one Finish
 * method, which turns whichever page is active into a SignatureArtwork and hands it to Close. Tab
 * clicks go through Show, which checks one toggle and shows the matching page; Finish then reads
 * which toggle is checked to choose the signature kind. For pictures, ChoosePictureAsync decodes
 * the file into _source and ReprocessPictureAsync scales it onto white, optionally clears
 * near-white pixels, crops with Trim, and stores the result in _pictureData and the preview image.
 * Changing the background checkbox reruns that processing on the same _source. FontBytes
 * separately loads the raw font file behind a SignatureFont value.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Platform.Storage;
using NorroNix.App.Storage;

namespace NorroNix.App.Dialogs;

/// <summary>
/// The signature maker: draw it, type it, or upload a picture. It returns the
/// finished <see cref="SignatureArtwork"/> (whose <c>Aspect</c> the
/// document uses to keep the signature's proportions) and whether it should be
/// remembered for next time.
/// </summary>
internal sealed class SignatureDialog : Dialog
{
    /// <summary>Largest width or height, in pixels, kept from an uploaded picture — plenty for print.</summary>
    private const int MaxPictureSide = 1600;

    /// <summary>
    /// Static, so every dialog shares these family objects; the part after # names the family
    /// inside the embedded font assets.
    /// </summary>
    public static readonly Avalonia.Media.FontFamily ElegantFont =
        new("avares://NorroNix/Assets/Fonts#Great Vibes");
    public static readonly Avalonia.Media.FontFamily CasualFont =
        new("avares://NorroNix/Assets/Fonts#Homemade Apple");

    /// <summary>
    /// A property, not a field: each read creates a fresh brush, so each preview gets its own
    /// instance.
    /// </summary>
    private static IBrush InkBrush => new SolidColorBrush(Color.Parse("#1A2E6E"));

    /// <summary>
    /// Show keeps exactly one of these checked, and Finish picks the signature kind from whichever
    /// is checked, so Draw starting checked matches the draw page being the only page visible at
    /// first.
    /// </summary>
    private readonly ToggleButton _drawTab = new() { Content = "Draw", Classes = { "tab" }, IsChecked = true };
    private readonly ToggleButton _typeTab = new() { Content = "Type", Classes = { "tab" } };
    private readonly ToggleButton _pictureTab = new() { Content = "Picture", Classes = { "tab" } };

    private readonly InkCanvas _ink = new() { Height = 200 };

    private readonly TextBox _typed = new()
    {
        FontSize = 18,
        Padding = new Thickness(10, 8),
        Watermark = "Type your name",
    };
    /// <summary>
    /// The shared GroupName makes the two choices exclusive; their content is set to the live
    /// preview blocks, so the font is picked by its rendered look.
    /// </summary>
    private readonly RadioButton _elegant = new() { GroupName = "font", IsChecked = true };
    private readonly RadioButton _casual = new() { GroupName = "font" };
    /// <summary>
    /// Finish measures the chosen preview's Bounds to derive the typed signature's aspect, so these
    /// font sizes feed into the stored proportions.
    /// </summary>
    private readonly TextBlock _elegantPreview = new() { FontFamily = ElegantFont, FontSize = 40, Foreground = InkBrush };
    private readonly TextBlock _casualPreview = new() { FontFamily = CasualFont, FontSize = 30, Foreground = InkBrush };

    private readonly Image _picture = new() { Height = 160, Stretch = Stretch.Uniform };
    private readonly TextBlock _pictureHint = Paragraph("Choose a photo or scan of your signature (PNG or JPEG).");
    /// <summary>
    /// Toggling this reruns ReprocessPictureAsync on the stored source, so the background can be
    /// kept or removed without choosing the file again.
    /// </summary>
    private readonly CheckBox _transparent = new()
    {
        Content = "Remove the white background",
        IsChecked = true,
        FontSize = 15,
    };

    private readonly CheckBox _initials = new()
    {
        Content = "These are my initials (placed smaller)",
        FontSize = 15,
    };
    private readonly CheckBox _save = new()
    {
        Content = "Keep this for next time (stored encrypted on this computer)",
        IsChecked = true,
        FontSize = 15,
    };
    /// <summary>
    /// The single message line for all validation and loading errors; Show hides it on tab switches
    /// and a successful picture load hides it too.
    /// </summary>
    private readonly TextBlock _problem = new()
    {
        Foreground = new SolidColorBrush(Color.Parse("#a8232b")),
        TextWrapping = TextWrapping.Wrap,
        IsVisible = false,
    };
    /// <summary>
    /// Show compares these children by reference against the page to display, so each page must be
    /// added here exactly once.
    /// </summary>
    private readonly Panel _pages = new();

    // The processed picture: BGRA, 4 bytes per pixel, transparent
    // where the white background was removed.
    private (int Width, int Height, byte[] Pixels)? _pictureData;
    /// <summary>
    /// The decoded original, kept so it can be reprocessed at full quality; it is disposed when a
    /// new picture replaces it.
    /// </summary>
    private Bitmap? _source;

    public SignatureDialog() : base("Add your signature", 680)
    {
        // Tabs.
        var tabs = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
        tabs.Children.Add(_drawTab);
        tabs.Children.Add(_typeTab);
        tabs.Children.Add(_pictureTab);
        Body.Children.Add(tabs);

        // Draw.
        var clear = new Button { Content = "Clear", Classes = { "bar" }, HorizontalAlignment = HorizontalAlignment.Right };
        clear.Click += (_, _) => _ink.Clear();
        var draw = new StackPanel { Spacing = 8 };
        draw.Children.Add(Paragraph("Sign in the box with your mouse, pen or finger."));
        draw.Children.Add(new Border
        {
            Child = _ink,
            BorderBrush = new SolidColorBrush(Color.Parse("#cfd9e5")),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            ClipToBounds = true,
        });
        draw.Children.Add(clear);

        // Type.
        var type = new StackPanel { Spacing = 10, IsVisible = false };
        type.Children.Add(_typed);
        _elegant.Content = _elegantPreview;
        _casual.Content = _casualPreview;
        type.Children.Add(_elegant);
        type.Children.Add(_casual);
        _typed.TextChanged += (_, _) => RefreshPreviews();
        // Run once up front so both previews show the placeholder before anything is typed.
        RefreshPreviews();

        // Picture.
        var choose = new Button { Content = "Choose a picture…", Classes = { "bar" } };
        choose.Click += async (_, _) => await ChoosePictureAsync();
        _transparent.IsCheckedChanged += (_, _) => ReprocessPictureAsync();
        var picture = new StackPanel { Spacing = 10, IsVisible = false };
        picture.Children.Add(_pictureHint);
        picture.Children.Add(new Border
        {
            Child = _picture,
            Background = Brushes.White,
            BorderBrush = new SolidColorBrush(Color.Parse("#cfd9e5")),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(8),
        });
        picture.Children.Add(choose);
        picture.Children.Add(_transparent);

        _pages.Children.Add(draw);
        _pages.Children.Add(type);
        _pages.Children.Add(picture);
        Body.Children.Add(_pages);

        _drawTab.Click += (_, _) => Show(_drawTab, draw);
        _typeTab.Click += (_, _) =>
        {
            Show(_typeTab, type);
            // Focus moves to the name box so typing can start right after switching tabs.
            _typed.Focus();
        };
        _pictureTab.Click += (_, _) => Show(_pictureTab, picture);

        // Options and the single, decisive action.
        Body.Children.Add(_initials);
        Body.Children.Add(_save);
        Body.Children.Add(_problem);

        // Finish either shows a problem and leaves the dialog open, or closes it with the artwork;
        // Cancel closes with null instead.
        AddButton("Use this signature", primary: true, Finish);
        AddButton("Cancel", primary: false, () => Close(null));
    }

    /// <summary>True when the person asked for the signature to be remembered.</summary>
    public bool KeepForNextTime => _save.IsChecked == true;

    private void RefreshPreviews()
    {
        // Trimmed the same way as in Finish, so the preview that Finish measures holds exactly the
        // text that gets saved; blank or whitespace-only input shows the placeholder.
        var name = string.IsNullOrWhiteSpace(_typed.Text) ? "Your name" : _typed.Text.Trim();
        _elegantPreview.Text = name;
        _casualPreview.Text = name;
    }

    private void Show(ToggleButton tab, Control page)
    {
        // Every state is set afresh by reference comparison, so clicking an already checked tab
        // still leaves exactly that one checked.
        foreach (var button in new[] { _drawTab, _typeTab, _pictureTab })
            button.IsChecked = button == tab;
        foreach (var child in _pages.Children)
            child.IsVisible = child == page;
        // Any message belonged to the page being left, so it is cleared.
        _problem.IsVisible = false;
    }

    private void Finish()
    {
        SignatureArtwork? artwork = null;

        // The kind follows the checked tab rather than the visible page; Show keeps the two in
        // step.
        if (_drawTab.IsChecked == true)
        {
            if (_ink.IsEmpty)
            {
                ShowProblem("Sign in the box first, or switch to Type or Picture.");
                return;
            }
            // The canvas supplies strokes and aspect together, and both are stored unchanged.
            var (strokes, aspect) = _ink.Normalized();
            artwork = new SignatureArtwork { Kind = "ink", Strokes = strokes, Aspect = aspect };
        }
        else if (_typeTab.IsChecked == true)
        {
            var text = _typed.Text?.Trim() ?? "";
            if (text.Length == 0)
            {
                ShowProblem("Type your name first.");
                return;
            }
            // Example: a preview 300 wide and 50 tall gives aspect 6; 800 by 50 (16) is clamped to
            // 12; 20 by 40 (0.5) is clamped to 1; a preview never laid out has height 0 and falls
            // back to 4.
            var elegant = _elegant.IsChecked == true;
            var shown = elegant ? _elegantPreview : _casualPreview;
            // Keep the text's own proportions so it neither stretches nor shrinks
            // between the preview and the page.
            double aspect = shown.Bounds.Height > 0
                ? Math.Clamp(shown.Bounds.Width / shown.Bounds.Height, 1, 12)
                : 4;
            artwork = new SignatureArtwork
            {
                Kind = "text",
                Text = text,
                Font = elegant ? SignatureFont.Elegant : SignatureFont.Casual,
                Aspect = aspect,
            };
        }
        else
        {
            // This is null until a picture has been processed successfully.
            if (_pictureData is not { } picture)
            {
                ShowProblem("Choose a picture of your signature first.");
                return;
            }
            // Trim and the scaling step keep both sides at least 1 pixel, so this division is
            // never by zero; for example, 400 by 100 gives 4.0.
            artwork = new SignatureArtwork
            {
                Kind = "image",
                ImageWidth = picture.Width,
                ImageHeight = picture.Height,
                ImagePixels = picture.Pixels,
                Aspect = picture.Width / (double)picture.Height,
            };
        }

        // Every branch above either assigns artwork or returns, so it is set here; the with
        // expression copies it with the initials flag added.
        Close(artwork with { IsInitials = _initials.IsChecked == true });
    }

    private void ShowProblem(string message)
    {
        _problem.Text = message;
        _problem.IsVisible = true;
    }

    // ------------------------------------------------------------ picture

    private async Task ChoosePictureAsync()
    {
        // Single selection, so at most one file comes back; a cancelled picker returns an empty
        // list.
        var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Choose a picture of your signature",
            AllowMultiple = false,
            FileTypeFilter = [ new FilePickerFileType("Pictures") { Patterns = ["*.png", "*.jpg", "*.jpeg"] } ],
        });
        if (files.Count == 0) return;

        try
        {
            await using var stream = await files[0].OpenReadAsync();
            // The size limit is checked only when the stream can report its length; a stream that
            // can't seek goes straight to decoding.
            if (stream.CanSeek && stream.Length > 30_000_000)
            {
                ShowProblem("That picture is too large. Choose one under 30 MB.");
                return;
            }
            // The new file is decoded before the old bitmap is disposed, so a failed decode leaves
            // the previous picture and _pictureData in place.
            var source = new Bitmap(stream);
            _source?.Dispose();
            _source = source;
            await ReprocessPictureAsync();
            _problem.IsVisible = false;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException
                                   or NotSupportedException or InvalidOperationException)
        {
            // Only these exception types become a message; any other exception propagates.
            ShowProblem("That file couldn't be read as a picture. Try a PNG or JPEG.");
        }
    }

    /// <summary>
    /// Decodes the source picture, removes the background if asked, trims the
    /// empty margins, and keeps the processed pixels for the page.
    /// </summary>
    private Task ReprocessPictureAsync()
    {
        // Nothing to do when the checkbox changes before any picture has been chosen.
        if (_source is null) return Task.CompletedTask;

        // Pictures are scaled down, never up. For example, 4000 by 1000 gives scale 0.4 and a 1600
        // by 400 result; 800 by 600 keeps scale 1; 5000 by 2 gives a height of 0.64, raised to 1.
        double scale = Math.Min(1, MaxPictureSide / (double)Math.Max(_source.PixelSize.Width, _source.PixelSize.Height));
        int width = Math.Max(1, (int)(_source.PixelSize.Width * scale));
        int height = Math.Max(1, (int)(_source.PixelSize.Height * scale));

        // Four bytes per pixel with rows packed at width*4, which matches the stride passed to
        // CopyPixels.
        var pixels = new byte[width * height * 4];
        using (var target = new RenderTargetBitmap(new PixelSize(width, height)))
        {
            using (var context = target.CreateDrawingContext())
            {
                // The white fill goes down first so transparent areas of a PNG come out white,
                // like paper, and are then handled by the same near-white test.
                context.FillRectangle(Brushes.White, new Rect(0, 0, width, height));
                context.DrawImage(_source, new Rect(0, 0, width, height));
            }
            // The array is pinned so the garbage collector can't move it while the native copy
            // writes to its address; finally frees the pin even if the copy throws.
            var handle = System.Runtime.InteropServices.GCHandle.Alloc(pixels, System.Runtime.InteropServices.GCHandleType.Pinned);
            try { target.CopyPixels(new PixelRect(0, 0, width, height), handle.AddrOfPinnedObject(), pixels.Length, width * 4); }
            finally { handle.Free(); }
        }

        if (_transparent.IsChecked == true)
        {
            // Anything close to white becomes transparent, so the line work is
            // what gets placed — the signature reads as if signed with a pen.
            for (int i = 0; i < pixels.Length; i += 4)
            {
                // A plain average of the three colour bytes, so their BGR order doesn't matter.
                // For example, 230,225,220 averages 225 and is cleared, while 200,210,220 averages
                // 210 and stays. Zeroing all four bytes gives fully transparent black, which is
                // valid premultiplied data for the preview.
                int luminance = (pixels[i] + pixels[i + 1] + pixels[i + 2]) / 3;
                if (luminance > 215) pixels[i] = pixels[i + 1] = pixels[i + 2] = pixels[i + 3] = 0;
            }
        }

        // Crop to the signature itself and forget the blank margins around it.
        (pixels, width, height) = Trim(pixels, width, height);

        // This is stored after trimming, so Finish's size and aspect describe the cropped picture.
        _pictureData = (width, height, pixels);
        _pictureHint.Text = $"Picture ready ({width} × {height} pixels).";

        // The pixel format matches the buffer's layout; rows are copied one at a time because the
        // locked bitmap's RowBytes may exceed width*4.
        var preview = new WriteableBitmap(new PixelSize(width, height), new Vector(96, 96), PixelFormat.Bgra8888, AlphaFormat.Premul);
        using (var locked = preview.Lock())
        {
            for (int y = 0; y < height; y++)
                System.Runtime.InteropServices.Marshal.Copy(pixels, y * width * 4, locked.Address + y * locked.RowBytes, width * 4);
        }
        (_picture.Source as IDisposable)?.Dispose();
        // The previous preview is disposed on the line above just before this one replaces it.
        _picture.Source = preview;
        // All the work above runs synchronously, so an already completed task is returned.
        return Task.CompletedTask;
    }

    /// <summary>
    /// Finds the bounding box of pixels that are not fully transparent and average below 215. A
    /// pixel averaging exactly 215 survives background removal but does not widen the crop.
    /// </summary>
    private static (byte[] Pixels, int Width, int Height) Trim(byte[] pixels, int width, int height)
    {
        // The bounds start inverted so the first counted pixel sets all four; right stays -1 if no
        // pixel counts.
        int left = width, top = height, right = -1, bottom = -1;
        for (int y = 0; y < height; y++)
            for (int x = 0; x < width; x++)
            {
                int offset = (y * width + x) * 4;
                if (pixels[offset + 3] <= 0) continue;
                int luminance = (pixels[offset] + pixels[offset + 1] + pixels[offset + 2]) / 3;
                if (luminance >= 215) continue;
                left = Math.Min(left, x);
                right = Math.Max(right, x);
                top = Math.Min(top, y);
                bottom = Math.Max(bottom, y);
            }

        // A blank or all-white picture comes back unchanged, as the same array.
        if (right < 0) return (pixels, width, height);

        // The six-pixel margin is clamped to the edges. For example, with width 1600 and ink
        // spanning x 100 to 1597, the crop runs from 94 to 1599, giving a new width of 1506.
        const int margin = 6;
        left = Math.Max(0, left - margin);
        top = Math.Max(0, top - margin);
        right = Math.Min(width - 1, right + margin);
        bottom = Math.Min(height - 1, bottom + margin);

        int newWidth = right - left + 1, newHeight = bottom - top + 1;
        var cropped = new byte[newWidth * newHeight * 4];
        for (int row = 0; row < newHeight; row++)
            Buffer.BlockCopy(pixels, ((top + row) * width + left) * 4, cropped, row * newWidth * 4, newWidth * 4);
        return (cropped, newWidth, newHeight);
    }

    /// <summary>Returns the raw TTF bytes of a signature font.</summary>
    public static byte[] FontBytes(SignatureFont font)
    {
        // Any value other than Casual maps to the elegant font file.
        string file = font == SignatureFont.Casual ? "HomemadeApple-Regular.ttf" : "GreatVibes-Regular.ttf";
        // Both streams are disposed on return; the caller gets its own copy of the file's bytes.
        using var stream = AssetLoader.Open(new Uri("avares://NorroNix/Assets/Fonts/" + file), null);
        using var memory = new MemoryStream();
        stream.CopyTo(memory);
        return memory.ToArray();
    }
}
