// Part of a stand-in for the Windows Runtime API Windows.Devices.Scanners: the SANE side. Scanners are listed with
// `scanimage -f`, a scanner's sources, resolutions and file formats are read from `scanimage -d <id> --help`, and a
// scan is `scanimage --batch` writing JPEG pages. SANE's built-in virtual scanner, the `test` backend, is switched
// on by a SANE config folder whose dll.conf says `test`, named by the SANE_CONFIG_DIR environment variable.
using System.ComponentModel;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using WinRT;

namespace Windows.Devices.Scanners;

/// <summary>A scanner SANE lists: its device name and what a person calls it.</summary>
internal sealed record SaneDevice(string Id, string Name);

/// <summary>What <c>scanimage -d &lt;id&gt; --help</c> says about one scanner.</summary>
/// <param name="Sources">The values of its --source option, or null when it has none (one source only).</param>
/// <param name="Resolutions">Its --resolution constraint, or null when it has no resolution to set.</param>
/// <param name="CurrentResolution">The resolution it is set to, or 0 when that can't be read.</param>
/// <param name="Formats">The file formats this scanimage writes ("pnm", "jpeg", …).</param>
internal sealed record SaneOptions(
    IReadOnlyList<string>? Sources,
    ResolutionConstraint? Resolutions,
    float CurrentResolution,
    IReadOnlySet<string> Formats)
{
    /// <summary>The --source value for the document feeder, or null when it has none. A one-sided feeder is
    /// preferred to a duplex or back-side one.</summary>
    public string? FeederSource => Sources?
        .Where(s => Regex.IsMatch(s, @"\bADF\b|feeder", RegexOptions.IgnoreCase))
        .OrderBy(s => Regex.IsMatch(s, "duplex|back|rear", RegexOptions.IgnoreCase))
        .FirstOrDefault();

    /// <summary>The --source value for the glass: "" when the scanner has no --source option (its one source is
    /// taken to be a flatbed, as SANE front ends do), null when none of its sources is a flatbed.</summary>
    public string? FlatbedSource => Sources is null
        ? ""
        : Sources.FirstOrDefault(s => Regex.IsMatch(s, "flatbed|document table|glass|platen", RegexOptions.IgnoreCase));
}

/// <summary>The resolutions a scanner accepts: a list, or a range with a step (0 for any value in it).</summary>
internal sealed record ResolutionConstraint(IReadOnlyList<float>? Values, float Min, float Max, float Step)
{
    public bool Accepts(float dpi)
    {
        if (Values is not null) return Values.Contains(dpi);
        if (dpi < Min || dpi > Max) return false;
        if (Step <= 0) return true;
        double steps = (dpi - Min) / Step;
        return Math.Abs(steps - Math.Round(steps)) < 1e-6;
    }
}

/// <summary>Runs scanimage.</summary>
internal static partial class Sane
{
    /// <summary>The device selector of <see cref="ImageScanner.GetDeviceSelector"/>.</summary>
    public const string ScannerSelector = "SANE image scanners (scanimage -L)";

    const string Program = "scanimage";

    /// <summary>SANE's scanners; empty when scanimage isn't installed. SANE failing throws
    /// <see cref="COMException"/>.</summary>
    public static async Task<IReadOnlyList<SaneDevice>> ListAsync()
    {
        ProgramOutput listed;
        try
        {
            // A tab between the device name and the vendor and model: device names hold no tabs.
            listed = await ExternalProgram.RunAsync(
                ExternalProgram.Describe(Program, ["--formatted-device-list=%d\t%v %m%n"], cLocale: true)).ConfigureAwait(false);
        }
        catch (Win32Exception) { return []; }
        if (listed.ExitCode != 0)
            throw new COMException("SANE couldn't list the scanners: " + listed.LastError(Program));
        var devices = new List<SaneDevice>();
        foreach (string line in listed.Output.Split('\n'))
        {
            string[] parts = line.TrimEnd('\r').Split('\t', 2);
            if (parts.Length == 2 && parts[0].Length > 0)
                devices.Add(new SaneDevice(parts[0], parts[1].Trim() is { Length: > 0 } name ? name : parts[0]));
        }
        return devices;
    }

    /// <summary>The scanner's options, or null when it can't be opened (or scanimage isn't installed).</summary>
    public static async Task<SaneOptions?> ProbeAsync(string id)
    {
        ProgramOutput help;
        try
        {
            // The C locale keeps scanimage's headings in English, as parsed here.
            help = await ExternalProgram.RunAsync(
                ExternalProgram.Describe(Program, ["--device-name=" + id, "--help"], cLocale: true)).ConfigureAwait(false);
        }
        catch (Win32Exception) { return null; }
        // scanimage prints its usage either way; the device's own options follow only when it opened.
        if (help.ExitCode != 0 || !help.Output.Contains("Options specific to device", StringComparison.Ordinal))
            return null;

        IReadOnlyList<string>? sources = null;
        ResolutionConstraint? resolutions = null;
        float current = 0;
        var formats = new HashSet<string>(StringComparer.Ordinal);
        foreach (string line in help.Output.Split('\n'))
        {
            if (FormatLine().Match(line) is { Success: true } format)
                formats.UnionWith(format.Groups["values"].Value.Split('|'));
            else if (SourceLine().Match(line) is { Success: true } source && source.Groups["current"].Value != "inactive")
                sources = source.Groups["values"].Value.Split('|');
            else if (ResolutionLine().Match(line) is { Success: true } resolution
                     && resolution.Groups["current"].Value != "inactive")
            {
                resolutions = ParseResolutions(resolution.Groups["values"].Value, resolution.Groups["step"].Value);
                current = Number(resolution.Groups["current"].Value) ?? 0;
            }
        }
        return new SaneOptions(sources, resolutions, current, formats);
    }

    static ResolutionConstraint? ParseResolutions(string values, string step)
    {
        // "1..1200" with "(in steps of 1)", or "75|150|300|600".
        string[] range = values.Split("..");
        if (range.Length == 2 && Number(range[0]) is { } min && Number(range[1]) is { } max)
            return new ResolutionConstraint(null, min, max, Number(step) ?? 0);
        List<float> listed = values.Split('|').Select(Number).OfType<float>().ToList();
        return listed.Count > 0 ? new ResolutionConstraint(listed, listed.Min(), listed.Max(), 0) : null;
    }

    static float? Number(string text) =>
        float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out float value) ? value : null;

    /// <summary>Scans with <c>scanimage --batch</c> into a private temporary folder, moving each JPEG page into
    /// <paramref name="folder"/> as scanimage finishes it and reporting the count so far. Cancelling kills
    /// scanimage and throws <see cref="OperationCanceledException"/>.</summary>
    /// <param name="source">The --source value, or null to leave the scanner's own.</param>
    /// <param name="dpi">The --resolution, or null to leave the scanner's own.</param>
    /// <param name="pages">How many pages at most; 0 for all the feeder holds.</param>
    public static async Task<IReadOnlyList<string>> ScanAsync(string id, string? source, float? dpi, uint pages,
        string folder, Action<uint> report, CancellationToken cancel)
    {
        cancel.ThrowIfCancellationRequested();
        string work = Directory.CreateTempSubdirectory("norronix-sane-").FullName;
        var files = new List<string>();
        try
        {
            var arguments = new List<string> { "--device-name=" + id };
            if (!string.IsNullOrEmpty(source)) arguments.Add("--source=" + source);
            if (dpi is { } resolution) arguments.Add("--resolution=" + resolution.ToString(CultureInfo.InvariantCulture));
            arguments.Add("--format=jpeg");
            arguments.Add("--batch=" + Path.Combine(work, "page%d.jpg"));
            // Each finished page's file name is printed on its own line, flushed at once.
            arguments.Add("--batch-print");
            if (pages > 0) arguments.Add("--batch-count=" + pages.ToString(CultureInfo.InvariantCulture));

            System.Diagnostics.Process process;
            try
            {
                process = System.Diagnostics.Process.Start(ExternalProgram.Describe(Program, arguments))
                    ?? throw new COMException("scanimage didn't start.");
            }
            catch (Win32Exception error) { throw new COMException("SANE's scanimage can't be started: " + error.Message); }
            using (process)
            {
                process.StandardInput.Close();
                Task<string> errors = process.StandardError.ReadToEndAsync(CancellationToken.None);
                using (cancel.Register(() => ExternalProgram.Kill(process)))
                try
                {
                    while (await process.StandardOutput.ReadLineAsync(CancellationToken.None).ConfigureAwait(false) is { } line)
                    {
                        string page = line.Trim();
                        if (page.Length == 0 || !File.Exists(page) || cancel.IsCancellationRequested) continue;
                        files.Add(MoveInto(page, folder, files.Count + 1));
                        report((uint)files.Count);
                    }
                    await process.WaitForExitAsync(CancellationToken.None).ConfigureAwait(false);
                    string errorText = await errors.ConfigureAwait(false);
                    cancel.ThrowIfCancellationRequested();
                    // Exit status 7 is SANE_STATUS_NO_DOCS: an empty feeder, which means no pages rather than a failure.
                    if (process.ExitCode == 0 || (process.ExitCode == 7 && files.Count == 0))
                        return files;
                    throw new COMException(new ProgramOutput(process.ExitCode, "", errorText).LastError(Program) is
                        { Length: > 0 } why ? why + "." : $"scanimage ended with status {process.ExitCode}.");
                }
                catch
                {
                    // A page that can't be moved ends the scan too.
                    ExternalProgram.Kill(process);
                    throw;
                }
            }
        }
        finally
        {
            try { Directory.Delete(work, recursive: true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
    }

    /// <summary>Moves a scanned page into the folder as "Scan 001.jpg", the first free number from
    /// <paramref name="number"/> on, so files already there are kept.</summary>
    static string MoveInto(string page, string folder, int number)
    {
        for (int n = number; ; n++)
        {
            string target = Path.Combine(folder, $"Scan {n:D3}.jpg");
            if (File.Exists(target) || Directory.Exists(target)) continue;
            try
            {
                File.Move(page, target, overwrite: false);
                return target;
            }
            catch (IOException) when (File.Exists(target)) { } // taken meanwhile: try the next number
        }
    }

    [GeneratedRegex(@"^\s*--format=(?<values>[a-z|]+)\s")]
    private static partial Regex FormatLine();

    // "    --source Flatbed|Automatic Document Feeder [Flatbed]": the values may hold spaces; the last [...] is
    // the current value.
    [GeneratedRegex(@"^\s*--source\s+(?<values>.+)\s+\[(?<current>[^\]]*)\]\s*$")]
    private static partial Regex SourceLine();

    // "    --resolution 1..1200dpi (in steps of 1) [300]" or "    --resolution 75|150|300|600dpi [75]".
    [GeneratedRegex(@"^\s*--resolution\s+(?<values>[0-9.|]+)dpi(?:\s+\(in steps of (?<step>[0-9.]+)\))?\s+\[(?<current>[^\]]*)\]")]
    private static partial Regex ResolutionLine();
}
