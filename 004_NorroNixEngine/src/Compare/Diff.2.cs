using System.Runtime.CompilerServices;

namespace NorroNix.Engine.Compare;

// ----------------------------------------------------------------------------
// DIFF -- the comparison itself: pair the pages, align the words, group the changes.
// ----------------------------------------------------------------------------
/// <summary>What kind of change one section of a comparison is.</summary>
public enum ChangeKind
{
    Added, Removed, Reworded, LooksDifferent, PageAdded, PageRemoved
}
