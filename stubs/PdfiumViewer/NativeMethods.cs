// A replacement for PdfiumViewer written for this project: the calls into PDFium that it makes,
// as documented in the C headers of the bblanchon.PDFium.Linux package.
using System;
using System.Runtime.InteropServices;

namespace PdfiumViewer
{
    internal static class NativeMethods
    {
        private const string Pdfium = "pdfium";

        internal const int FPDF_ANNOT = 0x01;
        internal const int FPDFBitmap_BGRA = 4;
        internal const int FPDF_MATCHCASE = 0x01;
        internal const int FPDF_MATCHWHOLEWORD = 0x02;
        internal const int FPDF_NO_INCREMENTAL = 1 << 1;
        internal const int PDFACTION_GOTO = 1;
        internal const int PDFACTION_URI = 3;

        private static readonly object InitSync = new object();
        private static bool initialized;

        // PDFium is set up once for the process, before the first document is opened.
        internal static void EnsureLibrary()
        {
            lock (InitSync)
            {
                if (!initialized)
                {
                    FPDF_InitLibrary();
                    initialized = true;
                }
            }
        }

        [StructLayout(LayoutKind.Sequential)]
        internal struct FS_RECTF
        {
            public float Left;
            public float Top;
            public float Right;
            public float Bottom;
        }

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal delegate int WriteBlockHandler(IntPtr self, IntPtr data, UIntPtr size);

        [StructLayout(LayoutKind.Sequential)]
        internal struct FPDF_FILEWRITE
        {
            public int Version;
            public WriteBlockHandler WriteBlock;
        }

        [DllImport(Pdfium)] internal static extern void FPDF_InitLibrary();
        [DllImport(Pdfium)] internal static extern IntPtr FPDF_LoadDocument([MarshalAs(UnmanagedType.LPStr)] string path, [MarshalAs(UnmanagedType.LPStr)] string password);
        [DllImport(Pdfium)] internal static extern UIntPtr FPDF_GetLastError();
        [DllImport(Pdfium)] internal static extern void FPDF_CloseDocument(IntPtr document);
        [DllImport(Pdfium)] internal static extern int FPDF_GetPageCount(IntPtr document);
        [DllImport(Pdfium)] internal static extern int FPDF_GetPageSizeByIndex(IntPtr document, int pageIndex, out double width, out double height);
        [DllImport(Pdfium)] internal static extern IntPtr FPDF_LoadPage(IntPtr document, int pageIndex);
        [DllImport(Pdfium)] internal static extern void FPDF_ClosePage(IntPtr page);
        [DllImport(Pdfium)] internal static extern int FPDF_GetPageBoundingBox(IntPtr page, out FS_RECTF rect);
        [DllImport(Pdfium)] internal static extern void FPDF_RenderPageBitmap(IntPtr bitmap, IntPtr page, int startX, int startY, int sizeX, int sizeY, int rotate, int flags);
        [DllImport(Pdfium)] internal static extern int FPDF_DeviceToPage(IntPtr page, int startX, int startY, int sizeX, int sizeY, int rotate, int deviceX, int deviceY, out double pageX, out double pageY);
        [DllImport(Pdfium)] internal static extern int FPDF_PageToDevice(IntPtr page, int startX, int startY, int sizeX, int sizeY, int rotate, double pageX, double pageY, out int deviceX, out int deviceY);
        [DllImport(Pdfium)] internal static extern IntPtr FPDFBitmap_CreateEx(int width, int height, int format, IntPtr firstScan, int stride);
        [DllImport(Pdfium)] internal static extern int FPDFBitmap_FillRect(IntPtr bitmap, int left, int top, int width, int height, uint color);
        [DllImport(Pdfium)] internal static extern void FPDFBitmap_Destroy(IntPtr bitmap);
        [DllImport(Pdfium)] internal static extern IntPtr FPDFText_LoadPage(IntPtr page);
        [DllImport(Pdfium)] internal static extern void FPDFText_ClosePage(IntPtr textPage);
        [DllImport(Pdfium)] internal static extern IntPtr FPDFText_FindStart(IntPtr textPage, [MarshalAs(UnmanagedType.LPArray)] byte[] findWhat, UIntPtr flags, int startIndex);
        [DllImport(Pdfium)] internal static extern int FPDFText_FindNext(IntPtr search);
        [DllImport(Pdfium)] internal static extern int FPDFText_GetSchResultIndex(IntPtr search);
        [DllImport(Pdfium)] internal static extern int FPDFText_GetSchCount(IntPtr search);
        [DllImport(Pdfium)] internal static extern void FPDFText_FindClose(IntPtr search);
        [DllImport(Pdfium)] internal static extern int FPDFText_CountRects(IntPtr textPage, int startIndex, int count);
        [DllImport(Pdfium)] internal static extern int FPDFText_GetRect(IntPtr textPage, int rectIndex, out double left, out double top, out double right, out double bottom);
        [DllImport(Pdfium)] internal static extern IntPtr FPDFLink_GetLinkAtPoint(IntPtr page, double x, double y);
        [DllImport(Pdfium)] internal static extern IntPtr FPDFLink_GetDest(IntPtr document, IntPtr link);
        [DllImport(Pdfium)] internal static extern IntPtr FPDFLink_GetAction(IntPtr link);
        [DllImport(Pdfium)] internal static extern UIntPtr FPDFAction_GetType(IntPtr action);
        [DllImport(Pdfium)] internal static extern IntPtr FPDFAction_GetDest(IntPtr document, IntPtr action);
        [DllImport(Pdfium)] internal static extern UIntPtr FPDFAction_GetURIPath(IntPtr document, IntPtr action, byte[] buffer, UIntPtr length);
        [DllImport(Pdfium)] internal static extern int FPDFDest_GetDestPageIndex(IntPtr document, IntPtr dest);
        [DllImport(Pdfium)] internal static extern int FPDF_SaveAsCopy(IntPtr document, ref FPDF_FILEWRITE fileWrite, uint flags);
    }
}
