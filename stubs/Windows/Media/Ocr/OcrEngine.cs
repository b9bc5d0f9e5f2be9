// A stand-in for the Windows Runtime API Windows.Media.Ocr.OcrEngine, handing on to Tesseract (Debian's
// tesseract-ocr and a language pack such as tesseract-ocr-eng). The bitmap goes to a temporary PPM picture,
// `tesseract <picture> stdout -l <language> tsv` gives the words with their pixel boxes, and those become
// OcrResult lines of OcrWords. Without Tesseract, or without a Tesseract language from the user's profile,
// there is no recognizer and TryCreateFromUserProfileLanguages gives null.
using System.ComponentModel;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using Windows.Foundation;
using Windows.Graphics.Imaging;
using WinRT;
using Language = Windows.Globalization.Language;

namespace Windows.Media.Ocr;

/// <summary>Reads the text in a bitmap, in one language.</summary>
public sealed class OcrEngine
{
    OcrEngine(Language language) => RecognizerLanguage = language;

    /// <summary>The largest width or height the engine reads, in pixels: Tesseract refuses a picture whose side
    /// doesn't fit in a signed 16-bit number.</summary>
    public static uint MaxImageDimension => (uint)short.MaxValue;

    /// <summary>The language this engine reads.</summary>
    public Language RecognizerLanguage { get; }

    /// <summary>An engine for the first of the user's languages that Tesseract has data for, or null when
    /// Tesseract isn't installed or has none of them.</summary>
    /// <remarks>The user's languages are the POSIX preference list LANGUAGE, then the UI culture (from LC_ALL,
    /// LC_MESSAGES or LANG). The C/POSIX locale is English.</remarks>
    public static OcrEngine? TryCreateFromUserProfileLanguages()
    {
        if (Tesseract.InstalledLanguages is not { } installed) return null;
        foreach (Language language in ProfileLanguages())
            if (installed.Contains(language.TesseractCode)) return new OcrEngine(language);
        return null;
    }

    /// <summary>Reads the words in <paramref name="bitmap"/>: lines of words, each with its box in the bitmap's
    /// pixels. Fails with <see cref="COMException"/> when Tesseract does.</summary>
    public IAsyncOperation<OcrResult> RecognizeAsync(SoftwareBitmap bitmap)
    {
        ArgumentNullException.ThrowIfNull(bitmap);
        // The pixel array is taken now, so disposing the bitmap while the work runs doesn't take it away.
        byte[] pixels = bitmap.Pixels;
        int width = bitmap.PixelWidth, height = bitmap.PixelHeight;
        string language = RecognizerLanguage.TesseractCode;
        return TaskOperation<OcrResult>.Run(() => Tesseract.RecognizeAsync(pixels, width, height, language));
    }

    static IEnumerable<Language> ProfileLanguages()
    {
        // LANGUAGE is gettext's preference list ("de_DE:en"); gettext itself ignores it in the C locale.
        CultureInfo ui = CultureInfo.CurrentUICulture;
        if (!Equals(ui, CultureInfo.InvariantCulture))
            foreach (string name in (Environment.GetEnvironmentVariable("LANGUAGE") ?? "")
                         .Split(':', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                if (FromPosixName(name) is { } listed)
                    yield return listed;
        yield return FromCulture(ui);
    }

    /// <summary>A POSIX locale name such as "pt_BR.UTF-8@euro" as a language; null when .NET doesn't know it.</summary>
    static Language? FromPosixName(string name)
    {
        string bare = name.Split('.', '@')[0];
        if (bare is "C" or "POSIX") return FromCulture(CultureInfo.InvariantCulture);
        try { return FromCulture(CultureInfo.GetCultureInfo(bare.Replace('_', '-'))); }
        catch (CultureNotFoundException) { return null; }
    }

    static Language FromCulture(CultureInfo culture)
    {
        if (Equals(culture, CultureInfo.InvariantCulture))
        {
            // The C locale speaks English.
            string english;
            try { english = CultureInfo.GetCultureInfo("en").DisplayName; }
            catch (CultureNotFoundException) { english = "English"; }
            // Globalization-invariant .NET names every culture "Invariant Language".
            if (english.StartsWith("Invariant", StringComparison.Ordinal)) english = "English";
            return new Language(english, "eng");
        }
        return new Language(culture.DisplayName, TesseractCode(culture));
    }

    /// <summary>Tesseract names its languages by ISO 639-2/T codes, apart from Chinese, which it splits by script.</summary>
    static string TesseractCode(CultureInfo culture)
    {
        if (culture.TwoLetterISOLanguageName == "zh")
        {
            string name = culture.Name;
            bool traditional = name.Contains("Hant", StringComparison.OrdinalIgnoreCase)
                || name.EndsWith("-TW", StringComparison.OrdinalIgnoreCase)
                || name.EndsWith("-HK", StringComparison.OrdinalIgnoreCase)
                || name.EndsWith("-MO", StringComparison.OrdinalIgnoreCase);
            return traditional ? "chi_tra" : "chi_sim";
        }
        return culture.ThreeLetterISOLanguageName;
    }
}

/// <summary>The tesseract program.</summary>
internal static class Tesseract
{
    static readonly Lazy<HashSet<string>?> Languages = new(FindLanguages);

    /// <summary>The languages Tesseract has data for ("eng", "osd", …), or null when it isn't installed.
    /// Asked once per process.</summary>
    public static HashSet<string>? InstalledLanguages => Languages.Value;

    static HashSet<string>? FindLanguages()
    {
        ProgramOutput listed;
        try
        {
            listed = ExternalProgram.RunAsync(ExternalProgram.Describe("tesseract", ["--list-langs"], cLocale: true))
                .GetAwaiter().GetResult();
        }
        catch (Win32Exception) { return null; } // not installed
        if (listed.ExitCode != 0) return null;
        // "List of available languages in "/usr/share/tesseract-ocr/5/tessdata/" (2):" then one name a line.
        var names = new HashSet<string>(StringComparer.Ordinal);
        bool inList = false;
        foreach (string line in (listed.Output + "\n" + listed.Errors).Split('\n', StringSplitOptions.TrimEntries))
        {
            if (line.StartsWith("List of available languages", StringComparison.Ordinal)) inList = true;
            else if (inList && line.Length > 0 && !line.Contains(' ')) names.Add(line);
        }
        return names;
    }

    /// <summary>Writes the pixels (Bgra8, premultiplied) to a temporary PPM picture and reads it.</summary>
    public static async Task<OcrResult> RecognizeAsync(byte[] pixels, int width, int height, string language)
    {
        string picture = Path.Combine(Path.GetTempPath(), $"norronix-ocr-{Guid.NewGuid():N}.ppm");
        try
        {
            WritePpm(picture, pixels, width, height);
            ProgramOutput read;
            try
            {
                read = await ExternalProgram.RunAsync(
                    ExternalProgram.Describe("tesseract", [picture, "stdout", "-l", language, "tsv"])).ConfigureAwait(false);
            }
            catch (Win32Exception error)
            {
                throw new COMException("Tesseract can't be started: " + error.Message);
            }
            if (read.ExitCode != 0)
                throw new COMException("Tesseract couldn't read the page: " + read.LastError("tesseract"));
            return ParseTsv(read.Output);
        }
        finally
        {
            try { File.Delete(picture); } catch (IOException) { }
        }
    }

    /// <summary>A binary PPM (P6): the premultiplied pixels laid over white, as a page on paper would be.</summary>
    static void WritePpm(string path, byte[] bgra, int width, int height)
    {
        using var file = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1 << 16);
        file.Write(Encoding.ASCII.GetBytes($"P6\n{width} {height}\n255\n"));
        var row = new byte[width * 3];
        for (int y = 0; y < height; y++)
        {
            int from = y * width * 4;
            for (int x = 0; x < width; x++)
            {
                int p = from + x * 4;
                int white = 255 - bgra[p + 3];
                // Premultiplied colour over white: colour + (1 - alpha) × 255, kept in range for malformed input.
                row[x * 3] = (byte)Math.Min(255, bgra[p + 2] + white);
                row[x * 3 + 1] = (byte)Math.Min(255, bgra[p + 1] + white);
                row[x * 3 + 2] = (byte)Math.Min(255, bgra[p] + white);
            }
            file.Write(row);
        }
    }

    /// <summary>Tesseract's TSV: a header, then rows of level, page_num, block_num, par_num, line_num, word_num,
    /// left, top, width, height, conf, text. Level 5 rows are words; words sharing page, block, paragraph and
    /// line numbers make one line, in the order Tesseract gives them.</summary>
    internal static OcrResult ParseTsv(string tsv)
    {
        var lines = new List<(string Key, List<OcrWord> Words)>();
        var byKey = new Dictionary<string, List<OcrWord>>(StringComparer.Ordinal);
        foreach (string row in tsv.Split('\n'))
        {
            string[] cells = row.TrimEnd('\r').Split('\t');
            if (cells.Length < 12 || cells[0] != "5") continue;
            string text = string.Join('\t', cells[11..]).Trim();
            if (text.Length == 0) continue;
            if (!int.TryParse(cells[6], NumberStyles.Integer, CultureInfo.InvariantCulture, out int left)
                || !int.TryParse(cells[7], NumberStyles.Integer, CultureInfo.InvariantCulture, out int top)
                || !int.TryParse(cells[8], NumberStyles.Integer, CultureInfo.InvariantCulture, out int w)
                || !int.TryParse(cells[9], NumberStyles.Integer, CultureInfo.InvariantCulture, out int h))
                continue;
            string key = string.Join('/', cells[1..5]);
            if (!byKey.TryGetValue(key, out List<OcrWord>? words))
            {
                words = [];
                byKey.Add(key, words);
                lines.Add((key, words));
            }
            words.Add(new OcrWord(text, new Rect(left, top, w, h)));
        }
        return new OcrResult(lines.Select(l => new OcrLine(l.Words)).ToList());
    }
}
