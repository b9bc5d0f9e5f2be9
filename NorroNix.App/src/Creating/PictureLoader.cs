using NorroNix.Engine;
using NorroNix.Engine.Cos;
using SkiaSharp;

namespace NorroNix.App.Creating;

/// <summary>
/// Reads a picture file into the form NorroNix can put in a page.
///
/// A JPEG that is already upright goes in untouched. The PDF's DCTDecode embeds
/// a JPEG's own bytes, so that is the lightest, sharpest thing NorroNix does with
/// a photo. A JPEG that is turned is set upright and encoded again. Everything
/// else - PNG, BMP, TIFF, GIF, WebP - is decoded with SkiaSharp, set upright and
/// kept as pixels.
/// </summary>
static class PictureLoader
{
	// The most pixels a picture may have, so that one huge picture doesn't
	// fill memory. A phone photo is comfortably inside this.
	const long MaxPixels = 150_000_000;

	/// <summary>
	/// Globs for an open-file dialog; the codec, not the extension, decides whether a file loads.
	/// </summary>
	public static readonly string[] Patterns =
		["*.jpg", "*.jpeg", "*.png", "*.bmp", "*.gif", "*.webp", "*.tif", "*.tiff"];

	/// <summary>
	/// With no cap, a picture kept as pixels is never shrunk.
	/// </summary>
	public static (PictureSource? Picture, string? Note) Load(string path)
		=> Load(path, int.MaxValue);

	/// <summary>
	/// Opens a picture for a page. maxSide caps the longer edge of a picture
	/// kept as pixels - a picture is only ever seen at a page's size.
	/// </summary>
	public static (PictureSource? Picture, string? Note) Load(string path, int maxSide)
	{
		byte[] bytes;
		try
		{
			// Checked before reading so a huge file is never loaded whole; 500 × 1024 × 1024 is
			// 524,288,000 bytes.
			if (new FileInfo(path).Length > 500L * 1024 * 1024)
				return (null, Path.GetFileName(path) + " is too large.");
			bytes = File.ReadAllBytes(path);
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
		{ return (null, Path.GetFileName(path) + " couldn't be read (" + ex.Message + ").");
		}

		using SKCodec? codec = SKCodec.Create(new SKMemoryStream(bytes));
		if (codec == null) return (null, Path.GetFileName(path) + " isn't a picture NorroNix can read.");
		// Multiplied as long, since two int sides such as 50,000 × 50,000 overflow int.
		if ((long)codec.Info.Width * codec.Info.Height > MaxPixels)
			return (null, Path.GetFileName(path) + $" is too large a picture ({codec.Info.Width:N0} × {codec.Info.Height:N0}).");
		bool jpeg = codec.EncodedFormat == SKEncodedImageFormat.Jpeg;

		// A JPEG that is upright, in gray or colour, goes in as it is.
		//
		// One that is tilted is turned here: the PDF keeps no note of which
		// way up a picture is meant to be, so it would go in sideways.
		if (jpeg && codec.EncodedOrigin == SKEncodedOrigin.TopLeft
				&& JpegInfo.Read(bytes) is { Components: 1 or 3 })
			return (new PictureSource(bytes, null), null);

		using SKBitmap bitmap = SKBitmap.Decode(codec, codec.Info.WithColorType(SKColorType.Bgra8888)
			.WithAlphaType(SKAlphaType.Premul));
		// Only the JPEG that passed through untouched skips decoding; every other picture needs
		// pixels here.
		if (bitmap == null) return (null, Path.GetFileName(path) + " couldn't be decoded.");

		// Turn the pixels the way the picture's orientation says.
		var (turned, w, h) = Upright(bitmap.Bytes, bitmap.Width, bitmap.Height, bitmap.RowBytes,
			codec.EncodedOrigin);
		// The turned pixels are packed with no padding, so the stride is four bytes a pixel times
		// the width.
		var page = new RenderedPage(0, w, h, w * 4, turned);
		if (jpeg)
		{
			byte[]? reencoded = Imaging.Jpeg(page, gray: false, quality: 92);
			// If encoding fails, the turned JPEG falls through and is kept as pixels instead.
			if (reencoded != null) return (new PictureSource(reencoded, null), null);
		}
		// Only pixels are shrunk; a JPEG keeps its full size.
		return (new PictureSource(null, Math.Max(w, h) > maxSide ? Shrunk(page, maxSide) : page), null);
	}

	/// <summary>How wide the picture is for its height: less than one, a tall picture.</summary>
	public static double Aspect(PictureSource picture)
	{
		// A zero side would divide by zero, so each is checked; a square is assumed when nothing
		// can be read.
		if (picture.Pixels is { Width: > 0, Height: > 0 } p) return (double)p.Width / p.Height;
		if (picture.Jpeg is { } j && JpegInfo.Read(j) is { Width: > 0, Height: > 0 } info)
			return (double)info.Width / info.Height;
		return 1;
	}

	/// <summary>
	/// Scaled down to fit a square of <paramref name="maxSide"/> a side, with a
	/// Mitchell cubic filter (SkiaSharp 2.88's high filter quality).
	/// </summary>
	internal static RenderedPage Shrunk(RenderedPage page, int maxSide)
	{
		// A 4000×3000 picture with maxSide 2000 scales by 0.5 to 2000×1500; the Max(1, …) keeps a
		// thin strip at least one pixel across.
		double scale = (double)maxSide / Math.Max(page.Width, page.Height);
		int sw = Math.Max(1, (int)(page.Width * scale)), sh = Math.Max(1, (int)(page.Height * scale));
		var info = new SKImageInfo(page.Width, page.Height, SKColorType.Bgra8888, SKAlphaType.Premul);
		using var view = new SKBitmap();
		// Pinned so Skia can read the managed array in place; the pin must outlive the Resize
		// call, hence the finally.
		var pin = System.Runtime.InteropServices.GCHandle.Alloc(page.Pixels,
			System.Runtime.InteropServices.GCHandleType.Pinned);
		try
		{
			view.InstallPixels(info, pin.AddrOfPinnedObject(), page.Stride);
			using SKBitmap small = view.Resize(
				new SKImageInfo(sw, sh, SKColorType.Bgra8888, SKAlphaType.Premul),
				SKFilterQuality.High)!;
			// The resized bitmap's bytes are taken before it is disposed, and its own row bytes
			// are kept as the stride.
			return new RenderedPage(0, sw, sh, small.RowBytes, small.Bytes);
		}
		finally { pin.Free(); }
	}

	/// <summary>
	/// Rearranges pixels so the picture reads the intended way up.
	///
	/// <para>
	/// Origin orderings 1 through 8; five through eight move the axes, so the
	/// picture comes out h×w from a w×h source.
	/// </para>
	/// </summary>
	internal static (byte[] Pixels, int Width, int Height) Upright(byte[] source, int w, int h,
		int stride, SKEncodedOrigin origin)
	{
		bool transposed = origin is SKEncodedOrigin.LeftTop or SKEncodedOrigin.RightTop
			or SKEncodedOrigin.RightBottom or SKEncodedOrigin.LeftBottom;
		int outW = transposed ? h : w, outH = transposed ? w : h;
		// The output is tightly packed, unlike the source, whose rows may be padded to the stride.
		var pixels = new byte[outW * outH * 4];
		for (int y = 0; y < outH; y++)
			for (int x = 0; x < outW; x++)
			{
				int ox, oy;
				switch (origin)
				{
				case SKEncodedOrigin.TopRight: ox = w - 1 - x; oy = y; break;
				case SKEncodedOrigin.BottomRight: ox = w - 1 - x; oy = h - 1 - y; break;
				case SKEncodedOrigin.BottomLeft: ox = x; oy = h - 1 - y; break;
				// For a 4×2 source the output is 2×4, so output x runs down source rows and output
				// y across source columns.
				case SKEncodedOrigin.LeftTop: ox = y; oy = x; break;
				case SKEncodedOrigin.RightTop: ox = y; oy = h - 1 - x; break;
				case SKEncodedOrigin.RightBottom: ox = w - 1 - y; oy = h - 1 - x; break;
				case SKEncodedOrigin.LeftBottom: ox = w - 1 - y; oy = x; break;
				default: ox = x; oy = y; break;
				}
				// Each output pixel pulls its four bytes from the source position the origin maps
				// it from.
				Buffer.BlockCopy(source, oy * stride + ox * 4, pixels, (y * outW + x) * 4, 4);
			}
		return (pixels, outW, outH);
	}
}
