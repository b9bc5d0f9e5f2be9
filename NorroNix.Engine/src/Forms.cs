using NorroNix.Engine.Internals.Pdf;

namespace NorroNix.Engine;

// ----------------------------------------------------------------------------
// FORMS -- AcroForm fields: list them, fill them, place new ones.
// ----------------------------------------------------------------------------
/// <summary>What kind of field it is. A level above the raw widget type.</summary>
public enum FormFieldKind
{
    /// <summary>
    /// Unknown covers a widget whose type maps to none of the other kinds.
    /// </summary>
    Unknown, Text, Checkbox, Radio, ComboBox, ListBox, Signature, PushButton
}

/// <summary>Kinds of field you can add by hand.</summary>
public enum NewFieldKind
{
    /// <summary>
    /// A single-line text box; MultilineText is its several-line form.
    /// </summary>
    Text,
    /// <summary>A text box the reader can type several lines into.</summary>
    MultilineText,
    Checkbox,
    Signature
}
