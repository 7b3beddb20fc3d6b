/*
 * Checks four pieces of the core by their behaviour: the encrypt service's round trip and its
 * completion events, the language manager's choice of text table, the web service manager's
 * argument checks, and the file lock's handling of a lock held by another process. Each test
 * builds its own objects, so the tests share no state. NewMetaData is also used by other test
 * classes whenever they need metadata holding a key and IV the encrypt service accepts.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using AddInCoreAPI;
using AddInCoreAPI.EncryptService;
using AddInCoreAPI.ICoreAPI;
using AddInCoreAPI.Model;
using AddInCoreAPI.NetworkService;
using FileLock;
using Xunit;

namespace Security.Tests
{
    public class CoreTests
    {
        [Fact]
        public void EncryptServiceManagerDecryptsWhatItEncryptedAndRaisesItsEvents()
        {
            var manager = new EncryptServiceManager();
            // The service raises its completion events off the test thread, so each event sets a
            // wait handle that the test blocks on for up to ten seconds.
            var encrypted = new ManualResetEventSlim();
            var decrypted = new ManualResetEventSlim();
            manager.EncryptCompleted += document => encrypted.Set();
            manager.DecryptCompleted += document => decrypted.Set();
            var model = new DocumentModel { MetaData = NewMetaData(), PlainData = Encoding.UTF8.GetBytes("plain content") };

            manager.AddDocumentEncrypt(model);
            Assert.True(encrypted.Wait(10000));
            // Encryption is checked before PlainData is cleared on the next line, so the final
            // assertion can only pass if decryption wrote the text back.
            Assert.NotEqual(model.PlainData, model.EncryptedData);
            model.PlainData = null;
            manager.AddDocumentDecrypt(model);
            Assert.True(decrypted.Wait(10000));

            Assert.Equal("plain content", Encoding.UTF8.GetString(model.PlainData));
        }

        /// <summary>
        /// Metadata with a content key and IV that AES takes, for and from the encrypt service.
        /// </summary>
        internal static DocumentMetaData NewMetaData()
        {
            // The same hex key and the same hex IV, each 32 hex digits, are given for both
            // directions, so data encrypted with one pair decrypts with the other.
            return new DocumentMetaData
            {
                AESIVForDecrypt = "000102030405060708090A0B0C0D0E0F",
                AESIVForEncrypt = "000102030405060708090A0B0C0D0E0F",
                AESKeyForDecrypt = "F0057FCE9261CA90B4DF3E77C3032CB5",
                AESKeyForEncrypt = "F0057FCE9261CA90B4DF3E77C3032CB5"
            };
        }

        [Fact]
        public void LanguageManagerTakesASupportedLanguageAndFallsBackToEnglish()
        {
            var japanese = new LanguageManager();
            // DetectLanguage is the callback the manager asks for a culture name.
            // UpdateTextControl fires when a table is applied, and capturing the text there shows
            // the event already sees the new table.
            japanese.DetectLanguage += () => "ja-jp";
            string shown = null;
            japanese.UpdateTextControl += () => shown = japanese["btnSave"];
            japanese.Initializelanguage();
            var unknown = new LanguageManager();
            unknown.DetectLanguage += () => "fr-fr";
            // No table exists for fr-fr, so this manager must land on English.
            unknown.Initializelanguage();

            Assert.Equal("保存", japanese["btnSave"]);
            Assert.Equal("保存", shown);
            Assert.Equal("Save", unknown["btnSave"]);
            // ChangeLanguage matches only the exact lower-case name: ja-JP is refused and the text
            // stays English, while ja-jp switches it.
            Assert.False(unknown.ChangeLanguage("ja-JP"));
            Assert.True(unknown.ChangeLanguage("ja-jp"));
            Assert.Equal("保存", unknown["btnSave"]);
        }

        [Fact]
        public void WebServiceManagerRefusesMissingArgumentsWithoutCallingTheServer()
        {
            var manager = new WebServiceManager();

            // Every call targets port 1 on loopback, where nothing answers. A result naming the
            // argument error therefore shows the check ran before any request was made. The
            // single-space e-mail shows that whitespace counts as missing.
            Assert.Equal("EmailArgumentException", manager.GetCheckCode("https://127.0.0.1:1/BookEnd/", " ", "C", "O", "en").ErrorException.Message);
            Assert.Equal("UserIdArgumentException", manager.GetLicenseByUserId("https://127.0.0.1:1/BookEnd/", "", "C", "O").ErrorException.Message);
            Assert.Equal("ContentIdArgumentException", manager.GetLicenseByUserId("https://127.0.0.1:1/BookEnd/", "U", "", "O").ErrorException.Message);
            Assert.Equal("CheckCodeArgumentException", manager.GetLicenseByCheckCodeAndPin("https://127.0.0.1:1/BookEnd/", "", "1", "C", "O").ErrorException.Message);
            Assert.Equal("OldContentIdArgumentException", manager.CreateRevisionForNewContent("https://127.0.0.1:1/BookEnd/", "", "U").ErrorException.Message);
            Assert.Equal("FileNameArgumentException", manager.UploadRevisionContent("https://127.0.0.1:1/BookEnd/", "C", "", new byte[1], DocumentType.Excel).ErrorException.Message);
            Assert.Equal("ContentIdArgumentException", manager.DistributeRevisionContent("https://127.0.0.1:1/BookEnd/", "", new DocumentLicense()).ErrorException.Message);
        }

        [Fact]
        public void SimpleFileLockHeldByAnotherLiveProcessIsRefusedAndTakenOverWhenItEnds()
        {
            // A random name keeps concurrent runs from sharing one lock file in the temp folder.
            string name = "SecurityTestLock" + Guid.NewGuid().ToString("N");
            string lockFile = Path.Combine(Path.GetTempPath(), name + ".lock");
            // A real child process supplies a live process id other than this test's own.
            var other = Process.Start(new ProcessStartInfo("sleep", "30") { UseShellExecute = false });
            try
            {
                // The lock file holds its owner's process id as text, so writing the child's id
                // makes the lock look held by a live process.
                File.WriteAllText(lockFile, other.Id.ToString());
                var fileLock = SimpleFileLock.Create(name, TimeSpan.FromMinutes(1));

                Assert.False(fileLock.TryAcquireLock());
                // Release is refused as well, because the lock belongs to the other process.
                Assert.False(fileLock.ReleaseLock());
                other.Kill();
                other.WaitForExit();
                // Once the owner has exited, its id names no live process, so the lock is taken
                // over and the file is rewritten with this process's id.
                Assert.True(fileLock.TryAcquireLock());
                Assert.Equal(Process.GetCurrentProcess().Id.ToString(), File.ReadAllText(lockFile));
                Assert.True(fileLock.ReleaseLock());
                // Releasing the lock deletes its file.
                Assert.False(File.Exists(lockFile));
            }
            finally
            {
                // Runs even when an assertion failed, so the child never outlives the test.
                if (!other.HasExited) other.Kill();
                File.Delete(lockFile);
            }
        }
    }
}
