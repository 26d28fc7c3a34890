// Stand-in for Xfinium.Pdf's PdfTextEngine.GetStringHeight, measured with PdfSharpCore.
using PdfSharpCore.Drawing;

namespace Xfinium.Pdf.Graphics.Text
{
    public static class PdfTextEngine
    {
        /// <summary>The height of the text wrapped at width, as PdfGraphics.DrawString lays it out.</summary>
        public static double GetStringHeight(string text, PdfFont font, double width)
        {
            using (XGraphics measure = XGraphics.CreateMeasureContext(new XSize(1000, 1000), XGraphicsUnit.Point, XPageDirection.Downwards))
            {
                return TextLines.Wrap(measure, text, font.Font, width).Count * font.Font.GetHeight();
            }
        }
    }
}
