using NorroNix.Engine.Internals.Pdf;

namespace NorroNix.Engine;

// ----------------------------------------------------------------------------
// ACCESSIBILITY -- tagged PDF, title/language, and the tag tools.
// ----------------------------------------------------------------------------
public enum AccessibilityStatus { Passed, Warning, Failed }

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
    /// <summary>Sets every page's tab order to document structure (/Tabs /S) so a keyboard user moves
    /// through the fields in the order they appear.</summary>
    TabOrder,
    LinkDescriptions,
    /// <summary>Builds a bookmark outline when the PDF has none -- read from its headings, or from plain
    /// bold lines when it has no tags to read.</summary>
    Bookmarks,
    RecognizeText,
    /// <summary>Writes a plain description under each picture the PDF has nothing to say about.</summary>
    DescribePictures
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
    NotAPdfOrDamaged, UnsupportedSecurity, TooLarge, CouldNotRead
}
