// A replacement for PdfiumViewer written for this project: a PDF document opened by PDFium, with
// page sizes, text search, text bounds, links, saving, rendering and printing.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;

namespace PdfiumViewer
{
    public enum PdfPrintMode
    {
        AdjustDpi,
    }

    /// <summary>
    /// A run of characters on one page, as PDFium's text page counts them.
    /// </summary>
    public struct PdfTextSpan
    {
        public PdfTextSpan(int page, int offset, int length)
        {
            Page = page;
            Offset = offset;
            Length = length;
        }

        public int Page { get; }
        public int Offset { get; }
        public int Length { get; }
    }

    public sealed class PdfMatch
    {
        internal PdfMatch(PdfTextSpan textSpan)
        {
            TextSpan = textSpan;
        }

        public PdfTextSpan TextSpan { get; }
        public int Page { get { return TextSpan.Page; } }
    }

    public sealed class PdfMatches
    {
        internal PdfMatches(IList<PdfMatch> items)
        {
            Items = items;
        }

        public IList<PdfMatch> Items { get; }
    }

    /// <summary>
    /// Bounds are in points from the page's top-left corner, y growing downwards.
    /// </summary>
    public struct PdfRectangle
    {
        public PdfRectangle(int page, RectangleF bounds)
        {
            Page = page;
            Bounds = bounds;
        }

        public int Page { get; }
        public RectangleF Bounds { get; }
    }

    public struct PdfPoint
    {
        public PdfPoint(int page, PointF location)
        {
            Page = page;
            Location = location;
            IsValid = true;
        }

        public bool IsValid { get; }
        public int Page { get; }
        public PointF Location { get; }
    }

    public sealed class PdfPageLink
    {
        internal PdfPageLink(int? targetPage, string uri)
        {
            TargetPage = targetPage;
            Uri = uri;
        }

        /// <summary>The 0-based page a document link goes to, or null for a URI link.</summary>
        public int? TargetPage { get; }
        public string Uri { get; }
    }

    public sealed class PdfDocument : IDisposable
    {
        private IntPtr document;
        private readonly Dictionary<int, IntPtr> pages = new Dictionary<int, IntPtr>();

        private PdfDocument(IntPtr document)
        {
            this.document = document;
            int count = NativeMethods.FPDF_GetPageCount(document);
            List<SizeF> sizes = new List<SizeF>();
            for (int index = 0; index < count; index++)
            {
                double width;
                double height;
                NativeMethods.FPDF_GetPageSizeByIndex(document, index, out width, out height);
                sizes.Add(new SizeF((float)width, (float)height));
            }
            PageSizes = sizes.AsReadOnly();
        }

        public static PdfDocument Load(IWin32Window owner, string path)
        {
            return Load(path);
        }

        public static PdfDocument Load(string path)
        {
            NativeMethods.EnsureLibrary();
            IntPtr handle = NativeMethods.FPDF_LoadDocument(Path.GetFullPath(path), null);
            if (handle == IntPtr.Zero)
            {
                throw new IOException("PDFium could not open " + path + ": " + DescribeError((int)NativeMethods.FPDF_GetLastError()));
            }
            return new PdfDocument(handle);
        }

        private static string DescribeError(int code)
        {
            switch (code)
            {
                case 2: return "the file was not found or could not be opened.";
                case 3: return "the file is not a PDF or is damaged.";
                case 4: return "a password is required.";
                case 5: return "the security scheme is not supported.";
                case 6: return "a page was not found or has a content error.";
                default: return "unknown error " + code + ".";
            }
        }

        public int PageCount { get { return PageSizes.Count; } }

        /// <summary>Each page's width and height in points, as the page is shown.</summary>
        public IList<SizeF> PageSizes { get; }

        /// <summary>Every match in document order, page by page.</summary>
        public PdfMatches Search(string text, bool matchCase, bool wholeWord)
        {
            List<PdfMatch> matches = new List<PdfMatch>();
            byte[] query = Encoding.Unicode.GetBytes(text + "\0");
            uint flags = (matchCase ? (uint)NativeMethods.FPDF_MATCHCASE : 0) | (wholeWord ? (uint)NativeMethods.FPDF_MATCHWHOLEWORD : 0);
            for (int page = 0; page < PageCount; page++)
            {
                IntPtr textPage = NativeMethods.FPDFText_LoadPage(GetPageHandle(page));
                IntPtr search = NativeMethods.FPDFText_FindStart(textPage, query, (UIntPtr)flags, 0);
                try
                {
                    while (NativeMethods.FPDFText_FindNext(search) != 0)
                    {
                        int offset = NativeMethods.FPDFText_GetSchResultIndex(search);
                        int length = NativeMethods.FPDFText_GetSchCount(search);
                        matches.Add(new PdfMatch(new PdfTextSpan(page, offset, length)));
                    }
                }
                finally
                {
                    NativeMethods.FPDFText_FindClose(search);
                    NativeMethods.FPDFText_ClosePage(textPage);
                }
            }
            return new PdfMatches(matches);
        }

        /// <summary>The rectangles that cover the span's characters, in page points from the top-left.</summary>
        public IList<PdfRectangle> GetTextBounds(PdfTextSpan textSpan)
        {
            List<PdfRectangle> result = new List<PdfRectangle>();
            IntPtr page = GetPageHandle(textSpan.Page);
            NativeMethods.FS_RECTF box = GetPageBox(page);
            IntPtr textPage = NativeMethods.FPDFText_LoadPage(page);
            try
            {
                int count = NativeMethods.FPDFText_CountRects(textPage, textSpan.Offset, textSpan.Length);
                for (int index = 0; index < count; index++)
                {
                    double left;
                    double top;
                    double right;
                    double bottom;
                    if (NativeMethods.FPDFText_GetRect(textPage, index, out left, out top, out right, out bottom) != 0)
                    {
                        result.Add(new PdfRectangle(textSpan.Page, new RectangleF((float)(left - box.Left), (float)(box.Top - top), (float)(right - left), (float)(top - bottom))));
                    }
                }
            }
            finally
            {
                NativeMethods.FPDFText_ClosePage(textPage);
            }
            return result;
        }

        public void Save(string path)
        {
            using (FileStream stream = new FileStream(path, FileMode.Create, FileAccess.Write))
            {
                byte[] buffer = new byte[0];
                NativeMethods.FPDF_FILEWRITE writer = new NativeMethods.FPDF_FILEWRITE
                {
                    Version = 1,
                    WriteBlock = delegate(IntPtr self, IntPtr data, UIntPtr size)
                    {
                        int length = (int)size;
                        if (buffer.Length < length)
                            buffer = new byte[length];
                        Marshal.Copy(data, buffer, 0, length);
                        stream.Write(buffer, 0, length);
                        return 1;
                    },
                };
                if (NativeMethods.FPDF_SaveAsCopy(document, ref writer, NativeMethods.FPDF_NO_INCREMENTAL) == 0)
                {
                    throw new IOException("PDFium could not save " + path + ".");
                }
                GC.KeepAlive(writer.WriteBlock);
            }
        }

        public PrintDocument CreatePrintDocument(PdfPrintMode printMode)
        {
            return new PdfPrintDocument(this);
        }

        public void Dispose()
        {
            foreach (IntPtr page in pages.Values)
            {
                NativeMethods.FPDF_ClosePage(page);
            }
            pages.Clear();
            if (document != IntPtr.Zero)
            {
                NativeMethods.FPDF_CloseDocument(document);
                document = IntPtr.Zero;
            }
        }

        internal IntPtr GetPageHandle(int page)
        {
            if (document == IntPtr.Zero)
                throw new ObjectDisposedException(nameof(PdfDocument));
            if (page < 0 || page >= PageCount)
                throw new ArgumentOutOfRangeException(nameof(page));
            IntPtr handle;
            if (!pages.TryGetValue(page, out handle))
            {
                handle = NativeMethods.FPDF_LoadPage(document, page);
                pages[page] = handle;
            }
            return handle;
        }

        private static NativeMethods.FS_RECTF GetPageBox(IntPtr page)
        {
            NativeMethods.FS_RECTF box;
            NativeMethods.FPDF_GetPageBoundingBox(page, out box);
            return box;
        }

        /// <summary>
        /// Maps a point in page points from the top-left corner to a device pixel, for a page drawn
        /// into the given rectangle turned by rotation quarter turns clockwise.
        /// </summary>
        internal Point PageToDevice(int page, Rectangle bounds, int rotation, PointF location)
        {
            IntPtr handle = GetPageHandle(page);
            NativeMethods.FS_RECTF box = GetPageBox(handle);
            int x;
            int y;
            NativeMethods.FPDF_PageToDevice(handle, bounds.X, bounds.Y, bounds.Width, bounds.Height, rotation, location.X + box.Left, box.Top - location.Y, out x, out y);
            return new Point(x, y);
        }

        internal PointF DeviceToPage(int page, Rectangle bounds, int rotation, Point device)
        {
            IntPtr handle = GetPageHandle(page);
            NativeMethods.FS_RECTF box = GetPageBox(handle);
            double x;
            double y;
            NativeMethods.FPDF_DeviceToPage(handle, bounds.X, bounds.Y, bounds.Width, bounds.Height, rotation, device.X, device.Y, out x, out y);
            return new PointF((float)(x - box.Left), (float)(box.Top - y));
        }

        /// <summary>The link under a point in page points from the top-left corner, or null.</summary>
        internal PdfPageLink GetLinkAt(int page, PointF location)
        {
            IntPtr handle = GetPageHandle(page);
            NativeMethods.FS_RECTF box = GetPageBox(handle);
            IntPtr link = NativeMethods.FPDFLink_GetLinkAtPoint(handle, location.X + box.Left, box.Top - location.Y);
            if (link == IntPtr.Zero)
                return null;
            IntPtr dest = NativeMethods.FPDFLink_GetDest(document, link);
            IntPtr action = NativeMethods.FPDFLink_GetAction(link);
            if (dest == IntPtr.Zero && action != IntPtr.Zero && (int)NativeMethods.FPDFAction_GetType(action) == NativeMethods.PDFACTION_GOTO)
                dest = NativeMethods.FPDFAction_GetDest(document, action);
            if (dest != IntPtr.Zero)
            {
                int target = NativeMethods.FPDFDest_GetDestPageIndex(document, dest);
                return target >= 0 ? new PdfPageLink(target, null) : null;
            }
            if (action != IntPtr.Zero && (int)NativeMethods.FPDFAction_GetType(action) == NativeMethods.PDFACTION_URI)
            {
                int length = (int)NativeMethods.FPDFAction_GetURIPath(document, action, null, UIntPtr.Zero);
                byte[] buffer = new byte[Math.Max(1, length)];
                NativeMethods.FPDFAction_GetURIPath(document, action, buffer, (UIntPtr)buffer.Length);
                return new PdfPageLink(null, Encoding.ASCII.GetString(buffer, 0, Math.Max(0, length - 1)));
            }
            return null;
        }

        /// <summary>Renders a page, as it is shown turned by rotation, into a new white bitmap.</summary>
        internal Bitmap RenderPage(int page, int width, int height, int rotation)
        {
            Bitmap bitmap = new Bitmap(Math.Max(1, width), Math.Max(1, height), PixelFormat.Format32bppArgb);
            BitmapData data = bitmap.LockBits(new Rectangle(0, 0, bitmap.Width, bitmap.Height), ImageLockMode.ReadWrite, PixelFormat.Format32bppArgb);
            try
            {
                IntPtr target = NativeMethods.FPDFBitmap_CreateEx(bitmap.Width, bitmap.Height, NativeMethods.FPDFBitmap_BGRA, data.Scan0, data.Stride);
                NativeMethods.FPDFBitmap_FillRect(target, 0, 0, bitmap.Width, bitmap.Height, 0xFFFFFFFF);
                NativeMethods.FPDF_RenderPageBitmap(target, GetPageHandle(page), 0, 0, bitmap.Width, bitmap.Height, rotation, NativeMethods.FPDF_ANNOT);
                NativeMethods.FPDFBitmap_Destroy(target);
            }
            finally
            {
                bitmap.UnlockBits(data);
            }
            return bitmap;
        }

        /// <summary>
        /// Prints every page, each rendered by PDFium at the printer's resolution and fitted to the
        /// printed page with its aspect ratio kept.
        /// </summary>
        private sealed class PdfPrintDocument : PrintDocument
        {
            private readonly PdfDocument owner;
            private int nextPage;

            internal PdfPrintDocument(PdfDocument owner)
            {
                this.owner = owner;
            }

            protected override void OnBeginPrint(PrintEventArgs e)
            {
                nextPage = 0;
                base.OnBeginPrint(e);
            }

            protected override void OnPrintPage(PrintPageEventArgs e)
            {
                base.OnPrintPage(e);
                SizeF size = owner.PageSizes[nextPage];
                Rectangle area = e.PageBounds;
                float scale = Math.Min(area.Width / size.Width, area.Height / size.Height);
                RectangleF target = new RectangleF(area.X + (area.Width - size.Width * scale) / 2, area.Y + (area.Height - size.Height * scale) / 2, size.Width * scale, size.Height * scale);
                // PageBounds are in hundredths of an inch; the bitmap gets the printer's dots.
                float dpi = Math.Max(72, Math.Min(300, e.Graphics.DpiX));
                using (Bitmap image = owner.RenderPage(nextPage, (int)(target.Width / 100 * dpi), (int)(target.Height / 100 * dpi), 0))
                {
                    e.Graphics.DrawImage(image, target);
                }
                nextPage++;
                e.HasMorePages = nextPage < owner.PageCount;
            }
        }
    }
}
