// Stand-in for Xfinium.Pdf's drawing calls (PdfGraphics, PdfBrush, PdfPen, PdfColor, PdfRgbColor,
// the string appearance and layout options), with only what the shared code uses; the work is
// handed to PdfSharpCore's XGraphics.
using System.Collections.Generic;
using PdfSharpCore.Drawing;

namespace Xfinium.Pdf.Graphics
{
    public abstract class PdfColor
    {
        internal abstract XColor Color { get; }
    }

    public class PdfRgbColor : PdfColor
    {
        private readonly byte r, g, b;

        private PdfRgbColor(byte r, byte g, byte b)
        {
            this.r = r;
            this.g = g;
            this.b = b;
        }

        public static PdfRgbColor Black
        {
            get { return new PdfRgbColor(0, 0, 0); }
        }

        internal override XColor Color
        {
            get { return XColor.FromArgb(r, g, b); }
        }
    }

    public class PdfBrush
    {
        internal XBrush Brush { get; }

        /// <summary>Black.</summary>
        public PdfBrush() : this(PdfRgbColor.Black)
        {
        }

        public PdfBrush(PdfColor color)
        {
            Brush = new XSolidBrush(color.Color);
        }
    }

    public class PdfPen
    {
        internal XPen Pen { get; }

        public PdfPen(PdfColor color, double width)
        {
            Pen = new XPen(color.Color, width);
        }
    }

    public enum PdfStringHorizontalAlign
    {
        Left,
        Right
    }

    public enum PdfStringVerticalAlign
    {
        Top,
        Middle
    }

    public class PdfStringAppearanceOptions
    {
        public PdfBrush Brush { get; set; }
        public PdfFont Font { get; set; }
    }

    /// <summary>
    /// X is the left edge of the block; with Width set the text wraps at that width and Right puts
    /// each line against X + Width. Y is the top of the block, or its centre with Middle.
    /// </summary>
    public class PdfStringLayoutOptions
    {
        public PdfStringHorizontalAlign HorizontalAlign { get; set; }
        public PdfStringVerticalAlign VerticalAlign { get; set; }
        public double X { get; set; }
        public double Y { get; set; }
        public double Width { get; set; }
    }

    /// <summary>Drawing on a page; Y grows downward and a point given for text is its top left.</summary>
    public class PdfGraphics
    {
        private readonly PdfSharpCore.Pdf.PdfPage page;
        private XGraphics graphics;

        internal PdfGraphics(PdfSharpCore.Pdf.PdfPage page)
        {
            this.page = page;
        }

        /// <summary>Opened on first use, and again (appending) after CompressAndClose.</summary>
        private XGraphics Open()
        {
            return graphics ?? (graphics = XGraphics.FromPdfPage(page, XGraphicsPdfPageOptions.Append));
        }

        /// <summary>Null text draws nothing.</summary>
        public void DrawString(string text, PdfFont font, PdfBrush brush, double x, double y)
        {
            if (!string.IsNullOrEmpty(text))
            {
                Open().DrawString(text, font.Font, brush.Brush, x, y, XStringFormats.TopLeft);
            }
        }

        public void DrawString(string text, PdfStringAppearanceOptions appearance, PdfStringLayoutOptions layout)
        {
            XGraphics g = Open();
            XFont font = appearance.Font.Font;
            List<string> lines = TextLines.Wrap(g, text, font, layout.Width);
            double lineHeight = font.GetHeight();
            double y = layout.VerticalAlign == PdfStringVerticalAlign.Middle ? layout.Y - lines.Count * lineHeight / 2 : layout.Y;
            foreach (string line in lines)
            {
                double x = layout.X;
                if (layout.HorizontalAlign == PdfStringHorizontalAlign.Right)
                {
                    x += layout.Width - g.MeasureString(line, font).Width;
                }
                if (line.Length > 0)
                {
                    g.DrawString(line, font, appearance.Brush.Brush, x, y, XStringFormats.TopLeft);
                }
                y += lineHeight;
            }
        }

        public void DrawLine(PdfPen pen, double x1, double y1, double x2, double y2)
        {
            Open().DrawLine(pen.Pen, x1, y1, x2, y2);
        }

        /// <summary>Ends the page's drawing; the content is compressed when the document is saved.</summary>
        public void CompressAndClose()
        {
            if (graphics != null)
            {
                graphics.Dispose();
                graphics = null;
            }
        }
    }

    internal static class TextLines
    {
        /// <summary>
        /// Splits at line breaks, then fills each line word by word up to width (no limit when width
        /// is 0 or less). A word wider than width gets a line of its own. Null text is one empty line.
        /// </summary>
        internal static List<string> Wrap(XGraphics g, string text, XFont font, double width)
        {
            List<string> lines = new List<string>();
            foreach (string paragraph in (text ?? "").Replace("\r\n", "\n").Split('\n'))
            {
                string line = "";
                foreach (string word in paragraph.Split(' '))
                {
                    string longer = line.Length == 0 ? word : line + " " + word;
                    if (line.Length > 0 && width > 0 && g.MeasureString(longer, font).Width > width)
                    {
                        lines.Add(line);
                        line = word;
                    }
                    else
                    {
                        line = longer;
                    }
                }
                lines.Add(line);
            }
            return lines;
        }
    }
}
