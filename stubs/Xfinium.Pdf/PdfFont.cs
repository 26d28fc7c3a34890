// Stand-in for Xfinium.Pdf's fonts (PdfFont, PdfStandardFont, PdfStandardFontFace), handed to
// PdfSharpCore. Helvetica is drawn with Liberation Sans (same widths), read from the files of the
// Debian package fonts-liberation2 that .ci/run installs.
using System.IO;
using PdfSharpCore.Drawing;
using PdfSharpCore.Fonts;

namespace Xfinium.Pdf.Graphics
{
    public enum PdfStandardFontFace
    {
        Helvetica,
        HelveticaBold
    }

    public abstract class PdfFont
    {
        internal XFont Font { get; }

        static PdfFont()
        {
            GlobalFontSettings.FontResolver = new LiberationSans();
        }

        internal PdfFont(bool bold, double size)
        {
            Font = new XFont(LiberationSans.Family, size, bold ? XFontStyle.Bold : XFontStyle.Regular,
                new XPdfFontOptions(PdfSharpCore.Pdf.PdfFontEncoding.Unicode));
        }
    }

    public class PdfStandardFont : PdfFont
    {
        public PdfStandardFont(PdfStandardFontFace face, double size)
            : base(face == PdfStandardFontFace.HelveticaBold, size)
        {
        }
    }

    /// <summary>PdfSharpCore's font resolver, set once before the first font is made.</summary>
    internal class LiberationSans : IFontResolver
    {
        internal const string Family = "Liberation Sans";
        private const string Folder = "/usr/share/fonts/truetype/liberation2";

        public string DefaultFontName
        {
            get { return Family; }
        }

        public FontResolverInfo ResolveTypeface(string familyName, bool isBold, bool isItalic)
        {
            return new FontResolverInfo(isBold ? "LiberationSans-Bold" : "LiberationSans-Regular");
        }

        public byte[] GetFont(string faceName)
        {
            return File.ReadAllBytes(Path.Combine(Folder, faceName + ".ttf"));
        }
    }
}
