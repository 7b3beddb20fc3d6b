using System;
using System.IO;
using System.Linq;
using AddInCoreAPI.ICoreAPI;
using AddInCoreAPI.Utility;
using DocumentFormat.OpenXml.Packaging;
using Xunit;
using Excel = Microsoft.Office.Interop.Excel;

namespace Security.Tests
{
    /// <summary>
    /// Behind the licence check, through the Excel add-in: decrypt and open, save for private,
    /// save and share, close.
    /// </summary>
    [Collection(BehindLicence.Collection)]
    public class BehindLicenceOpenSaveTests
    {
        private const string Key = "F0E0D0C0B0A090807060504030201000";
        private const string Iv = "000102030405060708090A0B0C0D0E0F";

        [Fact]
        public void DecryptedCopyOpensInOfficeInsteadOfTheOriginal()
        {
            string path = NewProtectedWorkbook("secret", "127.0.0.1:1");
            using (BehindLicence excel = new BehindLicence())
            {
                IDocumentModel document = excel.Open(path, BehindLicence.License(Key));

                Assert.StartsWith(Util.GetTempFolderPath() + "\\HoGoAddIn.2.02\\Excel\\" + document.MetaData.ContentId + "_", document.ContentPath);
                Assert.Equal("secret", CellA1(File.ReadAllBytes(document.ContentPath)));
                Excel.Workbook copy = excel.Excel.Workbooks.Cast<Excel.Workbook>().Single();
                Assert.Equal(document.ContentPath, copy.FullName);
                Assert.Equal(document.GeneratePassword(), copy.Password);
                Assert.Equal("Content_KRMSOP_protected.xlsx", copy.Window.Caption);
                Assert.True(copy.Window.Visible);
                Assert.True(TCPPortInfo.Instance().GetCaptureBlockStatus() > 0);
                Assert.False(excel.Excel.IsKeyEnabled("{F12}"));
                Assert.False(excel.Enabled("FileSaveAs"));
            }
        }

        private static string NewProtectedWorkbook(string text, string serverHost)
        {
            string folder = TestDocuments.NewFolder();
            string content = Path.Combine(folder, "content.xlsx");
            string path = Path.Combine(folder, "protected.xlsx");
            TestDocuments.CreateWorkbook(content, text);
            TestDocuments.CreateWorkbook(path, "cover");
            TestDocuments.Protect(path, File.ReadAllBytes(content), serverHost, BookendServerFixture.OwnerId, Key, Iv);
            return path;
        }

        private static string CellA1(byte[] workbook)
        {
            using (SpreadsheetDocument document = SpreadsheetDocument.Open(new MemoryStream(workbook), false))
            {
                WorksheetPart sheet = document.WorkbookPart.WorksheetParts.First();
                return sheet.Worksheet.Descendants<DocumentFormat.OpenXml.Spreadsheet.Cell>().First(c => c.CellReference == "A1").InnerText;
            }
        }
    }
}
