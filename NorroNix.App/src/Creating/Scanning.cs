using System.Runtime.InteropServices;
using NorroNix.Engine;
using Windows.Devices.Enumeration;
using Windows.Devices.Scanners;
using Windows.Storage;

namespace NorroNix.App.Creating;

/// <summary>A scanner the machine can see, and whether it has a feeder.</summary>
sealed record ScannerInfo(string Id, string Name, bool HasFeeder);

/// <summary>
/// Scanner support through Windows.Devices.Scanners. Nothing here is
/// reachable off Windows, and nothing off Windows should reach it.
/// </summary>
static class Scanning
{
	/// <summary>
	/// The scanners the machine can see.
	/// <para>Each is opened to learn whether it has a feeder; one that can't
	/// be opened is listed without.</para>
	/// </summary>
	public static async Task<IReadOnlyList<ScannerInfo>> FindScannersAsync()
	{
		var found = new List<ScannerInfo>();
		try
		{
			DeviceInformationCollection infos =
				await DeviceInformation.FindAllAsync(ImageScanner.GetDeviceSelector());
			foreach (DeviceInformation info in infos)
			{
				bool feeder = false;
				try
				{
					ImageScanner? device = await ImageScanner.FromIdAsync(info.Id);
					// A scanner that can't be opened or returns null is still listed, as having no
					// feeder.
					feeder = device?.IsScanSourceSupported(ImageScannerScanSource.Feeder) == true;
				}
				catch (Exception ex) when (ex is COMException or UnauthorizedAccessException) { }
				found.Add(new ScannerInfo(info.Id, info.Name, feeder));
			}
		}
		catch (Exception ex) when (ex is COMException or UnauthorizedAccessException) { }
		return found;
	}

	/// <summary>
	/// Scans and writes each page to <paramref name="folder"/> as JPEG.
	/// <para><paramref name="feeder"/> asks for the feeder where the scanner
	/// has one; otherwise the flatbed is used, or the scanner's default
	/// source if it has no flatbed.</para>
	/// </summary>
	/// <returns>The files, or words saying why not.</returns>
	public static async Task<(IReadOnlyList<string> Files, string? Note)> ScanAsync(
		ScannerInfo scanner, bool feeder, string folder, IProgress<int> pages,
		CancellationToken cancel)
	{
		ImageScanner? device = await ImageScanner.FromIdAsync(scanner.Id);
		if (device == null)
			return (Array.Empty<string>(),
				scanner.Name + " isn't available. Check it's switched on and connected.");

		// Falls back to the flatbed when no feeder is asked for or there is none, then to the
		// default source when the flatbed is missing too.
		ImageScannerScanSource source = feeder && device.IsScanSourceSupported(ImageScannerScanSource.Feeder)
			? ImageScannerScanSource.Feeder : ImageScannerScanSource.Flatbed;
		if (!device.IsScanSourceSupported(source))
			source = ImageScannerScanSource.Default;
		ConfigureFor(device, source);

		StorageFolder target = await StorageFolder.GetFolderFromPathAsync(folder);

		try
		{
			var op = device.ScanFilesToFolderAsync(source, target);
			// The count reported is the pages scanned so far.
			op.Progress = (_, count) => pages.Report((int)count);
			// Disposing the registration once the scan ends keeps a later cancel from reaching a
			// finished operation.
			using var stop = cancel.Register(op.Cancel);
			var result = await op;
			List<string> files = result.ScannedFiles.Select(f => f.Path).ToList();
			return files.Count == 0
				? (Array.Empty<string>(), "The scanner didn't send any pages. Check there's paper in it.")
				: (files, null);
		}
		catch (TaskCanceledException) { throw new OperationCanceledException(); }
		catch (Exception ex) when (ex is COMException or UnauthorizedAccessException or InvalidOperationException)
		{
			return (Array.Empty<string>(),
				"The scan stopped: " + ex.Message.Trim()
				+ " Check the scanner is on, has paper, and isn't busy with another program.");
		}
	}

	/// <summary>
	/// What NorroNix scans: a JPEG, at 300 DPI.
	///
	/// <para>
	/// A feeder is set to take every page it holds. A scanner that refuses
	/// 300 DPI keeps the resolution it has.
	/// </para>
	/// </summary>
	static void ConfigureFor(ImageScanner device, ImageScannerScanSource source)
	{
		// The default source has no configuration to set, so it scans in whatever format and
		// resolution it already has.
		IImageScannerFormatConfiguration? format = source switch
		{
			ImageScannerScanSource.Feeder => device.FeederConfiguration,
			ImageScannerScanSource.Flatbed => device.FlatbedConfiguration,
			_ => null,
		};
		// A scanner without JPEG keeps its own format.
		if (format?.IsFormatSupported(ImageScannerFormat.Jpeg) == true)
			format.Format = ImageScannerFormat.Jpeg;

		if (source == ImageScannerScanSource.Feeder && device.FeederConfiguration is { } feeder)
		{
			// Zero pages means no limit, so the feeder scans every page it holds.
			feeder.MaxNumberOfPages = 0;
			Resolution(feeder);
		}
		else if (source == ImageScannerScanSource.Flatbed && device.FlatbedConfiguration is { } flatbed)
			Resolution(flatbed);
	}

	static void Resolution(IImageScannerSourceConfiguration settings)
	{
		try
		{ settings.DesiredResolution = new ImageScannerResolution { DpiX = 300, DpiY = 300 }; }
		catch (ArgumentException) { }
	}
}
