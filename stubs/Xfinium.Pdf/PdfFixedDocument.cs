// Stand-in for Xfinium.Pdf's document and pages (PdfFixedDocument, its page collection, PdfPage),
// with only the calls the shared code makes; the work is handed to PdfSharpCore.
using System.Collections.Generic;
using System.IO;
using Xfinium.Pdf.Graphics;

namespace Xfinium.Pdf
{
    public class PdfFixedDocument
    {
        internal readonly PdfSharpCore.Pdf.PdfDocument Document = new PdfSharpCore.Pdf.PdfDocument();

        public PdfPageCollection Pages { get; }

        public PdfFixedDocument()
        {
            Document.Options.CompressContentStreams = true;
            Pages = new PdfPageCollection(this);
        }

        public void Save(string path)
        {
            CloseGraphics();
            Document.Save(path);
        }

        /// <summary>Leaves the stream open.</summary>
        public void Save(Stream stream)
        {
            CloseGraphics();
            Document.Save(stream, false);
        }

        private void CloseGraphics()
        {
            for (int i = 0; i < Pages.Count; i++)
            {
                Pages[i].Graphics.CompressAndClose();
            }
        }
    }

    public class PdfPageCollection
    {
        private readonly PdfFixedDocument document;
        private readonly List<PdfPage> pages = new List<PdfPage>();

        internal PdfPageCollection(PdfFixedDocument document)
        {
            this.document = document;
        }

        public int Count
        {
            get { return pages.Count; }
        }

        public PdfPage this[int index]
        {
            get { return pages[index]; }
        }

        /// <summary>Adds a US Letter page (612 x 792 points).</summary>
        public PdfPage Add()
        {
            PdfSharpCore.Pdf.PdfPage page = document.Document.AddPage();
            page.Width = PdfSharpCore.Drawing.XUnit.FromPoint(612);
            page.Height = PdfSharpCore.Drawing.XUnit.FromPoint(792);
            PdfPage added = new PdfPage(page);
            pages.Add(added);
            return added;
        }
    }

    /// <summary>Sizes are in points; Y grows downward from the top of the page.</summary>
    public class PdfPage
    {
        private readonly PdfSharpCore.Pdf.PdfPage page;

        internal PdfPage(PdfSharpCore.Pdf.PdfPage page)
        {
            this.page = page;
            Graphics = new PdfGraphics(page);
        }

        public double Width
        {
            get { return page.Width.Point; }
        }

        public double Height
        {
            get { return page.Height.Point; }
        }

        public PdfGraphics Graphics { get; }
    }
}
