using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;
using AddInCoreAPI;
using AddInCoreAPI.BusinessLogic;
using AddInCoreAPI.ICoreAPI;
using AddInCoreAPI.Model;
using HoGoForm;
using Xunit;

namespace Security.Tests
{
    /// <summary>
    /// Behind the licence check, through the Excel add-in: unlock copy, print, copy blocking; and
    /// the rules they rest on.
    /// </summary>
    [Collection(BehindLicence.Collection)]
    public class BehindLicenceUnlockPrintTests
    {

        [Fact]
        public void UnlockWritesTheDecryptedDocumentToThePathGivenAndReportsIt()
        {
            string path = BehindLicence.NewProtectedWorkbook("secret", "127.0.0.1:1");
            string content = Path.Combine(Path.GetDirectoryName(path), "content.xlsx");
            string copy = Path.Combine(Path.GetDirectoryName(path), "copies", "open.xlsx");
            using (BehindLicence excel = new BehindLicence())
            {
                excel.Open(path, BehindLicence.License(BehindLicence.Key));
                Task click = excel.ClickRibbon("btUnlock");
                UnlockConfirmingDialog dialog = (UnlockConfirmingDialog)excel.Dialog("_unlockConfirmingDialog");
                Assert.Equal(Path.Combine(Path.GetDirectoryName(path), "unlock_protected.xlsx"), dialog.txtBrowserFile.Text);
                dialog.Invoke((MethodInvoker)(() => dialog.txtBrowserFile.Text = copy));
                BehindLicence.Click(dialog, "CopyBtn");
                Assert.True(click.Wait(TimeSpan.FromSeconds(60)));

                Assert.Equal(LanguageManager.Instance()["UnlockSuccessful"] + copy, CloseMessageBox());
                Assert.Equal(File.ReadAllBytes(content), File.ReadAllBytes(copy));
            }
        }

        /// <summary>
        /// The unlock target is refused, with the core's message, when it is the original, is not
        /// a rooted path naming a file, has no file name, or has another extension than the type.
        /// </summary>
        [Theory]
        [InlineData("{0}/protected.xlsx", DocumentType.Excel, "FileNameOpened")]
        [InlineData("copies/open.xlsx", DocumentType.Excel, "WrongFormatPath")]
        [InlineData("{0}/copies/", DocumentType.Excel, "WrongFormatPath")]
        [InlineData("{0}/open", DocumentType.Excel, "FileNameBlank")]
        [InlineData("{0}/.xlsx", DocumentType.Excel, "FileNameBlank")]
        [InlineData("{0}/open.docx", DocumentType.Excel, "MessageExtentionExcel")]
        [InlineData("{0}/open.xlsx", DocumentType.Word, "MessageExtentionWord")]
        [InlineData("{0}/open.docx", DocumentType.PowerPoint, "MessageExtentionPPTX")]
        public void UnlockTargetIsRefusedWithTheCoresMessage(string target, DocumentType type, string message)
        {
            string folder = TestDocuments.NewFolder();
            string unlockPath = string.Format(target, folder);
            DocumentManager manager = new DocumentManager(null);
            IDocumentModel document = new DocumentModel { Name = "protected.xlsx", Type = type };
            if (!LanguageManager.Instance().isReady)
            {
                // As the add-in does on its first activation (here with the default language).
                LanguageManager.Instance().Initializelanguage();
            }

            Task unlock = Task.Run(() => manager.OpenUnlockDocument(document, Path.Combine(folder, "protected.xlsx"), unlockPath));

            Assert.Equal(LanguageManager.Instance()[message], CloseMessageBox());
            Assert.True(unlock.Wait(TimeSpan.FromSeconds(60)));
            Assert.Empty(Field<Queue<IDocumentModel>>(manager, "_openQueue"));
        }

        /// <summary>
        /// The path check takes this platform's rooted paths, drive-letter and UNC paths (trimming
        /// each part).
        /// </summary>
        [Theory]
        [InlineData("/tmp/copies/open.xlsx", "/tmp/copies/open.xlsx")]
        [InlineData("C:\\ copies \\open.xlsx", "C:\\copies\\open.xlsx")]
        [InlineData("\\\\server\\share\\open.xlsx", "\\\\server\\share\\open.xlsx")]
        public void PathCheckTakesRootedDriveLetterAndUncPaths(string path, string normalized)
        {
            object[] arguments = { path };
            bool isValid = (bool)typeof(DocumentManager).GetMethod("IsValidFilename", BindingFlags.Instance | BindingFlags.NonPublic)
                .Invoke(new DocumentManager(null), arguments);

            Assert.True(isValid);
            Assert.Equal(normalized, arguments[0]);
        }

        /// <summary>
        /// Printing is refused with the core's message on a PDF, XPS or black-listed printer, goes
        /// to another printer, and is cancelled for a licence that does not allow it.
        /// </summary>
        [Fact]
        public void PrintGoesOnlyToAnAllowedPrinterWhenTheLicenceAllowsIt()
        {
            string path = BehindLicence.NewProtectedWorkbook("secret", "127.0.0.1:1");
            string blackList = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PrinterBlackList.txt");
            File.WriteAllText(blackList, "Blocked Printer\n");
            try
            {
                using (BehindLicence excel = new BehindLicence())
                {
                    DocumentLicense licence = BehindLicence.License(BehindLicence.Key);
                    excel.Open(path, licence);
                    foreach (string refused in new[] { "Save as pdf on Ne01:", "Microsoft XPS Document Writer on Ne02:", "Blocked Printer on Ne03:" })
                    {
                        Task<bool> print = Print(excel, refused);
                        Assert.Equal(LanguageManager.Instance()["PrinterBlackListMessage"], CloseMessageBox());
                        Assert.False(Result(print), refused);
                    }
                    Assert.True(Result(Print(excel, "Printer on Ne00:")));

                    licence.Printable = false;
                    Assert.False(Result(Print(excel, "Printer on Ne00:")));
                }
            }
            finally
            {
                File.Delete(blackList);
            }
        }

        /// <summary>
        /// Activating the decrypted copy takes a clipboard snapshot; deactivating it clears the
        /// clipboard only when it changed since, closing it always clears it.
        /// </summary>
        [Fact]
        public void ClipboardIsClearedWhenTheProtectedCopyDeactivatesAfterACopyAndWhenItCloses()
        {
            string path = BehindLicence.NewProtectedWorkbook("secret", "127.0.0.1:1");
            string plain = Path.Combine(Path.GetDirectoryName(path), "plain.xlsx");
            TestDocuments.CreateWorkbook(plain, "plain");
            Clipboard.SetText("before");
            using (BehindLicence excel = new BehindLicence())
            {
                IDocumentModel document = excel.Open(path, BehindLicence.License(BehindLicence.Key));
                Clipboard.SetText("secret");
                excel.Office.Open(plain);
                Assert.False(Clipboard.ContainsText());

                Clipboard.SetText("outside");
                excel.Office.Activate(document.ContentPath);
                excel.Office.Activate("plain.xlsx");
                Assert.Equal("outside", Clipboard.GetText());

                excel.Office.Activate(document.ContentPath);
                excel.Office.Close();
                Assert.False(Clipboard.ContainsText());
            }
        }

        /// <summary>
        /// The ribbon rules for the active protected document (by its licence; a plain document
        /// tracks none): Office 2010 and later, Office 2007, and the default for plain documents.
        /// </summary>
        [Theory]
        [InlineData("GetEnabled", "FileSaveAs", "full", false)]
        [InlineData("GetEnabled", "FileSave", "full", true)]
        [InlineData("GetEnabled", "FileSave", "read-only", false)]
        [InlineData("GetEnabled", "FilePrintQuick", "no print", false)]
        [InlineData("GetEnabled", "btUnlock", "no unlock", false)]
        [InlineData("GetEnabled", "FileSave", "plain", false)]
        [InlineData("GetEnabled2007", "FileSaveAsMenu", "full", false)]
        [InlineData("GetEnabled2007", "FilePrint", "no print", false)]
        [InlineData("GetEnabled2007", "FilePrint", "full", true)]
        [InlineData("GetEnabledDefault", "ScreenshotInsertGallery", "full", false)]
        [InlineData("GetEnabledDefault", "FileSaveAs", "full", true)]
        [InlineData("GetEnabledDefault", "ScreenshotInsertGallery", "plain", true)]
        public void RibbonControlIsEnabledByTheActiveDocumentsLicence(string rule, string controlId, string licence, bool enabled)
        {
            DocumentManager manager = new DocumentManager(null);
            if (licence != "plain")
            {
                Field<List<IDocumentModel>>(manager, "_openingDocumentList").Add(new DocumentModel
                {
                    IsActive = true,
                    Type = DocumentType.Excel,
                    License = BehindLicence.License(BehindLicence.Key, licence != "read-only", licence != "no print", licence != "no unlock")
                });
            }

            Assert.Equal(enabled, typeof(DocumentManager).GetMethod(rule).Invoke(manager, new object[] { controlId, DocumentType.Excel }));
        }

        /// <summary>
        /// Prints the active workbook on that printer as the user does (on a thread of its own:
        /// a refusal waits on a message box); the result tells whether it went to the printer.
        /// </summary>
        private static Task<bool> Print(BehindLicence excel, string printer)
        {
            excel.Excel.ActivePrinter = printer;
            return Task.Run(() => excel.Excel.ActiveWorkbook.PrintOut());
        }

        private static bool Result(Task<bool> print)
        {
            Assert.True(print.Wait(TimeSpan.FromSeconds(60)), "printing did not return");
            return print.Result;
        }

        /// <summary>
        /// The message of the message box that shows next, once its OK is pressed.
        /// </summary>
        private static string CloseMessageBox()
        {
            Form messageBox = BehindLicence.WaitForForm(form => form.GetType().Name == "MessageBoxForm");
            string text = BehindLicence.Text(messageBox);
            BehindLicence.Click(messageBox, "OK");
            return text;
        }

        private static T Field<T>(DocumentManager manager, string name)
        {
            return (T)typeof(DocumentManager).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(manager);
        }
    }
}
