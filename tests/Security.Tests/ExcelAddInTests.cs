/*
 * Drives the Excel add-in inside a separate Office host process through OfficeHostProcess, sending
 * text commands and waiting for the lines the host prints. A plain workbook must open with the
 * ribbon labelled in the language of the process locale. Quitting must clear Excel's document
 * recovery keys. A protected workbook must ask for an e-mail address and, on cancel, end the open
 * without writing decrypted content. The class shares one BookendServerFixture, whose host the
 * protected workbook points to.
 */
using System.IO;
using AddInCoreAPI;
using Xunit;

namespace Security.Tests
{
    /// <summary>
    /// The Excel add-in as the host example loads it into the Office stand-in.
    /// </summary>
    public class ExcelAddInTests : IClassFixture<BookendServerFixture>
    {
        private readonly BookendServerFixture _server;

        public ExcelAddInTests(BookendServerFixture server)
        {
            _server = server;
        }

        [Fact]
        public void PlainWorkbookOpensWithTheRibbonInTheOfficeLanguage()
        {
            string path = Path.Combine(TestDocuments.NewFolder(), "plain.xlsx");
            TestDocuments.CreateWorkbook(path, "plain");
            // A separate ja-jp LanguageManager supplies the labels the ribbon should show, so
            // expectations follow the add-in's own text table.
            LanguageManager japanese = new LanguageManager();
            japanese.DetectLanguage += () => "ja-jp";
            japanese.Initializelanguage();

            // The second argument is the locale the host process runs under, which here is
            // Japanese.
            using (OfficeHostProcess office = new OfficeHostProcess("excel", "ja_JP.UTF-8", path))
            {
                office.WaitFor("opened plain.xlsx");
                office.Send("enabled FileSaveAs");
                office.WaitFor("FileSaveAs enabled=True");
                office.Send("ribbon");
                office.WaitFor("tab tabHoGoHelp \"" + japanese["tabHoGoHelp"] + "\"");
                office.WaitFor("button btnHelp \"" + japanese["btnHelp"] + "\"");
                office.Send("quit");
                // Waiting for the shutdown line before the exit code makes sure the add-in's
                // shutdown path ran.
                office.WaitFor("add-in shut down");
                Assert.Equal(0, office.WaitForExit());
            }
        }

        [Fact]
        public void QuitRemovesExcelsDocumentRecoveryKeys()
        {
            string path = Path.Combine(TestDocuments.NewFolder(), "plain.xlsx");
            TestDocuments.CreateWorkbook(path, "plain");

            using (OfficeHostProcess office = new OfficeHostProcess("excel", "en_US.UTF-8", path))
            {
                office.WaitFor("opened plain.xlsx");
                // A key Excel kept for a workbook to recover, in the process's own Mono registry
                // (one folder a key, named in lower case).
                string recovery = Path.Combine(office.Home, ".mono", "registry", "CurrentUser", "software", "microsoft", "office", "16.0", "excel", "resiliency", "documentrecovery");
                // One child folder is one recovery key, so after quit the recovery folder must be
                // left empty.
                Directory.CreateDirectory(Path.Combine(recovery, "4f1c2e"));
                office.Send("quit");
                office.WaitFor("add-in shut down");
                Assert.Equal(0, office.WaitForExit());
                Assert.Empty(Directory.GetDirectories(recovery));
            }
        }

        [Fact]
        public void ProtectedWorkbookAsksForTheEmailAndCancelEndsTheOpenWithNothingDecrypted()
        {
            string folder = TestDocuments.NewFolder();
            string content = Path.Combine(folder, "content.xlsx");
            string path = Path.Combine(folder, "protected.xlsx");
            TestDocuments.CreateWorkbook(content, "secret");
            TestDocuments.CreateWorkbook(path, "cover");
            // Protect embeds the content workbook's bytes under the given key and IV and points
            // the file at the fixture's server by host and port only.
            TestDocuments.Protect(path, File.ReadAllBytes(content), new System.Uri(_server.Host).Authority, BookendServerFixture.OwnerId,
                "F0E0D0C0B0A090807060504030201000", "000102030405060708090A0B0C0D0E0F");

            using (OfficeHostProcess office = new OfficeHostProcess("excel", "en_US.UTF-8", path))
            {
                // The waiting dialog appears while the add-in contacts the server, and the
                // registration form follows it.
                office.WaitFor("dialog shown: WaitingDialog");
                office.WaitFor("dialog shown: RegisterForm");
                office.Send("press Cancel");
                office.WaitFor("protected.xlsx is not open");
                office.WaitFor("add-in shut down");
                Assert.Equal(0, office.WaitForExit());
                // No Excel folder under the config home means no decrypted copy was written, and
                // the log line shows shutdown still completed after the cancel.
                Assert.False(Directory.Exists(Path.Combine(office.Home, ".config", "HoGoAddIn.2.02", "Excel")));
                Assert.Contains("ThisAddIn_Shutdown complete", File.ReadAllText(Path.Combine(office.Home, ".config", "HoGoAddIn.2.02", "Logs", "HoGoAddIn.log")));
            }
        }
    }
}
