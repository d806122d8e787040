/*
 * Builds a measurement report PDF in memory with iTextSharp and returns its bytes. CreatePdfReport
 * adds its parts in this order: an optional logo, the title and subtitle between rules, and a
 * two-column table with the preparer and customer blocks. After these come a tested-by block, a
 * measuring-data table with one row per MemNode and an optional comments block. Once the document
 * is closed, PdfReportHelper.AddFooterToDocument stamps page footers onto the bytes. The fonts and
 * colors are static and shared by every call.
 */
using iTextSharp.text;
using iTextSharp.text.pdf;
using iTextSharp.text.pdf.draw;
using ElteVio.Localization;
using ElteVio.UWP.Helpers;
using ElteVio.UWP.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ElteVio.UWP.Services
{
    public static class PdfCreator
    {
        /// <summary>
        /// Body text is 11 pt Helvetica. White bold text goes on the black block headers, and the
        /// 18 pt bold font is used for the title.
        /// </summary>
        static Font helvetica = new Font(Font.FontFamily.HELVETICA, 11);
        static Font helveticaWhite = new Font(Font.FontFamily.HELVETICA, 11, Font.BOLD, new BaseColor(255, 255, 255));
        static Font helveticaBold = new Font(Font.FontFamily.HELVETICA, 11, Font.BOLD);
        static Font helveticaBigBold = new Font(Font.FontFamily.HELVETICA, 18, Font.BOLD);
        static BaseColor blackColor = new BaseColor(0, 0, 0);
        /// <summary>
        /// The light gray (220, 220, 220) shades the label cells of the tested block.
        /// </summary>
        static BaseColor grayColor = new BaseColor(220, 220, 220);
        /// <summary>
        /// Each block depends on its own input. A null userModel drops the logo, the preparer block
        /// and the tested block, and a null customerModel drops the customer block. A null or empty
        /// memNodes drops the measuring table, and blank comments drop the comments block.
        /// </summary>
        public static byte[] CreatePdfReport(string pdfPath, CustomerModel customerModel, UserModel userModel, List<MemNode> memNodes, string comments, string appVersion, string deviceName, string serialNumber)
        {
            try
            {
                Document document = new Document();

                using (MemoryStream stream = new MemoryStream())
                {
                    using (PdfWriter writer = PdfWriter.GetInstance(document, stream))
                    {
                        document.Open();

                        // ScaleToFit keeps the aspect ratio within 140 by 120 points, and the
                        // image sits right-aligned above the title. A bad path throws, and the
                        // error reaches the caller.
                        if (userModel != null && !string.IsNullOrEmpty(userModel.ImagePath))
                        {
                            iTextSharp.text.Image img = iTextSharp.text.Image.GetInstance(userModel.ImagePath);
                            img.ScaleToFit(140f, 120f);
                            img.Alignment = iTextSharp.text.Image.ALIGN_RIGHT;
                            document.Add(img);
                        }

                        Chunk chunk = new Chunk(AppResource.Report_Title + "\n\n", helveticaBigBold);

                        document.Add(chunk);

                        // appVersion is appended with no separator, so any spacing has to be in
                        // the resource text.
                        var title = new Paragraph(AppResource.Report_Subtitle + appVersion + "\n", helvetica);
                        // Both rules span the full width, 2 pt thick above the subtitle and 1 pt
                        // thick below it.
                        var line = new Chunk(new iTextSharp.text.pdf.draw.LineSeparator(2.0F, 100f, blackColor, Element.ALIGN_LEFT, 0));
                        var line2 = new Chunk(new iTextSharp.text.pdf.draw.LineSeparator(1.0F, 100f, blackColor, Element.ALIGN_LEFT, 0));

                        document.Add(new Paragraph());
                        document.Add(line);
                        document.Add(title);
                        document.Add(line2);

                        // This borderless outer table holds the preparer and customer blocks as
                        // nested tables, one per column.
                        PdfPTable table = new PdfPTable(2);
                        table.WidthPercentage = 100;
                        table.DefaultCell.Border = Rectangle.NO_BORDER;

                        if (userModel != null)
                        {
                            var sourceData = new PdfPTable(2);
                            sourceData.WidthPercentage = 40;

                            var sourceDataCell = new PdfPCell(new Phrase(AppResource.Report_PreparedBlockTitle, helveticaWhite));
                            sourceDataCell.BackgroundColor = blackColor;
                            sourceDataCell.Colspan = 2;
                            sourceDataCell.HorizontalAlignment = Element.ALIGN_CENTER;
                            sourceData.AddCell(sourceDataCell);

                            sourceData.AddCell(new Phrase(AppResource.Report_CompanyField, helvetica));
                            // A null field becomes an empty string, so a missing value prints as
                            // an empty cell.
                            sourceData.AddCell(new Phrase(userModel.Company ?? string.Empty, helvetica));

                            sourceData.AddCell(new Phrase(AppResource.Report_ContactPersonField, helvetica));
                            sourceData.AddCell(new Phrase(userModel.ContactPerson ?? string.Empty, helvetica));

                            sourceData.AddCell(new Phrase(AppResource.Report_AddressField, helvetica));
                            sourceData.AddCell(new Phrase(userModel.Address ?? string.Empty, helvetica));

                            sourceData.AddCell(new Phrase(AppResource.Report_ZipCodeField, helvetica));
                            sourceData.AddCell(new Phrase(userModel.ZipCode ?? string.Empty, helvetica));

                            sourceData.AddCell(new Phrase(AppResource.Report_PlaceField, helvetica));
                            sourceData.AddCell(new Phrase(userModel.Place ?? string.Empty, helvetica));

                            sourceData.AddCell(new Phrase(AppResource.Report_PhoneField, helvetica));
                            sourceData.AddCell(new Phrase(userModel.Phone ?? string.Empty, helvetica));

                            sourceData.AddCell(new Phrase(AppResource.Report_EmailField, helvetica));
                            sourceData.AddCell(new Phrase(userModel.Email ?? string.Empty, helvetica));

                            sourceData.SpacingAfter = 10f;
                            sourceData.SpacingBefore = 10f;

                            table.AddCell(sourceData);
                        }

                        if (customerModel != null)
                        {
                            // Three columns let the zip code and place sit in separate cells on
                            // one row. Every other value spans the two columns beside its label.
                            var transferData = new PdfPTable(3);
                            transferData.WidthPercentage = 40;

                            var transferDataCell = new PdfPCell(new Phrase(AppResource.Report_CustomerClientBlockTitle, helveticaWhite));
                            transferDataCell.BackgroundColor = blackColor;
                            transferDataCell.Colspan = 3;
                            transferDataCell.HorizontalAlignment = Element.ALIGN_CENTER;
                            transferData.AddCell(transferDataCell);

                            transferData.AddCell(new Phrase(AppResource.Report_CompanyNameField, helvetica));
                            transferData.AddCell(new PdfPCell(new Phrase(customerModel.Company ?? string.Empty, helvetica)) { Colspan = 2 });

                            transferData.AddCell(new Phrase(AppResource.Report_ContactPersonField, helvetica));
                            transferData.AddCell(new PdfPCell(new Phrase(customerModel.ContactPerson ?? string.Empty, helvetica)) { Colspan = 2 });

                            transferData.AddCell(new Phrase(AppResource.Report_AddressField, helvetica));
                            transferData.AddCell(new PdfPCell(new Phrase(customerModel.Address ?? string.Empty, helvetica)) { Colspan = 2 });

                            transferData.AddCell(new Phrase(AppResource.Report_ZipcodePlaceField, helvetica));
                            transferData.AddCell(new Phrase(customerModel.ZipCode ?? string.Empty, helvetica));
                            transferData.AddCell(new Phrase(customerModel.Place ?? string.Empty, helvetica));

                            transferData.AddCell(new Phrase(AppResource.Report_PhoneField, helvetica));
                            transferData.AddCell(new PdfPCell(new Phrase(customerModel.Phone ?? string.Empty, helvetica)) { Colspan = 2 });

                            transferData.AddCell(new Phrase(AppResource.Report_EmailField, helvetica));
                            transferData.AddCell(new PdfPCell(new Phrase(customerModel.Email ?? string.Empty, helvetica)) { Colspan = 2 });

                            transferData.SpacingAfter = 10f;
                            transferData.SpacingBefore = 10f;

                            table.AddCell(transferData);
                        }

                        // CompleteRow fills the outer row with default borderless cells when only
                        // one block, or neither, was added. iText does not render a half-filled
                        // row.
                        table.CompleteRow();
                        document.Add(table);

                        if (userModel != null)
                        {
                            // Six columns put three label/value pairs on one row: the test person,
                            // the generation date and an empty signature cell.
                            var testedData = new PdfPTable(6);
                            testedData.WidthPercentage = 100;

                            var testedDataCell = new PdfPCell(new Phrase(AppResource.Report_TestedBlockTitle, helveticaWhite));
                            testedDataCell.BackgroundColor = blackColor;
                            testedDataCell.Colspan = 6;
                            testedDataCell.HorizontalAlignment = Element.ALIGN_CENTER;
                            testedData.AddCell(testedDataCell);

                            testedData.AddCell(new PdfPCell(new Phrase(AppResource.Report_TestPersonField, helvetica)) { BackgroundColor = grayColor });
                            testedData.AddCell(new Phrase(userModel.TestPerson ?? string.Empty, helvetica));

                            testedData.AddCell(new PdfPCell(new Phrase(AppResource.Report_TestDateField, helvetica)) { BackgroundColor = grayColor });
                            // The date is taken when the report is made. In a custom .NET format
                            // "/" means the culture's date separator, so a culture that uses "."
                            // prints day.month.year.
                            testedData.AddCell(new Phrase(DateTime.Now.ToString("dd/MM/yyyy"), helvetica));

                            testedData.AddCell(new PdfPCell(new Phrase(AppResource.Report_SignatureField, helvetica)) { BackgroundColor = grayColor });
                            testedData.AddCell(new Phrase("", helvetica));

                            testedData.SpacingAfter = 10f;
                            testedData.SpacingBefore = 10f;

                            document.Add(testedData);
                        }

                        if (memNodes != null && memNodes.Count > 0)
                        {
                            var measuringData = new PdfPTable(3);
                            measuringData.WidthPercentage = 100;

                            var measuringDataCell = new PdfPCell(new Phrase(AppResource.Report_MeasuringDataBlockTitle, helveticaWhite));
                            measuringDataCell.BackgroundColor = blackColor;
                            measuringDataCell.Colspan = 3;
                            measuringDataCell.HorizontalAlignment = Element.ALIGN_CENTER;
                            measuringData.AddCell(measuringDataCell);

                            // These headers are built without a font, so they use Phrase's default
                            // font and not helvetica.
                            measuringData.AddCell(new Phrase(AppResource.Report_FilenameColumn));
                            measuringData.AddCell(new Phrase(AppResource.Report_FunctionColumn));
                            measuringData.AddCell(new Phrase(AppResource.Report_MeasuringResultsColumn));

                            // Every node needs a non-null MemPath and MemData; a null in either
                            // throws.
                            foreach (var memNode in memNodes)
                            {
                                // For MemPath "/MEM/Group/Test1_", lastPart is "Test1_". The
                                // prefix "/MEM/Group/" is trimmed to "MEM/Group", so the cell
                                // reads "MEM/Group", a line break, then "Test1". TrimEnd removes
                                // every trailing underscore.
                                var lastPart = memNode.MemPath.Split('/').Last();
                                var firstPart = memNode.MemPath.Substring(0, memNode.MemPath.Length - lastPart.Length).TrimStart('/').TrimEnd('/');
                                measuringData.AddCell(new Phrase(firstPart + "\n" + lastPart.TrimEnd('_'), helvetica));
                                // Takes the first line that starts with "Function :" and keeps the
                                // text after its last colon, trimmed. "Function : Insulation"
                                // gives "Insulation", and Trim also drops a trailing carriage
                                // return. When no such line exists the cell shows "-".
                                var functionName = memNode.MemData.Split('\n')?.FirstOrDefault(x => x.StartsWith("Function :"))?.Split(':')?.LastOrDefault()?.Trim();
                                // Every line except the Filename and Function lines is joined back
                                // with "\n". For example, "Filename : a", "Function : b", "R = 5"
                                // leaves "R = 5".
                                var measuringRes = string.Join("\n", memNode.MemData.Split('\n').Where(x => !(x.StartsWith("Filename :") || x.StartsWith("Function :"))));
                                measuringData.AddCell(new Phrase(functionName ?? "-", helvetica));
                                measuringData.AddCell(new Phrase(measuringRes, helvetica));
                            }

                            measuringData.SpacingAfter = 10f;
                            measuringData.SpacingBefore = 10f;

                            document.Add(measuringData);
                        }

                        // The comments block appears only when the comments contain some
                        // non-whitespace text.
                        if (!string.IsNullOrWhiteSpace(comments))
                        {
                            var commentsData = new PdfPTable(1);
                            commentsData.WidthPercentage = 100;

                            var testedDataCell = new PdfPCell(new Phrase(AppResource.Report_CommentsBlockTitle, helveticaWhite));
                            testedDataCell.BackgroundColor = blackColor;
                            testedDataCell.HorizontalAlignment = Element.ALIGN_CENTER;
                            commentsData.AddCell(testedDataCell);

                            commentsData.AddCell(new Phrase(comments, helvetica));

                            document.Add(commentsData);
                        }

                        // Closing the document writes the PDF's final structures into the stream.
                        // The bytes are read only after this, because the footer step parses them
                        // as a complete PDF.
                        document.Close();
                        writer.Close();
                        var result = stream.ToArray();
                        try
                        {
                            return PdfReportHelper.AddFooterToDocument(result, deviceName, serialNumber).ToArray();
                        }
                        catch (Exception exc)
                        {
                            // A stamping exception whose text contains this specific limitation
                            // message returns the report without footers. Any other failure
                            // propagates.
                            if (exc.ToString().Contains("Spire.PDF Free version is limited"))
                            {
                                return result;
                            }
                            throw;
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Every failure, including a missing logo file, reaches the caller unchanged.
                throw;
            }
        }
    }
}
