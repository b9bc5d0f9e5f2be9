using System.Reflection;
using PDFiumCore;

namespace NorroNix.Engine;

/// <summary>What the engine is built on, for the About box.</summary>
public static class PdfEngineInfo
{
    /// <summary>
    /// The PDFium build the engine reads, draws and edits with, such as "PDFium 147.0.7690", as
    /// the binding records it; "PDFium" alone when it doesn't say.
    /// </summary>
    public static string Version { get; } =
        typeof(fpdfview).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(a => a.Key == "PdfiumVersion")?.Value is { Length: > 0 } version
            ? "PDFium " + version
            : "PDFium";
}
