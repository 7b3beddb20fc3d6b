/*
 * Runs the Word add-in in an OfficeHostProcess on files made by TestDocuments, sending text
 * commands and waiting for the lines it reports. The class fixture shares one BookendServerFixture
 * across both tests, which supplies the server host and owner id. One test checks that a plain
 * document keeps built-in commands enabled and shows the help tab with its English label. The
 * other protects a document, cancels the register form, and checks that the file is unchanged,
 * that no Word config folder exists, and that no shutdown exception was logged.
 */
using System.IO;
using AddInCoreAPI;
using Xunit;

namespace Security.Tests
{
    /// <summary>
    /// The Word add-in as the host example loads it into the Office stand-in.
    /// </summary>
    public class WordAddInTests : IClassFixture<BookendServerFixture>
    {
        private readonly BookendServerFixture _server;

        public WordAddInTests(BookendServerFixture server)
        {
            _server = server;
        }

        [Fact]
        public void PlainDocumentOpensWithTheDefaultRibbonAndTheHelpTab()
        {
            string path = Path.Combine(TestDocuments.NewFolder(), "plain.docx");
            TestDocuments.CreateDocument(path, "plain");
            // Detection is forced to en-us so the expected tab label is the English one; the
            // handler must be attached before Initializelanguage runs.
            LanguageManager english = new LanguageManager();
            english.DetectLanguage += () => "en-us";
            english.Initializelanguage();

            using (OfficeHostProcess office = new OfficeHostProcess("word", "en_US.UTF-8", path))
            {
                office.WaitFor("opened plain.docx");
                office.Send("enabled FileSaveAs");
                office.WaitFor("FileSaveAs enabled=True");
                office.Send("enabled ScreenshotInsertGallery");
                office.WaitFor("ScreenshotInsertGallery enabled=True");
                office.Send("ribbon");
                office.WaitFor("tab tabHoGoHelp \"" + english["tabHoGoHelp"] + "\"");
                office.Send("quit");
                office.WaitFor("add-in shut down");
                Assert.Equal(0, office.WaitForExit());
            }
        }

        [Fact]
        public void ProtectedDocumentAsksForTheEmailAndCancelEndsTheOpenWithNothingDecrypted()
        {
            string folder = TestDocuments.NewFolder();
            string content = Path.Combine(folder, "content.docx");
            string path = Path.Combine(folder, "protected.docx");
            TestDocuments.CreateDocument(content, "secret");
            TestDocuments.CreateDocument(path, "cover");
            // Authority yields host:port from the server URL, which is the form Protect stores as
            // the server host.
            TestDocuments.Protect(path, File.ReadAllBytes(content), new System.Uri(_server.Host).Authority, BookendServerFixture.OwnerId,
                "F0E0D0C0B0A090807060504030201000", "000102030405060708090A0B0C0D0E0F");
            // The bytes are captured after protection so the test can prove that cancelling
            // rewrites nothing.
            byte[] protectedFile = File.ReadAllBytes(path);

            using (OfficeHostProcess office = new OfficeHostProcess("word", "en_US.UTF-8", path))
            {
                // WaitFor calls run in sequence, so the waiting dialog must be reported before the
                // register form.
                office.WaitFor("dialog shown: WaitingDialog");
                office.WaitFor("dialog shown: RegisterForm");
                office.Send("press Cancel");
                office.WaitFor("protected.docx is not open");
                office.WaitFor("add-in shut down");
                Assert.Equal(0, office.WaitForExit());
                // The absence of the per-user Word folder shows that nothing was stored for the
                // document after Cancel.
                Assert.False(Directory.Exists(Path.Combine(office.Home, ".config", "HoGoAddIn.2.02", "Word")));
                Assert.Equal(protectedFile, File.ReadAllBytes(path));
                Assert.DoesNotContain("ThisAddIn_Shutdown Exception", File.ReadAllText(Path.Combine(office.Home, ".config", "HoGoAddIn.2.02", "Logs", "HoGoAddIn.log")));
            }
        }
    }
}
