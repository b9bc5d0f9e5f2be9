// A stand-in for the Windows Runtime API Windows.Devices.Scanners.ImageScanner, handing on to SANE's scanimage
// (Debian's sane-utils). A scanner is a SANE device; its feeder and flatbed are values of its --source option;
// a scan writes each page as a JPEG into the target StorageFolder (see Sane.cs). Only what the NorroNix app calls.
using System.Runtime.InteropServices;
using Windows.Foundation;
using Windows.Storage;

namespace Windows.Devices.Scanners;

/// <summary>Where a scanner takes the paper from.</summary>
public enum ImageScannerScanSource
{
    /// <summary>Whatever source the scanner is set to, at its own settings: one page.</summary>
    Default,

    /// <summary>The glass: one page.</summary>
    Flatbed,

    /// <summary>The document feeder: every page it holds, or up to its MaxNumberOfPages.</summary>
    Feeder,
}

/// <summary>A file format scanned pages are written in.</summary>
public enum ImageScannerFormat
{
    Jpeg,
}

/// <summary>A resolution in dots per inch, across and down.</summary>
public struct ImageScannerResolution
{
    public float DpiX;
    public float DpiY;
}

/// <summary>A source's file format.</summary>
public interface IImageScannerFormatConfiguration
{
    /// <summary>The format pages are written in. Setting a format the scanner can't write throws
    /// <see cref="ArgumentException"/>.</summary>
    ImageScannerFormat Format { get; set; }

    bool IsFormatSupported(ImageScannerFormat format);
}

/// <summary>A source's format and resolution.</summary>
public interface IImageScannerSourceConfiguration : IImageScannerFormatConfiguration
{
    /// <summary>The resolution to scan at. One the scanner doesn't take (including different across and down
    /// values, which SANE can't set apart) throws <see cref="ArgumentException"/> and leaves the resolution as
    /// it was.</summary>
    ImageScannerResolution DesiredResolution { get; set; }
}

/// <summary>The settings of a scanner's glass.</summary>
public sealed class ImageScannerFlatbedConfiguration : IImageScannerSourceConfiguration
{
    internal ImageScannerFlatbedConfiguration(SaneOptions options) => Settings = new SourceSettings(options);

    internal SourceSettings Settings { get; }

    public ImageScannerFormat Format { get => Settings.Format; set => Settings.Format = value; }

    public bool IsFormatSupported(ImageScannerFormat format) => Settings.IsFormatSupported(format);

    public ImageScannerResolution DesiredResolution
    {
        get => Settings.Resolution;
        set => Settings.Resolution = value;
    }
}

/// <summary>The settings of a scanner's document feeder.</summary>
public sealed class ImageScannerFeederConfiguration : IImageScannerSourceConfiguration
{
    internal ImageScannerFeederConfiguration(SaneOptions options) => Settings = new SourceSettings(options);

    internal SourceSettings Settings { get; }

    public ImageScannerFormat Format { get => Settings.Format; set => Settings.Format = value; }

    public bool IsFormatSupported(ImageScannerFormat format) => Settings.IsFormatSupported(format);

    public ImageScannerResolution DesiredResolution
    {
        get => Settings.Resolution;
        set => Settings.Resolution = value;
    }

    /// <summary>The most pages one scan takes from the feeder; 0 (the start) for all it holds.</summary>
    public uint MaxNumberOfPages { get; set; }
}

/// <summary>Format and resolution of one source, checked against what SANE says the scanner takes.</summary>
internal sealed class SourceSettings(SaneOptions options)
{
    ImageScannerFormat _format = ImageScannerFormat.Jpeg;
    ImageScannerResolution _resolution = new() { DpiX = options.CurrentResolution, DpiY = options.CurrentResolution };

    /// <summary>The resolution asked for, or null while the scanner keeps its own.</summary>
    public float? AskedDpi { get; private set; }

    public ImageScannerFormat Format
    {
        get => _format;
        set
        {
            if (!IsFormatSupported(value))
                throw new ArgumentException($"This scanner can't write {value}.", nameof(value));
            _format = value;
        }
    }

    public bool IsFormatSupported(ImageScannerFormat format) =>
        format == ImageScannerFormat.Jpeg && options.Formats.Contains("jpeg");

    public ImageScannerResolution Resolution
    {
        get => _resolution;
        set
        {
            if (value.DpiX != value.DpiY)
                throw new ArgumentException("This scanner takes one resolution for both directions.", nameof(value));
            if (options.Resolutions is not { } accepted || !accepted.Accepts(value.DpiX))
                throw new ArgumentException($"This scanner doesn't scan at {value.DpiX} dpi.", nameof(value));
            _resolution = value;
            AskedDpi = value.DpiX;
        }
    }
}

/// <summary>What a scan wrote.</summary>
public sealed class ImageScannerScanResult
{
    internal ImageScannerScanResult(IReadOnlyList<StorageFile> files) => ScannedFiles = files;

    /// <summary>The pages, one file each, in the order scanned.</summary>
    public IReadOnlyList<StorageFile> ScannedFiles { get; }
}

/// <summary>A scanner: a SANE device.</summary>
public sealed class ImageScanner
{
    readonly string _id;
    readonly SaneOptions _options;

    ImageScanner(string id, SaneOptions options)
    {
        _id = id;
        _options = options;
        if (options.FeederSource is not null) FeederConfiguration = new ImageScannerFeederConfiguration(options);
        if (options.FlatbedSource is not null) FlatbedConfiguration = new ImageScannerFlatbedConfiguration(options);
    }

    /// <summary>The selector that makes <see cref="Enumeration.DeviceInformation.FindAllAsync"/> list scanners.</summary>
    public static string GetDeviceSelector() => Sane.ScannerSelector;

    /// <summary>The scanner with the SANE device name <paramref name="deviceId"/>, or null when it can't be opened
    /// (not there, busy, or scanimage isn't installed).</summary>
    public static IAsyncOperation<ImageScanner?> FromIdAsync(string deviceId)
    {
        ArgumentNullException.ThrowIfNull(deviceId);
        return TaskOperation<ImageScanner?>.Run(async () =>
            await Sane.ProbeAsync(deviceId).ConfigureAwait(false) is { } options ? new ImageScanner(deviceId, options) : null);
    }

    /// <summary>The feeder's settings, or null when the scanner has no feeder.</summary>
    public ImageScannerFeederConfiguration? FeederConfiguration { get; }

    /// <summary>The glass's settings, or null when the scanner has no flatbed.</summary>
    public ImageScannerFlatbedConfiguration? FlatbedConfiguration { get; }

    /// <summary>Whether the scanner has the source; it always has <see cref="ImageScannerScanSource.Default"/>.</summary>
    public bool IsScanSourceSupported(ImageScannerScanSource value) => value switch
    {
        ImageScannerScanSource.Default => true,
        ImageScannerScanSource.Flatbed => FlatbedConfiguration is not null,
        ImageScannerScanSource.Feeder => FeederConfiguration is not null,
        _ => false,
    };

    /// <summary>Scans from <paramref name="scanSource"/> and writes each page as a JPEG into
    /// <paramref name="storageFolder"/>, at the source's DesiredResolution when one was set. Progress is the
    /// number of pages written so far. Cancel kills scanimage; awaiting then throws
    /// <see cref="TaskCanceledException"/>. A source the scanner hasn't throws <see cref="ArgumentException"/>;
    /// SANE failing fails the operation with <see cref="COMException"/>. An empty feeder gives no files.</summary>
    public IAsyncOperationWithProgress<ImageScannerScanResult, uint> ScanFilesToFolderAsync(
        ImageScannerScanSource scanSource, StorageFolder storageFolder)
    {
        ArgumentNullException.ThrowIfNull(storageFolder);
        if (!IsScanSourceSupported(scanSource))
            throw new ArgumentException($"This scanner has no {scanSource}.", nameof(scanSource));
        (string? source, float? dpi, uint pages) = scanSource switch
        {
            ImageScannerScanSource.Feeder => (_options.FeederSource, FeederConfiguration!.Settings.AskedDpi,
                FeederConfiguration.MaxNumberOfPages),
            ImageScannerScanSource.Flatbed => (_options.FlatbedSource, FlatbedConfiguration!.Settings.AskedDpi, 1u),
            _ => ((string?)null, (float?)null, 1u),
        };
        if (!_options.Formats.Contains("jpeg"))
            throw new COMException("This scanimage can't write JPEG files.");
        string id = _id, folder = storageFolder.FolderPath;
        return new TaskOperationWithProgress<ImageScannerScanResult, uint>(async (report, cancel) =>
            new ImageScannerScanResult(
                (await Sane.ScanAsync(id, source, dpi, pages, folder, report, cancel).ConfigureAwait(false))
                .Select(path => new StorageFile(path)).ToList()));
    }
}
