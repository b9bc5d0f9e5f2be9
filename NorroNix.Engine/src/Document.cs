using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using NorroNix.Engine.Compare;
using NorroNix.Engine.Internals.Pdf;

namespace NorroNix.Engine;

// ----------------------------------------------------------------------------
// DOCUMENT -- opening, saving, and rendering a page.
// ----------------------------------------------------------------------------

/// <summary>
/// Supplies JPEG bytes for an image, given its pixels, whether to encode it in gray, and the
/// quality to encode at.
/// </summary>
public delegate byte[] JpegEncoder(RenderedPage pixels, bool gray, int quality);

/// <summary>The page size used when a picture becomes a page.</summary>
public enum PicturePageSize { Letter, A4, SameAsPicture }
