/*
 * Drives the add-in inside a hosted Office process, opening licence-protected files and checking
 * what reaches disk, the bookend server and the add-in's document manager. Each test writes an
 * encrypted file that names the fixture server's authority, then opens it through BehindLicence
 * with a licence for Key. Start runs an Office action on the Office side, and Click answers the
 * add-in's modal dialog from the test thread. The action's task is waited on only after the click,
 * because the dialog holds it. Save and Close wrap that order, and CellA1, BodyText and Slides
 * read the decrypted bytes with the Open XML SDK.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using AddInCoreAPI;
using AddInCoreAPI.ICoreAPI;
using AddInCoreAPI.Utility;
using DocumentFormat.OpenXml.Packaging;
using OfficeHost;
using Xunit;
using Excel = Microsoft.Office.Interop.Excel;

namespace Security.Tests
{
    /// <summary>
    /// Behind the licence check, through the Excel add-in: decrypt and open, save for private,
    /// save and share, close; and through each add-in, the close dialog's save.
    /// </summary>
    [Collection(BehindLicence.Collection)]
    public class BehindLicenceOpenSaveTests : IClassFixture<BookendServerFixture>
    {
        /// <summary>
        /// One fixture serves every test in the class, so all tests share one server process and
        /// one data folder.
        /// </summary>
        private readonly BookendServerFixture _server;

        public BehindLicenceOpenSaveTests(BookendServerFixture server)
        {
            _server = server;
        }

        [Fact]
        public void DecryptedCopyOpensInOfficeInsteadOfTheOriginal()
        {
            // Only the host-and-port part of the fixture URL goes into the workbook, which points
            // the add-in at this class's server.
            string path = BehindLicence.NewProtectedWorkbook("secret", new Uri(_server.Host).Authority);
            using (BehindLicence excel = new BehindLicence())
            {
                IDocumentModel document = excel.Open(path, BehindLicence.License(BehindLicence.Key));

                // The plain copy sits in a per-add-in Excel folder under the temp folder, and its
                // name starts with the content ID and an underscore, so Office never holds the
                // encrypted path.
                Assert.StartsWith(Util.GetTempFolderPath() + "\\HoGoAddIn.2.02\\Excel\\" + document.MetaData.ContentId + "_", document.ContentPath);
                // The copy on disk is an ordinary workbook, and it is read here without any key.
                Assert.Equal("secret", CellA1(File.ReadAllBytes(document.ContentPath)));
                Excel.Workbook copy = excel.Excel.Workbooks.Cast<Excel.Workbook>().Single();
                Assert.Equal(document.ContentPath, copy.FullName);
                // Inside Excel the copy carries the password that the document model generates.
                Assert.Equal(document.GeneratePassword(), copy.Password);
                Assert.Equal("Content_KRMSOP_protected.xlsx", copy.Window.Caption);
                Assert.True(copy.Window.Visible);
                // While the copy is open, screen capture is blocked, and both the F12 key and the
                // FileSaveAs command are off.
                Assert.True(BehindLicence.IsCaptureBlocked);
                Assert.False(excel.Excel.IsKeyEnabled("{F12}"));
                Assert.False(excel.Enabled("FileSaveAs"));
            }
        }

        [Fact]
        public void SaveWritesTheEditedCopyIntoTheOriginalAndTheNextSaveUpdatesTheSameMetadataPart()
        {
            string path = BehindLicence.NewProtectedWorkbook("secret", new Uri(_server.Host).Authority);
            IDocumentModel document;
            using (BehindLicence excel = new BehindLicence())
            {
                document = excel.Open(path, BehindLicence.License(BehindLicence.Key));
                // Each Save call returns only once its write has finished, so the second save
                // starts from the state the first one left.
                Save(excel, document, "first edit", "SaveBtn");
                Save(excel, document, "second edit", "SaveBtn");
            }

            // A private save keeps the original Key, so the file still decrypts with it.
            Assert.Equal("second edit", CellA1(BehindLicence.Decrypt(path, BehindLicence.Key)));
            // The metadata read back from the file is the one the last save left in memory.
            Assert.Equal(document.MetaData.MetaDataId, BehindLicence.ReadMetaData(path).MetaDataId);
            using (SpreadsheetDocument original = SpreadsheetDocument.Open(path, false))
            {
                // The file holds two custom XML parts after two saves, which shows the second save
                // updated a part rather than adding another.
                Assert.Equal(2, original.WorkbookPart.CustomXmlParts.Count());
            }
        }

        [Fact]
        public void SaveAndShareUploadsTheWholeFileAndTheDocumentTakesTheNewRevision()
        {
            string path = BehindLicence.NewProtectedWorkbook("secret", new Uri(_server.Host).Authority);
            string contentId = BehindLicence.ReadMetaData(path).ContentId;
            // Makes the folder for the workbook's own content ID under the server's contents
            // folder, as the fixture does for its content, before the share asks for a revision of
            // it.
            Directory.CreateDirectory(Path.Combine(_server.DataFolder, "contents", contentId));
            IDocumentModel document;
            using (BehindLicence excel = new BehindLicence())
            {
                document = excel.Open(path, BehindLicence.License(BehindLicence.Key));
                Save(excel, document, "shared edit", "SaveForShareBtn");
            }

            // After the shared save the document holds a new content ID, and the server's record
            // of the revision sits under that ID.
            string revision = Path.Combine(_server.DataFolder, "contents", document.MetaData.ContentId);
            // The first line of the revision record names the content ID the document had before
            // the share.
            Assert.Equal("OldContentsID=" + contentId, File.ReadAllLines(Path.Combine(revision, "revision.txt"))[0]);
            // The key the server issued for the revision is the one the document now decrypts
            // with.
            Assert.Equal(File.ReadAllText(Path.Combine(revision, "key.txt")), document.MetaData.AESKeyForDecrypt);
            Assert.True(File.Exists(Path.Combine(revision, "distribution.txt")));
            // Both the original and the uploaded copy must carry the new content ID and decrypt
            // with the new key. The upload keeps the original's file name.
            foreach (string file in new[] { path, Path.Combine(revision, "upload", "protected.xlsx") })
            {
                Assert.Equal(document.MetaData.ContentId, BehindLicence.ReadMetaData(file).ContentId);
                Assert.Equal("shared edit", CellA1(BehindLicence.Decrypt(file, document.MetaData.AESKeyForDecrypt)));
            }
        }

        [Fact]
        public void SharedSaveWhoseReadFailsStillLetsTheRecoveryAndLaterSavesWriteTheOriginal()
        {
            string path = BehindLicence.NewProtectedWorkbook("secret", new Uri(_server.Host).Authority);
            Directory.CreateDirectory(Path.Combine(_server.DataFolder, "contents", BehindLicence.ReadMetaData(path).ContentId));
            IDocumentModel document;
            using (BehindLicence excel = new BehindLicence())
            {
                document = excel.Open(path, BehindLicence.License(BehindLicence.Key));
                // Moved away by another program: the open original is still written, but the
                // shared save's read of the path fails until it is moved back.
                Move(path, path + ".moved");
                // The shared save is run step by step instead of through Save, because the
                // read-failure message has to be answered part way through.
                excel.Start(office => office.Edit("A1", "shared edit")).Wait();
                Task save = excel.Start(office => office.Save());
                BehindLicence.Click(excel.Dialog("_saveConfirmingDialog"), "SaveForShareBtn");
                save.Wait();
                // The failure box is found by the start of its localised text.
                Form readFailed = BehindLicence.WaitForForm(form => BehindLicence.Text(form).StartsWith(LanguageManager.Instance()["ReadFileException"]));
                // The file is moved back before OK, so whatever runs after the message finds it in
                // place.
                Move(path + ".moved", path);
                BehindLicence.Click(readFailed, "OK");
                // The wait checks only the status and background work, not a change of metadata
                // ID.
                BehindLicence.WaitUntil(() => document.Status == StatusDocument.Opening && !excel.Manager.IsSavingOrUploadBackground(), "the recovery to end");

                Save(excel, document, "later edit", "SaveBtn");
            }
            // The file is decrypted with the key the document holds now, not with the original
            // Key.
            Assert.Equal("later edit", CellA1(BehindLicence.Decrypt(path, document.MetaData.AESKeyForDecrypt)));
        }

        [Fact]
        public void SaveThatKeepsFailingIsReportedForTheSaveAndItsRecoveryAndThenEnds()
        {
            string path = BehindLicence.NewProtectedWorkbook("secret", new Uri(_server.Host).Authority);
            using (BehindLicence excel = new BehindLicence())
            {
                IDocumentModel document = excel.Open(path, BehindLicence.License(BehindLicence.Key));
                // Every write into the original fails from now on, as on a locked file.
                LockedOriginal locked = new LockedOriginal { FullPath = document.FullPath };
                excel.Field<List<IDocumentProcessing>>("_originalDocumentProcessings")[0] = locked;
                excel.Start(office => office.Edit("A1", "unsaved")).Wait();
                Task save = excel.Start(office => office.Save());
                BehindLicence.Click(excel.Dialog("_saveConfirmingDialog"), "SaveBtn");
                save.Wait();
                // The loop answers each save-failed box until none shows within 5 s. A third box
                // fails the assertion before it is clicked.
                int messages = 0;
                for (Form box; (box = SaveFailedMessage()) != null; messages++)
                {
                    Assert.True(messages < 2, "the save is reported again and again");
                    BehindLicence.Click(box, "OK");
                    BehindLicence.WaitUntil(() => !box.Visible, "the message to close");
                }
                Assert.Equal(2, messages);
                // Two write attempts against two reports: one write for each message shown.
                Assert.Equal(2, locked.Writes);
                BehindLicence.WaitUntil(() => !excel.Manager.IsSavingOrUploadBackground(), "the failed save to end");
            }
        }

        /// <summary>
        /// An original whose every write fails.
        /// </summary>
        private class LockedOriginal : IDocumentProcessing
        {
            /// <summary>
            /// Counts calls to AddOrUpdateCustomXMLPart, each of which throws IOException. Every
            /// other member does nothing or returns null or false.
            /// </summary>
            public int Writes;
            public string FullPath { get; set; }
            public object GetCustomProperty(string propertyName, DocumentPropertyType type) { return null; }
            public void UpdateCustomProperty(string propertyName, string value, DocumentPropertyType type) { }
            public string GetValueCustomXMLPart(string idOfCustomXML) { return null; }
            public string AddOrUpdateCustomXMLPart(string idOfCustomXML, string value) { Writes++; throw new IOException("locked"); }
            public Stream GetStream() { return null; }
            public void SaveDocument() { }
            public void CloseDocument() { }
            public bool CopyDocument(string newPath) { return false; }
            public void Dispose() { }
        }

        /// <summary>
        /// Renames the file as another program would: past Mono's own check of the handles this
        /// process holds on it.
        /// </summary>
        private static void Move(string from, string to)
        {
            // rename gives 0 on success, and any other result fails the test.
            Assert.Equal(0, rename(from, to));
        }

        [DllImport("libc", SetLastError = true)]
        private static extern int rename(string oldpath, string newpath);

        /// <summary>
        /// The core's "error while saving" message, once shown, or null when none shows in 5 s.
        /// </summary>
        private static Form SaveFailedMessage()
        {
            // Polls every 20 ms until 5 s have passed.
            for (DateTime end = DateTime.UtcNow.AddSeconds(5); DateTime.UtcNow < end; Thread.Sleep(20))
            {
                // Only a box that is shown and whose text begins with the localised save-error
                // text counts, so a box that is still listed but closed is skipped.
                Form box = Dialogs.OpenForms().FirstOrDefault(form => Dialogs.IsShown(form)
                    && BehindLicence.Text(form).StartsWith(LanguageManager.Instance()["SaveFileException"]));
                if (box != null)
                {
                    return box;
                }
            }
            return null;
        }

        [Fact]
        public void CancelKeepsTheEditedCopyOpenAndDontSaveClosesItWithoutWriting()
        {
            string path = BehindLicence.NewProtectedWorkbook("secret", new Uri(_server.Host).Authority);
            string metaDataId = BehindLicence.ReadMetaData(path).MetaDataId;
            using (BehindLicence excel = new BehindLicence())
            {
                IDocumentModel document = excel.Open(path, BehindLicence.License(BehindLicence.Key));
                excel.Start(office => office.Edit("A1", "unsaved")).Wait();

                // Cancel leaves the workbook open and the document still registered under its copy
                // path.
                Close(excel, "CancelBtn");
                Assert.Equal(1, excel.Excel.Workbooks.Count);
                Assert.Same(document, excel.Manager.GetDocumentByPath(document.ContentPath));

                // Don't Save closes the workbook and unregisters the copy. The copy on disk still
                // reads "secret" because the edit was never written.
                Close(excel, "DontSaveBtn");
                Assert.Equal(0, excel.Excel.Workbooks.Count);
                Assert.Null(excel.Manager.GetDocumentByPath(document.ContentPath));
                Assert.Equal("secret", CellA1(File.ReadAllBytes(document.ContentPath)));
            }
            // The original keeps its metadata ID and its content.
            Assert.Equal(metaDataId, BehindLicence.ReadMetaData(path).MetaDataId);
            Assert.Equal("secret", CellA1(BehindLicence.Decrypt(path, BehindLicence.Key)));
        }

        [Fact]
        public void RunningBackgroundSaveBlocksTheClose()
        {
            string path = BehindLicence.NewProtectedWorkbook("secret", new Uri(_server.Host).Authority);
            using (BehindLicence excel = new BehindLicence())
            {
                IDocumentModel document = excel.Open(path, BehindLicence.License(BehindLicence.Key));
                // Sets the add-in's private flag as though a background save were running.
                excel.SetField("_isSavingBackground", true);

                // The close returns without any dialog, and the workbook and its document stay.
                excel.Start(office => office.Close()).Wait();
                Assert.Equal(1, excel.Excel.Workbooks.Count);
                Assert.Same(document, excel.Manager.GetDocumentByPath(document.ContentPath));
                // The flag is cleared before dispose so it does not outlive the test.
                excel.SetField("_isSavingBackground", false);
            }
        }

        [Fact]
        public void CloseRulesFollowTheLicenceAndTheSaveState()
        {
            string host = new Uri(_server.Host).Authority;
            using (BehindLicence excel = new BehindLicence())
            {
                IDocumentModel editable = excel.Open(BehindLicence.NewProtectedWorkbook("secret", host, "editable.xlsx"), BehindLicence.License(BehindLicence.Key));
                IDocumentModel readOnly = excel.Open(BehindLicence.NewProtectedWorkbook("secret", host, "readonly.xlsx"), BehindLicence.License(BehindLicence.Key, editable: false));

                // CanCloseDocumentWordExcel gives 1 for an editable copy and 0 for a read-only
                // one. For the original's path, which is not a copy, it gives -1.
                Assert.Equal(1, excel.Manager.CanCloseDocumentWordExcel(editable.ContentPath));
                Assert.Equal(0, excel.Manager.CanCloseDocumentWordExcel(readOnly.ContentPath));
                Assert.Equal(-1, excel.Manager.CanCloseDocumentWordExcel(editable.FullPath));
                Assert.True(excel.Manager.CanCloseDocument(editable.ContentPath));
                // The DocunmentSaving status, spelled as in the enum, makes CanCloseDocument
                // false. The next line restores Opening.
                editable.Status = StatusDocument.DocunmentSaving;
                Assert.False(excel.Manager.CanCloseDocument(editable.ContentPath));
                editable.Status = StatusDocument.Opening;
            }
        }

        [Fact]
        public void ConfirmSavingTypeAsksOnlyForAnEditableCopyAndKeepsTheAnswer()
        {
            string host = new Uri(_server.Host).Authority;
            using (BehindLicence excel = new BehindLicence())
            {
                IDocumentModel readOnly = excel.Open(BehindLicence.NewProtectedWorkbook("secret", host, "readonly.xlsx"), BehindLicence.License(BehindLicence.Key, editable: false));
                IDocumentModel editable = excel.Open(BehindLicence.NewProtectedWorkbook("secret", host, "editable.xlsx"), BehindLicence.License(BehindLicence.Key));

                // The read-only copy gets Cancel with no dialog, so its Result can be read at once
                // without blocking.
                Assert.Equal(SaveType.Cancel, excel.OnOfficeThread(() => excel.Manager.ConfirmSavingType(readOnly.ContentPath, true)).Result);
                // The editable copy shows the dialog. The question runs on the Office thread so
                // the test thread can click the answer.
                Task<SaveType> answer = excel.OnOfficeThread(() => excel.Manager.ConfirmSavingType(editable.ContentPath, true));
                BehindLicence.Click(excel.Dialog("_dontSaveConfirmingDialog"), "DontSaveBtn");
                Assert.Equal(SaveType.DontSave, answer.Result);
                // The answer is also stored on the document.
                Assert.Equal(SaveType.DontSave, editable.SaveTypeDocument);
            }
        }

        [Fact]
        public void CloseDialogSaveInWordWritesIntoTheClosingDocumentsOwnOriginal()
        {
            string host = new Uri(_server.Host).Authority;
            string alpha = BehindLicence.NewProtected("alpha.docx", "alpha", host, TestDocuments.CreateDocument);
            string echo = BehindLicence.NewProtected("echo.docx", "echo", host, TestDocuments.CreateDocument);
            SaveOneAndCloseTheOtherWithSave(output => new WordOffice(output), alpha, echo);

            // The expected body is the document's initial text followed by what the Word host's
            // edit of A1 added.
            Assert.Equal("alphaA1 alpha edit", BodyText(BehindLicence.Decrypt(alpha, BehindLicence.Key)));
            Assert.Equal("echoA1 echo edit", BodyText(BehindLicence.Decrypt(echo, BehindLicence.Key)));
        }

        [Fact]
        public void CloseDialogSaveInExcelWritesIntoTheClosingWorkbooksOwnOriginal()
        {
            string host = new Uri(_server.Host).Authority;
            string alpha = BehindLicence.NewProtectedWorkbook("alpha", host, "alpha.xlsx");
            string echo = BehindLicence.NewProtectedWorkbook("echo", host, "echo.xlsx");
            SaveOneAndCloseTheOtherWithSave(output => new ExcelOffice(output), alpha, echo);

            Assert.Equal("alpha edit", CellA1(BehindLicence.Decrypt(alpha, BehindLicence.Key)));
            Assert.Equal("echo edit", CellA1(BehindLicence.Decrypt(echo, BehindLicence.Key)));
        }

        [Fact]
        public void CloseDialogSaveInPowerPointWritesIntoTheClosingPresentationsOwnOriginal()
        {
            string host = new Uri(_server.Host).Authority;
            // The text argument of NewProtected is the slide count here, and "cover" stands for
            // one slide.
            Action<string, string> create = (file, slides) => TestDocuments.CreatePresentation(file, slides == "cover" ? 1 : int.Parse(slides));
            string alpha = BehindLicence.NewProtected("alpha.pptx", "6", host, create);
            string echo = BehindLicence.NewProtected("echo.pptx", "3", host, create);
            string echoMetaDataId = BehindLicence.ReadMetaData(echo).MetaDataId;
            SaveOneAndCloseTheOtherWithSave(output => new PowerPointOffice(output), alpha, echo);

            // Both slide counts are unchanged, so each file still decrypts to its own
            // presentation.
            Assert.Equal(6, Slides(BehindLicence.Decrypt(alpha, BehindLicence.Key)));
            Assert.Equal(3, Slides(BehindLicence.Decrypt(echo, BehindLicence.Key)));
            // A changed metadata ID shows that the close dialog's save wrote into this
            // presentation's own original.
            Assert.NotEqual(echoMetaDataId, BehindLicence.ReadMetaData(echo).MetaDataId);
        }

        [Fact]
        public void CloseDialogSaveOfTheLastWordCopyQuitsWordOnce()
        {
            string path = BehindLicence.NewProtected("alpha.docx", "alpha", new Uri(_server.Host).Authority, TestDocuments.CreateDocument);
            using (BehindLicence word = new BehindLicence(output => new WordOffice(output)))
            {
                int quits = 0;
                // Counts Quitted events, so a second quit would fail the check below.
                word.Office.Quitted += (sender, e) => quits++;
                word.Open(path, BehindLicence.License(BehindLicence.Key));
                word.Start(host => host.Edit("A1", "alpha edit")).Wait();
                Close(word, "SaveBtn");

                // The stand-in sets HasQuit before it raises Quitted, so the wait is for the handler.
                BehindLicence.WaitUntil(() => quits > 0, "Word to quit");
                Assert.Equal(1, quits);
            }
            Assert.Equal("alphaA1 alpha edit", BodyText(BehindLicence.Decrypt(path, BehindLicence.Key)));
        }

        /// <summary>
        /// Opens both behind the licence, edits and saves the first for private, then edits the
        /// second, closes it and answers the close dialog with Save, which closes it once saved.
        /// </summary>
        private static void SaveOneAndCloseTheOtherWithSave(Func<TextWriter, HostedOffice> newOffice, string first, string second)
        {
            using (BehindLicence office = new BehindLicence(newOffice))
            {
                IDocumentModel saved = office.Open(first, BehindLicence.License(BehindLicence.Key));
                IDocumentModel closed = office.Open(second, BehindLicence.License(BehindLicence.Key));
                // The saved copy is activated first, because the edit and save act on the active
                // document.
                office.Start(host => host.Activate(saved.ContentPath)).Wait();
                Save(office, saved, "alpha edit", "SaveBtn");
                office.Start(host => host.Activate(closed.ContentPath)).Wait();
                office.Start(host => host.Edit("A1", "echo edit")).Wait();
                Close(office, "SaveBtn");
                // The close's save is over once the manager no longer knows the closed copy's
                // path.
                BehindLicence.WaitUntil(() => office.Manager.GetDocumentByPath(closed.ContentPath) == null, "the close's save to end");
            }
        }

        /// <summary>
        /// Closes the copy in Office and answers the add-in's close dialog with the button.
        /// </summary>
        private static void Close(BehindLicence excel, string button)
        {
            // The close runs on the Office side and blocks on the dialog, so it is waited on only
            // after the click.
            Task close = excel.Start(office => office.Close());
            BehindLicence.Click(excel.Dialog("_dontSaveConfirmingDialog"), button);
            close.Wait();
        }

        /// <summary>
        /// Edits A1 of the decrypted copy, saves it in Office, answers the add-in's save dialog with
        /// the button and waits until the encrypted content is written back.
        /// </summary>
        private static void Save(BehindLicence excel, IDocumentModel document, string text, string button)
        {
            // The metadata ID is captured before the save, because the wait below treats a changed
            // ID as the sign that the write happened.
            string metaDataId = document.MetaData.MetaDataId;
            excel.Start(office => office.Edit("A1", text)).Wait();
            Task save = excel.Start(office => office.Save());
            BehindLicence.Click(excel.Dialog("_saveConfirmingDialog"), button);
            save.Wait();
            BehindLicence.WaitUntil(() => document.MetaData.MetaDataId != metaDataId && document.Status == StatusDocument.Opening
                && !excel.Manager.IsSavingOrUploadBackground(), "the save to end");
        }

        private static string BodyText(byte[] document)
        {
            using (WordprocessingDocument word = WordprocessingDocument.Open(new MemoryStream(document), false))
            {
                return word.MainDocumentPart.Document.Body.InnerText;
            }
        }

        private static int Slides(byte[] presentation)
        {
            using (PresentationDocument powerPoint = PresentationDocument.Open(new MemoryStream(presentation), false))
            {
                return powerPoint.PresentationPart.SlideParts.Count();
            }
        }

        private static string CellA1(byte[] workbook)
        {
            using (SpreadsheetDocument document = SpreadsheetDocument.Open(new MemoryStream(workbook), false))
            {
                WorksheetPart sheet = document.WorkbookPart.WorksheetParts.First();
                // Reads the first worksheet part's cell whose reference is A1, and returns its
                // stored text.
                return sheet.Worksheet.Descendants<DocumentFormat.OpenXml.Spreadsheet.Cell>().First(c => c.CellReference == "A1").InnerText;
            }
        }
    }
}
