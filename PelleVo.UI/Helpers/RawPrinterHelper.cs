/*
 * Pushes a byte array straight into a Windows print queue through the spooler: open the printer,
 * start a RAW document, start a page, write the bytes, then end the page, end the document and
 * close the handle. The short overload discards the error code, while the long one reports the
 * Win32 error of whichever step failed. Nested try/finally blocks make each End call run only
 * after its matching Start succeeded. The outer finally frees both unmanaged buffers and the
 * printer handle on every exit path.
 */
using System.Runtime.InteropServices;

namespace PelleVo.UI.Helpers;

/// <summary>
/// Sends raw ESC/POS bytes to a Windows printer queue using spooler API.
/// Works for USB, LPT and network printers where driver supports RAW.
/// </summary>
public static class RawPrinterHelper
{
    /// <summary>
    /// Sequential ANSI layout mirrors the level-1 DOC_INFO_1A structure that StartDocPrinterA
    /// reads, with each string marshalled as an ANSI char pointer.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    private struct DOCINFOA
    {
        [MarshalAs(UnmanagedType.LPStr)] public string pDocName;
        /// <summary>
        /// Left null, so the job goes to the printer's port rather than to a file.
        /// </summary>
        [MarshalAs(UnmanagedType.LPStr)] public string pOutputFile;
        /// <summary>
        /// "RAW" makes the spooler hand the bytes to the device unchanged instead of rendering them
        /// through the driver.
        /// </summary>
        [MarshalAs(UnmanagedType.LPStr)] public string pDataType;
    }

    /// <summary>
    /// ExactSpelling binds the ANSI "A" export as named. SetLastError lets
    /// Marshal.GetLastWin32Error read this call's error code.
    /// </summary>
    [DllImport("winspool.Drv", EntryPoint = "OpenPrinterA", SetLastError = true, CharSet = CharSet.Ansi, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
    private static extern bool OpenPrinter([MarshalAs(UnmanagedType.LPStr)] string pPrinterName, out nint phPrinter, nint pDefault);

    [DllImport("winspool.Drv", EntryPoint = "ClosePrinter", SetLastError = true, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
    private static extern bool ClosePrinter(nint hPrinter);

    [DllImport("winspool.Drv", EntryPoint = "StartDocPrinterA", SetLastError = true, CharSet = CharSet.Ansi, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
    private static extern int StartDocPrinter(nint hPrinter, int level, nint pDocInfo);

    [DllImport("winspool.Drv", EntryPoint = "EndDocPrinter", SetLastError = true, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
    private static extern bool EndDocPrinter(nint hPrinter);

    [DllImport("winspool.Drv", EntryPoint = "StartPagePrinter", SetLastError = true, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
    private static extern bool StartPagePrinter(nint hPrinter);

    [DllImport("winspool.Drv", EntryPoint = "EndPagePrinter", SetLastError = true, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
    private static extern bool EndPagePrinter(nint hPrinter);

    /// <summary>
    /// dwWritten receives how many bytes the spooler accepted, which can be fewer than dwCount.
    /// </summary>
    [DllImport("winspool.Drv", EntryPoint = "WritePrinter", SetLastError = true, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
    private static extern bool WritePrinter(nint hPrinter, nint pBytes, int dwCount, out int dwWritten);

    public static bool SendBytesToPrinter(string printerName, byte[] bytes, string documentName = "Thermal Receipt")
    {
        // Discards the error code; callers that need to explain a failure use the overload below.
        return SendBytesToPrinter(printerName, bytes, out _, documentName);
    }

    /// <summary>
    /// Sends RAW bytes to a Windows printer queue. On failure, <paramref name="lastWin32Error"/> holds
    /// <see cref="Marshal.GetLastWin32Error"/> from the failing call (0 if none was captured).
    /// </summary>
    public static bool SendBytesToPrinter(string printerName, byte[] bytes, out int lastWin32Error, string documentName = "Thermal Receipt")
    {
        lastWin32Error = 0;
        // An empty printer name or an empty payload fails at once with error 0 and no spooler
        // call.
        if (string.IsNullOrWhiteSpace(printerName) || bytes.Length == 0) return false;

        // All three start at zero so the outer finally releases only what was actually obtained.
        var hPrinter = nint.Zero;
        var pDocInfo = nint.Zero;
        var pRaw = nint.Zero;

        try
        {
            // A true return with a zero handle is also treated as failure, since every later call
            // needs a valid handle.
            if (!OpenPrinter(printerName.Trim(), out hPrinter, nint.Zero) || hPrinter == nint.Zero)
            {
                lastWin32Error = Marshal.GetLastWin32Error();
                return false;
            }

            var di = new DOCINFOA
            {
                pDocName = documentName,
                pDataType = "RAW"
            };

            // fDeleteOld is false because the freshly allocated buffer holds no earlier structure
            // to release.
            pDocInfo = Marshal.AllocHGlobal(Marshal.SizeOf(di));
            Marshal.StructureToPtr(di, pDocInfo, false);

            // StartDocPrinter returns a job id or 0 on failure. Level 1 matches the DOCINFOA
            // layout passed in.
            if (StartDocPrinter(hPrinter, 1, pDocInfo) == 0)
            {
                lastWin32Error = Marshal.GetLastWin32Error();
                return false;
            }

            try
            {
                if (!StartPagePrinter(hPrinter))
                {
                    lastWin32Error = Marshal.GetLastWin32Error();
                    return false;
                }

                try
                {
                    // WritePrinter takes a pointer, so the managed array is copied into a native
                    // buffer of the same length, for example 3 bytes into a 3-byte block.
                    pRaw = Marshal.AllocHGlobal(bytes.Length);
                    Marshal.Copy(bytes, 0, pRaw, bytes.Length);
                    var ok = WritePrinter(hPrinter, pRaw, bytes.Length, out var written);
                    // Only written > 0 is checked, so a write that accepts 40 of 100 bytes still
                    // returns true.
                    if (!ok || written <= 0)
                        lastWin32Error = Marshal.GetLastWin32Error();
                    return ok && written > 0;
                }
                finally
                {
                    // Runs before EndDocPrinter in the outer finally, keeping the spooler's
                    // page-then-document order. Its result is ignored so the write result stands.
                    _ = EndPagePrinter(hPrinter);
                }
            }
            finally
            {
                _ = EndDocPrinter(hPrinter);
            }
        }
        catch
        {
            // Covers exceptions from marshalling or allocation; the code returned is whatever
            // Win32 error was last recorded, possibly 0.
            lastWin32Error = Marshal.GetLastWin32Error();
            return false;
        }
        finally
        {
            // By this point EndDocPrinter has already run in the inner finally, so the handle is
            // closed last.
            if (pRaw != nint.Zero) Marshal.FreeHGlobal(pRaw);
            if (pDocInfo != nint.Zero) Marshal.FreeHGlobal(pDocInfo);
            if (hPrinter != nint.Zero) _ = ClosePrinter(hPrinter);
        }
    }
}
