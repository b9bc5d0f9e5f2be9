global using NorroNix.Engine.Internals.Pdf;

using PDFiumCore;

namespace NorroNix.Engine.Internals.Pdf;

/// <summary>
/// The one way into PDFium. PDFium is not thread-safe and keeps one set of globals for every
/// document, so every call into it runs here, one at a time, behind a single process-wide lock.
/// The library is started on the first call and stays started for the life of the process.
/// </summary>
internal static class Pdfium
{
    private static readonly object Gate = new();

    /// <summary>Set, under the lock, once FPDF_InitLibrary has returned.</summary>
    private static bool _started;

    /// <summary>
    /// Runs <paramref name="work"/> with PDFium to itself and returns what it returns. A call made
    /// from inside another call (the lock is re-entrant) runs straight away, so helpers that are
    /// reached both from inside and outside a job need no special care.
    /// </summary>
    public static T Run<T>(Func<T> work)
    {
        ArgumentNullException.ThrowIfNull(work);
        lock (Gate)
        {
            Start();
            return work();
        }
    }

    /// <inheritdoc cref="Run{T}(Func{T})" />
    public static void Run(Action work)
    {
        ArgumentNullException.ThrowIfNull(work);
        lock (Gate)
        {
            Start();
            work();
        }
    }

    /// <summary>Starts the library the first time any job runs. Called with the lock held.</summary>
    private static void Start()
    {
        if (_started) return;
        fpdfview.FPDF_InitLibrary();
        _started = true;
    }
}
