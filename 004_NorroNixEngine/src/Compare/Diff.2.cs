using System.Runtime.CompilerServices;

namespace NorroNix.Engine.Compare;

// ----------------------------------------------------------------------------
// DIFF -- the comparison itself: pair the pages, align the words, group the changes.
// ----------------------------------------------------------------------------
/// <summary>What kind of change one section of a comparison is.</summary>
public enum ChangeKind
{
    Added, Removed, Reworded, LooksDifferent, PageAdded, PageRemoved,

    // The names the app's change list gives the same kinds; the same values.

    /// <summary><see cref="Added"/>: words that are new.</summary>
    Insertion = Added,
    /// <summary><see cref="Removed"/>: words taken out.</summary>
    Deletion = Removed,
    /// <summary><see cref="Reworded"/>: words that became other words.</summary>
    Replaced = Reworded,
    /// <summary><see cref="LooksDifferent"/>: the same words in another look.</summary>
    LookChanged = LooksDifferent,
    /// <summary><see cref="LooksDifferent"/>: a part of the page other than words (a picture, drawing, signature or layout) that looks different.</summary>
    Picture = LooksDifferent,
    /// <summary><see cref="PageAdded"/>.</summary>
    NewPage = PageAdded
}
