/*
 * Stamps a footer onto every page of an existing PDF held in memory. AddFooterToDocument reads the
 * bytes and draws three text items on each page's under-content layer: a rule, a page counter and
 * a device line. It returns the stamped PDF as a new stream, and PdfCreator passes each report it
 * builds through it.
 */
using iTextSharp.text;
using iTextSharp.text.pdf;
using ElteVio.Localization;
using System.IO;

namespace ElteVio.UWP.Helpers
{
    public sealed class PdfReportHelper
    {
        public static MemoryStream AddFooterToDocument(byte[] bytes, string deviceName, string serialNumber)
        {
            var footerFont = FontFactory.GetFont("Helvetica", 11f, Font.NORMAL, BaseColor.BLACK);
            using (var ms = new MemoryStream())
            {
                var tempReader = new PdfReader(bytes);
                using (var pdfStamper = new PdfStamper(tempReader, ms))
                {
                    var pageCount = tempReader.NumberOfPages;
                    // iText numbers pages from 1, so the loop runs up to and including pageCount.
                    for (var i = 1; i <= pageCount; i++)
                    {
                        // Coordinates are in points from the bottom-left corner. The rule of 88
                        // underscores starts at x 27, y 35, above the text lines at y 20. The page
                        // text starts at x 500, and the device text is right-aligned so that it
                        // ends at x 300.
                        ColumnText.ShowTextAligned(pdfStamper.GetUnderContent(i), Element.ALIGN_LEFT, new Phrase(new string('_', 88), footerFont), 27, 35, 0);
                        ColumnText.ShowTextAligned(pdfStamper.GetUnderContent(i), Element.ALIGN_LEFT, new Phrase(string.Format(AppResource.Report_FooterPageOf, i.ToString(), pageCount), footerFont), 500f, 20, 0);
                        ColumnText.ShowTextAligned(pdfStamper.GetUnderContent(i), Element.ALIGN_RIGHT, new Phrase(string.Format(AppResource.Report_FooterDescription, deviceName, serialNumber), footerFont), 300f, 20, 0);
                    }
                }
                // This runs after the stamper is disposed, so the bytes hold the finished PDF;
                // ToArray still works on a closed MemoryStream.
                return new MemoryStream(ms.ToArray());
            }
        }
    }
}
