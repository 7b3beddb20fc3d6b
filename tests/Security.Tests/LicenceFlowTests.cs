/*
 * Walks the licence dialogs of the Excel add-in through OfficeHostProcess: e-mail validation, the
 * PIN form, Back and Cancel, and a server that cannot be reached. Expected message lines are built
 * from an English LanguageManager, so they follow the add-in's text table. Press retries each
 * button until its form accepts clicks. CreateProtectedWorkbook makes the protected file and
 * records its owner in the fixture's data folder. Every path must end with the protected file not
 * open, the host exiting with 0, and nothing decrypted or licensed left on disk.
 */
using System.IO;
using System.Threading;
using AddInCoreAPI;
using AddInCoreAPI.Utility;
using Xunit;

namespace Security.Tests
{
    /// <summary>
    /// The licence dialogs as a new user meets them: the Excel add-in in the host example opens a
    /// protected workbook of the content server stand-in, whose licence server always refuses.
    /// </summary>
    public class LicenceFlowTests : IClassFixture<BookendServerFixture>
    {
        /// <summary>
        /// Built once for the class, since the English table is the same for every test.
        /// </summary>
        private static readonly LanguageManager English = CreateEnglish();
        private readonly BookendServerFixture _server;

        public LicenceFlowTests(BookendServerFixture server)
        {
            _server = server;
        }

        [Fact]
        public void RefusedPinShowsTheCoresMessageAndCancelEndsTheOpenWithNothingDecrypted()
        {
            string folder = TestDocuments.NewFolder();
            string plain = Path.Combine(folder, "plain.xlsx");
            TestDocuments.CreateWorkbook(plain, "plain");
            string path = CreateProtectedWorkbook(folder, new System.Uri(_server.Host).Authority);
            // The bytes are kept to show afterwards that cancelling left the file unchanged.
            byte[] protectedFile = File.ReadAllBytes(path);

            // The plain workbook opens first, so one window is still open after the protected one
            // is refused, which the windows check relies on.
            using (OfficeHostProcess office = new OfficeHostProcess("excel", "en_US.UTF-8", plain, path))
            {
                // The reported form line must list the ptbLogo control.
                Assert.Contains("<ptbLogo>", office.WaitFor("dialog shown: RegisterForm"));
                // Register with the address box still empty is refused by the format check.
                Press(office, "Register");
                office.WaitFor(Message("WrongEmailFormatMessage"));
                Press(office, "OK");

                // The core lets this address through; the stand-in answers it as a wrong address.
                Assert.True(Util.ValidateEmailFormat("reader@example"));
                // The address passes the format check, so the refusal that follows comes from the
                // server's answer.
                office.Send("type EmailAddressTxt reader@example");
                Press(office, "Register");
                office.WaitFor(Message("WrongEmailFormatMessage"));
                Press(office, "OK");

                office.Send("type EmailAddressTxt reader@example.com");
                Press(office, "Register");
                Assert.Contains("<ptbLogo>", office.WaitFor("dialog shown: SubmitPinForm"));
                // Whatever the PIN, this server refuses the licence, and the add-in shows the
                // system error.
                office.Send("type PinCodeTxt 123456");
                Press(office, "Submit");
                office.WaitFor(Message("SystemErrorMessage"));
                Press(office, "OK");

                // Back returns to the e-mail form; Cancel on the PIN form reached again ends the open.
                Press(office, "Back");
                office.WaitFor("dialog shown: RegisterForm");
                Press(office, "Register");
                office.WaitFor("dialog shown: SubmitPinForm");
                Press(office, "Cancel");
                office.WaitFor("protected.xlsx is not open");

                // The one remaining window is the plain workbook, and it must still take edits.
                office.Send("windows");
                office.WaitFor("1 window(s)");
                office.Send("edit A1 still");
                office.WaitFor("edited plain.xlsx");
                office.Send("quit");
                office.WaitFor("add-in shut down");
                Assert.Equal(0, office.WaitForExit());
                Assert.False(Directory.Exists(Path.Combine(office.Home, ".config", "HoGoAddIn.2.02", "Excel")));
                // After the refusal, the settings file must hold no licence entry.
                Assert.DoesNotContain("_licenseInfoSetting", File.ReadAllText(Path.Combine(office.Home, ".config", "CaldeLiaAddIn.2.02", "SettingCaldeliaAddIn", "Settings.xml")));
                // Byte equality shows the protected file was never rewritten.
                Assert.Equal(protectedFile, File.ReadAllBytes(path));
            }
        }

        [Fact]
        public void CancelOnTheEmailFormAfterBackEndsTheOpen()
        {
            string path = CreateProtectedWorkbook(TestDocuments.NewFolder(), new System.Uri(_server.Host).Authority);

            using (OfficeHostProcess office = new OfficeHostProcess("excel", "en_US.UTF-8", path))
            {
                office.WaitFor("dialog shown: RegisterForm");
                office.Send("type EmailAddressTxt reader@example.com");
                Press(office, "Register");
                office.WaitFor("dialog shown: SubmitPinForm");
                Press(office, "Back");
                office.WaitFor("dialog shown: RegisterForm");
                Press(office, "Cancel");
                office.WaitFor("protected.xlsx is not open");
                office.WaitFor("add-in shut down");
                Assert.Equal(0, office.WaitForExit());
            }
        }

        [Fact]
        public void UnreachableServerIsReportedOnTheEmailForm()
        {
            // Nothing listens on loopback port 1, so the server call fails once before the e-mail
            // form appears and again on Register.
            string path = CreateProtectedWorkbook(TestDocuments.NewFolder(), "127.0.0.1:1");

            using (OfficeHostProcess office = new OfficeHostProcess("excel", "en_US.UTF-8", path))
            {
                office.WaitFor(Message("CanNotConnectServerMessage"));
                Press(office, "OK");
                office.WaitFor("dialog shown: RegisterForm");
                office.Send("type EmailAddressTxt reader@example.com");
                Press(office, "Register");
                office.WaitFor(Message("CanNotConnectServerMessage"));
                Press(office, "OK");
                Press(office, "Cancel");
                office.WaitFor("protected.xlsx is not open");
                office.WaitFor("add-in shut down");
                Assert.Equal(0, office.WaitForExit());
            }
        }

        /// <summary>
        /// A protected workbook of the fixture's owner on that server, whose content the server knows.
        /// </summary>
        private string CreateProtectedWorkbook(string folder, string serverHost)
        {
            string content = Path.Combine(folder, "content.xlsx");
            string path = Path.Combine(folder, "protected.xlsx");
            TestDocuments.CreateWorkbook(content, "secret");
            TestDocuments.CreateWorkbook(path, "cover");
            string contentId = TestDocuments.Protect(path, File.ReadAllBytes(content), serverHost, BookendServerFixture.OwnerId,
                "F0E0D0C0B0A090807060504030201000", "000102030405060708090A0B0C0D0E0F").ContentId;
            // Writes the owner id to owner.txt in the fixture's contents folder for this content
            // id, which lets the server know the content. CreateDirectory returns the folder, so
            // the file goes straight into it.
            File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(_server.DataFolder, "contents", contentId)).FullName, "owner.txt"), BookendServerFixture.OwnerId);
            return path;
        }

        /// <summary>
        /// Presses the button once its form takes clicks again: a message box over the form
        /// disables it until the box has closed.
        /// </summary>
        private static void Press(OfficeHostProcess office, string button)
        {
            // Makes up to 20 tries 250 ms apart, about five seconds in all. The host answers with
            // a line starting "pressed" when the click was taken, and otherwise with another line
            // ending in the button name.
            for (int attempt = 0; attempt < 20; attempt++)
            {
                office.Send("press " + button);
                if (office.WaitFor(" " + button).StartsWith("pressed "))
                {
                    return;
                }
                Thread.Sleep(250);
            }
            // Reached only if no try was accepted.
            Assert.Fail("no button " + button);
        }

        /// <summary>
        /// How the host reports the core's error message box with that text.
        /// </summary>
        private static string Message(string key)
        {
            // The result has the form "title" "text" [OK], with both strings taken from the
            // English table.
            return "\"" + English["TitleError"] + "\" \"" + English[key] + "\" [OK]";
        }

        private static LanguageManager CreateEnglish()
        {
            LanguageManager english = new LanguageManager();
            english.DetectLanguage += () => "en-us";
            english.Initializelanguage();
            return english;
        }
    }
}
