/*
 * Each test builds a protected document tied to a server authority, opens it with a licence in a
 * BehindLicence harness (or starts a plain workbook in an OfficeHostProcess), and then drives
 * Office actions. Actions that raise a dialog are started as tasks, the test clicks the dialog's
 * button from outside, and only then does it wait on the task. Registry keys and spawned processes
 * are removed in finally blocks.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using AddInCoreAPI;
using AddInCoreAPI.ICoreAPI;
using DocumentFormat.OpenXml.Packaging;
using Microsoft.Win32;
using OfficeHost;
using Xunit;

namespace Security.Tests
{
    /// <summary>
    /// The Excel and Word add-ins' close, save, black-list prompt and shutdown, behind the licence
    /// (in its collection, which runs alone) or in the host example.
    /// </summary>
    [Collection(BehindLicence.Collection)]
    public class AddInMendTests : IClassFixture<BookendServerFixture>
    {
        private const string ExcelAddIn = @"Software\Microsoft\Office\Excel\Addins\ExcelAddin.ExcelAddinRD";
        private readonly BookendServerFixture _server;

        public AddInMendTests(BookendServerFixture server)
        {
            _server = server;
        }

        [Fact]
        public void CancelAtTheCloseOfAnEditedWorkbookKeepsF12Blocked()
        {
            string path = BehindLicence.NewProtectedWorkbook("secret", new Uri(_server.Host).Authority);
            using (BehindLicence excel = new BehindLicence())
            {
                excel.Open(path, BehindLicence.License(BehindLicence.Key));
                // The edit is awaited first so the workbook holds an unsaved change; Close is
                // started but not awaited, because it blocks on the confirmation until Cancel is
                // clicked.
                excel.Start(office => office.Edit("A1", "unsaved")).Wait();
                Task close = excel.Start(office => office.Close());
                BehindLicence.Click(excel.Dialog("_dontSaveConfirmingDialog"), "CancelBtn");
                close.Wait();

                Assert.Equal(1, excel.Excel.Workbooks.Count);
                Assert.False(excel.Excel.IsKeyEnabled("{F12}"));
            }
        }

        [Fact]
        public void AfterNoToTheBlackListPromptTheNextProtectedWorkbookIsCheckedAgain()
        {
            try
            {
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(ExcelAddIn))
                {
                    // LoadBehavior 3 registers the add-in to load at Excel startup; the finally
                    // block removes the whole key, and false stops the delete from throwing if the
                    // key is already gone.
                    key.SetValue("LoadBehavior", 3, RegistryValueKind.DWord);
                }
                using (BehindLicence excel = new BehindLicence())
                {
                    excel.Open(BehindLicence.NewProtectedWorkbook("secret", "127.0.0.1:1"), BehindLicence.License(BehindLicence.Key));
                    // Answering No still closes the protected copy, so the test waits for the
                    // workbook count to reach zero.
                    BehindLicence.Click(Prompt(), "No");
                    BehindLicence.WaitUntil(() => excel.Excel.Workbooks.Count == 0, "the protected copy to close");

                    // A second file under another name must raise the same prompt again, so the
                    // earlier No was not kept.
                    excel.Open(BehindLicence.NewProtectedWorkbook("secret", "127.0.0.1:1", "second.xlsx"), BehindLicence.License(BehindLicence.Key));
                    BehindLicence.Click(Prompt(), "No");
                    BehindLicence.WaitUntil(() => excel.Excel.Workbooks.Count == 0, "the second protected copy to close");
                }
            }
            finally
            {
                Registry.CurrentUser.DeleteSubKeyTree(ExcelAddIn, false);
            }
        }

        [Fact]
        public void ExcelsQuitLeavesOtherExcelInstancesRunning()
        {
            // Another Excel instance: a program running under Excel's process name.
            string otherExcel = Path.Combine(TestDocuments.NewFolder(), "EXCEL");
            File.Copy("/bin/sleep", otherExcel);
            string path = Path.Combine(TestDocuments.NewFolder(), "plain.xlsx");
            TestDocuments.CreateWorkbook(path, "plain");
            // Given 120, sleep keeps this EXCEL-named process alive for two minutes, longer than
            // the host's run; the finally block kills it if it is still alive.
            using (Process other = Process.Start(new ProcessStartInfo(otherExcel, "120") { UseShellExecute = false }))
            {
                try
                {
                    using (OfficeHostProcess office = new OfficeHostProcess("excel", "en_US.UTF-8", path))
                    {
                        // The host is driven through its output lines: wait for the open message,
                        // send quit, wait for the shutdown line, then expect exit code 0.
                        office.WaitFor("opened plain.xlsx");
                        office.Send("quit");
                        office.WaitFor("add-in shut down");
                        Assert.Equal(0, office.WaitForExit());
                    }
                    Assert.False(other.HasExited);
                }
                finally
                {
                    if (!other.HasExited)
                    {
                        other.Kill();
                    }
                }
            }
        }

        [Fact]
        public void WordSaveHandsTheContentOverOnlyOnceTheManagersRunningSaveHasEnded()
        {
            string path = BehindLicence.NewProtected("alpha.docx", "alpha", new Uri(_server.Host).Authority, TestDocuments.CreateDocument);
            using (BehindLicence word = new BehindLicence(output => new WordOffice(output)))
            {
                IDocumentModel document = word.Open(path, BehindLicence.License(BehindLicence.Key));
                string metaDataId = document.MetaData.MetaDataId;
                word.Start(office => office.Edit("A1", "alpha edit")).Wait();
                // Another document's save is still running in the manager.
                word.SetField("_isSavingBackground", true);
                // Save is started without waiting because it blocks on the confirmation until
                // SaveBtn is clicked.
                Task save = word.Start(office => office.Save());
                BehindLicence.Click(word.Dialog("_saveConfirmingDialog"), "SaveBtn");
                save.Wait();
                // The pause gives the add-in time to act; the status must still be Opening while
                // the flag is set, so it is read before the flag is cleared.
                Thread.Sleep(1000);
                StatusDocument whileBusy = document.Status;
                word.SetField("_isSavingBackground", false);
                Assert.Equal(StatusDocument.Opening, whileBusy);
                // After the flag is cleared, the save has ended once the MetaDataId differs from
                // the one read at open, the status is Opening and the manager is idle.
                BehindLicence.WaitUntil(() => document.MetaData.MetaDataId != metaDataId && document.Status == StatusDocument.Opening
                    && !word.Manager.IsSavingOrUploadBackground(), "the save to end");
            }
            // InnerText joins text with no separator, so the original text must be followed
            // directly by the edit's text.
            Assert.Equal("alphaA1 alpha edit", BodyText(path));
        }

        private static string BodyText(string path)
        {
            using (WordprocessingDocument document = WordprocessingDocument.Open(new MemoryStream(BehindLicence.Decrypt(path, BehindLicence.Key)), false))
            {
                return document.MainDocumentPart.Document.Body.InnerText;
            }
        }

        private static Form Prompt()
        {
            // The prompt is matched by the localized DisableBadAddInMessage text, so the match
            // depends on the current language.
            return BehindLicence.WaitForForm(form => BehindLicence.Text(form) == LanguageManager.Instance()["DisableBadAddInMessage"]);
        }
    }
}
