// Stand-in: a minimal P/Invoke binding of PDFium's C API, holding only the members that
// NorroNix's engine (NorroNix.Engine) calls. It replaces the PDFiumCore binding, which no
// package registry here serves; the native library is libpdfium.so from bblanchon.PDFium.Linux.

using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;

namespace PDFiumCore;

/// <summary>Members of fpdf_save.h.</summary>
public static unsafe partial class fpdf_save
{
    /// <summary>
    /// Saves a copy through <paramref name="fileWrite"/>'s WriteBlock, called synchronously on this
    /// thread. <paramref name="flags"/>: 1 incremental, 2 no incremental, 3 remove security.
    /// An exception thrown by WriteBlock fails that block and is rethrown once PDFium returns.
    /// </summary>
    public static int FPDF_SaveAsCopy(FpdfDocumentT document, FPDF_FILEWRITE_ fileWrite, ulong flags)
    {
        ArgumentNullException.ThrowIfNull(fileWrite);
        var writeBlock = fileWrite.WriteBlock ?? throw new ArgumentException("WriteBlock is not set.", nameof(fileWrite));
        ExceptionDispatchInfo? thrown = null;
        // The native callback takes unsigned long, whose width depends on the platform; this
        // thunk converts it for the caller's delegate.
        WriteBlockCallback thunk = (self, data, size) =>
        {
            if (thrown is not null) return 0;
            try { return writeBlock(self, data, size.Value); }
            catch (Exception e) { thrown = ExceptionDispatchInfo.Capture(e); return 0; }
        };
        var native = new NativeFileWrite
        {
            version = fileWrite.Version,
            WriteBlock = Marshal.GetFunctionPointerForDelegate(thunk),
        };
        int result = Native.FPDF_SaveAsCopy(Handle.Of(document), &native, new CULong((nuint)flags));
        GC.KeepAlive(thunk);
        thrown?.Throw();
        return result;
    }

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int WriteBlockCallback(IntPtr self, IntPtr data, CULong size);

    [StructLayout(LayoutKind.Sequential)]
    private struct NativeFileWrite
    {
        public int version;
        public IntPtr WriteBlock;
    }

    private static partial class Native
    {
        [LibraryImport("pdfium")]
        internal static partial int FPDF_SaveAsCopy(IntPtr document, NativeFileWrite* file_write, CULong flags);
    }
}
