/*
 * Builds PDF reports with PdfCreator and reads them back with iTextSharp's PdfReader. Each page's
 * content stream is searched for text in parentheses, the form PDF literal strings take.
 */
using System.Collections.Generic;
using System.Text;
using ElteVio.UWP.Models;
using ElteVio.UWP.Services;
using iTextSharp.text.pdf;
using Xunit;

namespace ElteVio.Tests
{
    public class PdfReportTests
    {
        [Fact]
        public void MeasurementReportHasTablesAndFooterOnEveryPage()
        {
            // The node's data uses "Key : value" lines. The report is expected to show the
            // function value RISO without its label, the path as Site/Room without the leading
            // slash, the name M1 without the trailing underscore, and each R line separately.
            var nodes = new List<MemNode> { new MemNode("/Site/Room/M1_", "Filename : M1\nFunction : RISO\nR = 550 MOhm\nR = 550 MOhm") };
            var user = new UserModel { Company = "Acme", TestPerson = "Ann" };
            var customer = new CustomerModel { Company = "Client" };

            byte[] pdf = PdfCreator.CreatePdfReport("r.pdf", customer, user, nodes, "checked", "1.2.3.4", "EV-1", "SN42");

            Assert.NotNull(pdf);
            Assert.Equal("%PDF", Encoding.ASCII.GetString(pdf, 0, 4));
            var reader = new PdfReader(pdf);
            // PdfReader numbers pages from 1. Every page must carry the "Page n of N" footer along
            // with the device name and serial number.
            for (int page = 1; page <= reader.NumberOfPages; page++)
            {
                var content = Encoding.ASCII.GetString(reader.GetPageContent(page));
                Assert.Contains($"(Page {page} of {reader.NumberOfPages})", content);
                Assert.Contains("name EV-1 and serial number SN42", content);
            }
            var first = Encoding.ASCII.GetString(reader.GetPageContent(1));
            Assert.Contains("(Report version: 1.2.3.4)", first);
            Assert.Contains("(RISO)", first);
            Assert.Contains("(Site/Room)", first);
            Assert.Contains("(M1)", first);
            Assert.Equal(2, System.Text.RegularExpressions.Regex.Matches(first, @"\(R = 550 MOhm\)").Count);
            Assert.DoesNotContain("Function :", first);
        }

        [Fact]
        public void FooteredReportCanBeReadBack()
        {
            // Null is accepted for every argument except the last three.
            byte[] pdf = PdfCreator.CreatePdfReport("r.pdf", null, null, null, null, "1", "EV-1", "SN42");

            var footered = ElteVio.UWP.Helpers.PdfReportHelper.AddFooterToDocument(pdf, "EV-1", "SN42");

            // The stream comes back rewound, ready for a caller to read from the start.
            Assert.Equal(0, footered.Position);
            Assert.Equal("%PDF", Encoding.ASCII.GetString(footered.ToArray(), 0, 4));
        }

        [Fact]
        public void CustomerOnlyReportHoldsTheCustomer()
        {
            byte[] pdf = PdfCreator.CreatePdfReport("r.pdf", new CustomerModel { Company = "Client" }, null, null, null, "1", "EV-1", "SN42");

            Assert.Contains("(Client)", Encoding.ASCII.GetString(new PdfReader(pdf).GetPageContent(1)));
        }
    }
}
