// A stand-in for the Windows Runtime API Windows.Globalization.Language: the language the stand-in's text
// recognizer (Tesseract) reads, holding only what the NorroNix app reads of it (OcrEngine.RecognizerLanguage).
namespace Windows.Globalization;

/// <summary>A language, as the user sees its name.</summary>
public sealed class Language
{
    internal Language(string displayName, string tesseractCode)
    {
        DisplayName = displayName;
        TesseractCode = tesseractCode;
    }

    /// <summary>The language's name in the user's language, for example "English (United States)".</summary>
    public string DisplayName { get; }

    /// <summary>The name of Tesseract's data for this language ("eng", "deu", "chi_sim").</summary>
    internal string TesseractCode { get; }
}
