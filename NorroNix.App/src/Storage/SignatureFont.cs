namespace NorroNix.App.Storage;

/// <summary>
/// The look of a typed signature: Casual is Homemade Apple, Elegant is Great Vibes. Handwritten
/// marks artwork that was drawn or is a picture, so no font was chosen for it.
/// </summary>
internal enum SignatureFont { Handwritten, Casual, Elegant }
