/*
 * Stand-in for the two iTextSharp 5 members that PdfCreator and PdfReportHelper use and the served
 * iTextSharp.LGPLv2.Core port (iTextSharp 4) lacks: Font.FontFamily.HELVETICA and BaseColor.BLACK.
 * Linked into the test project only; the UWP app uses the real iTextSharp 5 package.
 */
using iTextSharp.text;

namespace ElteVio.UWP
{
    public sealed class FontFamilies
    {
        public int HELVETICA => Font.HELVETICA;
    }

    public static class ITextSharp5Members
    {
        extension(Font)
        {
            public static FontFamilies FontFamily => new FontFamilies();
        }

        extension(BaseColor)
        {
            public static BaseColor BLACK => new BaseColor(0, 0, 0);
        }
    }
}
