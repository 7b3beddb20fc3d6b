using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using AddInCoreAPI;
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

        [Fact]
        public void SaveWritesTheEditedCopyIntoTheOriginalAndTheNextSaveUpdatesTheSameMetadataPart()
        {
            string path = NewProtectedWorkbook("secret", "127.0.0.1:1");
            IDocumentModel document;
            using (BehindLicence excel = new BehindLicence())
            {
                document = excel.Open(path, BehindLicence.License(Key));
                Save(excel, document, "first edit", "SaveBtn");
                Save(excel, document, "second edit", "SaveBtn");
            }

            Assert.Equal("second edit", CellA1(BehindLicence.Decrypt(path, Key)));
            Assert.Equal(document.MetaData.MetaDataId, BehindLicence.ReadMetaData(path).MetaDataId);
            using (SpreadsheetDocument original = SpreadsheetDocument.Open(path, false))
            {
                Assert.Equal(2, original.WorkbookPart.CustomXmlParts.Count());
            }
        }

        /// <summary>
        /// Edits A1 of the decrypted copy, saves it in Office, answers the add-in's save dialog with
        /// the button and waits until the encrypted content is written back.
        /// </summary>
        private static void Save(BehindLicence excel, IDocumentModel document, string text, string button)
        {
            string metaDataId = document.MetaData.MetaDataId;
            excel.Start(office => office.Edit("A1", text)).Wait();
            Task save = excel.Start(office => office.Save());
            BehindLicence.Click(excel.Dialog("_saveConfirmingDialog"), button);
            save.Wait();
            BehindLicence.WaitUntil(() => document.MetaData.MetaDataId != metaDataId && document.Status == StatusDocument.Opening
                && !excel.Manager.IsSavingOrUploadBackground(), "the save to end");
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
