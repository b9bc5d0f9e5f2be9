using NorroNix.Engine.Internals.Pdf;

namespace NorroNix.Engine;

// ----------------------------------------------------------------------------
// ACCESSIBILITY -- tagged PDF, title/language, and the tag tools.
// ----------------------------------------------------------------------------
public enum AccessibilityStatus
{
    Passed, Warning, Failed,
    /// <summary>The name the app gives <see cref="Warning"/>: worth doing, not a failure; the same value.</summary>
    Advice = Warning
}

/// <summary>What an accessibility repair can put right.</summary>
public enum AccessibilityFix
{
    /// <summary>
    /// No repair to make; the check found nothing this list can put right.
    /// </summary>
    None,
    Tags,
    Title,
    Language,
    FieldDescriptions,
    /// <summary>The same repair as <see cref="FieldDescriptions"/>, under the name the check list gives it.</summary>
    FormFields = FieldDescriptions,
    /// <summary>Sets every page's tab order to document structure (/Tabs /S) so a keyboard user moves
    /// through the fields in the order they appear.</summary>
    TabOrder,
    LinkDescriptions,
    /// <summary>Builds a bookmark outline when the PDF has none -- read from its headings, or from plain
    /// bold lines when it has no tags to read.</summary>
    Bookmarks,
    RecognizeText,
    /// <summary>Writes a plain description under each picture the PDF has nothing to say about.</summary>
    DescribePictures,

    // The names the app's panel gives the same repairs; the same values.

    /// <summary><see cref="Tags"/>.</summary>
    Tag = Tags,
    /// <summary><see cref="DescribePictures"/>: alternative text for the pictures.</summary>
    Alternatives = DescribePictures,
}

public enum OpenStatus
{
    /// <summary>
    /// Opened is the only success; every other member names why the file could not be opened.
    /// </summary>
    Opened, FileNotFound, NeedsPassword, WrongPassword,
    /// <summary>
    /// TooLarge and CouldNotRead are kept apart from NotAPdfOrDamaged, so size and read failures
    /// are not reported as a broken PDF.
    /// </summary>
    NotAPdfOrDamaged, UnsupportedSecurity, TooLarge, CouldNotRead,
    /// <summary>Other names the app uses for Opened and FileNotFound; the same values.</summary>
    Ok = Opened, NotFound = FileNotFound
}
