using System.Buffers.Binary;
using NorroNix.Engine.Cos;

namespace NorroNix.Engine.Cos;

/// <summary>
/// The place a new field goes: the 0-based page, the kind, the name and label, whether it
/// blocks signing, the rectangle in the page-visible space a reader draws, and the page's rotation.
/// </summary>
internal sealed record PlacedField(int PageIndex, NewFieldKind Kind, string Name, string Label,
    bool Required, double Left, double Bottom, double Right, double Top, int PageRotation);
