// A replacement for PdfiumViewer written for this project: the viewer control, which holds one
// PdfRenderer filling it. It has no toolbar or bookmarks pane.
using System.Windows.Forms;

namespace PdfiumViewer
{
    public sealed class PdfViewer : Control
    {
        private PdfDocument document;

        public PdfViewer()
        {
            Renderer = new PdfRenderer { Dock = DockStyle.Fill };
            Controls.Add(Renderer);
        }

        public PdfRenderer Renderer { get; }

        /// <summary>Setting a document shows it from its first page; null clears the view.</summary>
        public PdfDocument Document
        {
            get { return document; }
            set
            {
                document = value;
                Renderer.Load(value);
            }
        }

        public PdfViewerZoomMode ZoomMode
        {
            get { return Renderer.ZoomMode; }
            set { Renderer.ZoomMode = value; }
        }

        public bool ShowToolbar { get; set; }

        public bool ShowBookmarks { get; set; }
    }
}
