/*
 * Sets up a content server for the tests: a data folder with one content mapped to one owner, a
 * free loopback port, and the server's start script run through bash. The fixture constructor
 * waits until the script's output reports "listening". BookendServerTests then calls each
 * WebServiceManager endpoint against that host. It checks the returned status strings and the
 * files the server writes into the data folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using AddInCoreAPI;
using AddInCoreAPI.Model;
using AddInCoreAPI.NetworkService;
using Xunit;

namespace Security.Tests
{
    /// <summary>
    /// Starts the content server stand-in (stubs/BookendServer/start.sh) on a free port of
    /// 127.0.0.1 with a data folder holding one content and one owner.
    /// </summary>
    public class BookendServerFixture : IDisposable
    {
        public const string ContentId = "content1";
        public const string OwnerId = "owner1";
        public const string HelpUrl = "https://help.example/owner1";
        /// <summary>
        /// Built once, and shared by the fixture's data folder and the test that compares the
        /// served logo.
        /// </summary>
        public static readonly byte[] Logo = CreateLogo();

        private readonly Process _server;

        /// <summary>
        /// A real PNG image: the dialogs show the owner's logo, and other bytes stop the open.
        /// </summary>
        private static byte[] CreateLogo()
        {
            using (var logo = new System.Drawing.Bitmap(2, 2))
            using (var stream = new MemoryStream())
            {
                logo.Save(stream, System.Drawing.Imaging.ImageFormat.Png);
                return stream.ToArray();
            }
        }

        public BookendServerFixture()
        {
            // A new folder name for each fixture, so separate runs never share data.
            DataFolder = Path.Combine(Path.GetTempPath(), "bookend-" + Guid.NewGuid().ToString("N"));
            // owner.txt maps the content to its owner. The owner's folder holds the help URL and
            // the logo.
            Directory.CreateDirectory(Path.Combine(DataFolder, "contents", ContentId));
            File.WriteAllText(Path.Combine(DataFolder, "contents", ContentId, "owner.txt"), OwnerId);
            Directory.CreateDirectory(Path.Combine(DataFolder, "owners", OwnerId));
            File.WriteAllText(Path.Combine(DataFolder, "owners", OwnerId, "helpurl.txt"), HelpUrl);
            File.WriteAllBytes(Path.Combine(DataFolder, "owners", OwnerId, "logo.png"), Logo);

            // Binding port 0 lets the system pick a free port. The listener is stopped at once so
            // the server can bind that port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            // Tests read the authority back out of Host when they write protected files.
            Host = string.Format(Constant.HostFormat, "127.0.0.1:" + port);

            string root = AppDomain.CurrentDomain.BaseDirectory;
            // Walks up from the test output folder until it reaches the folder that holds the
            // stubs directory.
            while (!File.Exists(Path.Combine(root, "stubs", "BookendServer", "start.sh")))
                root = Path.GetDirectoryName(root.TrimEnd(Path.DirectorySeparatorChar));

            var started = new ManualResetEventSlim();
            _server = new Process
            {
                StartInfo = new ProcessStartInfo("bash", "\"" + Path.Combine(root, "stubs", "BookendServer", "start.sh") + "\" " + port + " \"" + DataFolder + "\"")
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true
                }
            };
            _server.OutputDataReceived += (sender, e) =>
            {
                // Data is null once the output stream ends, so that case is skipped.
                if (e.Data != null && e.Data.Contains("listening")) started.Set();
            };
            _server.Start();
            _server.BeginOutputReadLine();
            if (!started.Wait(TimeSpan.FromMinutes(3)))
            {
                // On timeout the fixture kills the process and deletes its folder before throwing.
                Dispose();
                throw new TimeoutException("BookendServer did not start");
            }
        }

        public string Host { get; }

        public string DataFolder { get; }

        public void Dispose()
        {
            // Kills the process only if it still runs, and waits for it to exit before deleting
            // the data folder it uses.
            if (!_server.HasExited) _server.Kill();
            _server.WaitForExit();
            Directory.Delete(DataFolder, true);
        }
    }

    public class BookendServerTests : IClassFixture<BookendServerFixture>
    {
        private readonly BookendServerFixture _server;
        private readonly WebServiceManager _manager = new WebServiceManager();

        public BookendServerTests(BookendServerFixture server)
        {
            _server = server;
        }

        [Fact]
        public void CreateRevisionGivesANewContentWithAnAesKeyAndRefusesAnUnknownOne()
        {
            CreateRevisionContent revision = _manager.CreateRevisionForNewContent(_server.Host, BookendServerFixture.ContentId, "user1").RevisionContent;
            var metaData = new DocumentMetaData { AESKeyForEncrypt = revision.Key };

            Assert.Equal("43000", revision.Status);
            // A revision gets a new key ID, and that ID is accepted for a further revision, as the
            // known content is.
            Assert.NotEqual(BookendServerFixture.ContentId, revision.KeyID);
            Assert.Equal(BookendServerFixture.OwnerId, revision.OwnerID);
            // The key the server returns gives 16 bytes once read through the metadata model.
            Assert.Equal(16, metaData.AESKeyInBytesForEncrypt.Length);
            Assert.Equal("43000", _manager.CreateRevisionForNewContent(_server.Host, revision.KeyID, "user1").RevisionContent.Status);
            Assert.Equal("43020", _manager.CreateRevisionForNewContent(_server.Host, "unknown", "user1").RevisionContent.Status);
        }

        [Fact]
        public void UploadIsStoredWholeUnderItsContentId()
        {
            // Mixed byte values, including zero and 255, so the stored file must match one for
            // one.
            byte[] data = { 0x50, 0x4B, 3, 4, 0, 13, 10, 255 };

            UploadRevisionContentResponse upload = _manager.UploadRevisionContent(_server.Host, BookendServerFixture.ContentId, Path.Combine(Path.GetTempPath(), "book.xlsx"), data, DocumentType.Excel);

            Assert.Equal(HttpStatusCode.OK, upload.StatusCode);
            Assert.Equal("44000", upload.UploadRevisionModel.Status);
            // The server keeps only the file name of the given path, under an upload folder of the
            // content.
            Assert.Equal(data, File.ReadAllBytes(Path.Combine(_server.DataFolder, "contents", BookendServerFixture.ContentId, "upload", "book.xlsx")));
            Assert.Equal("44020", _manager.UploadRevisionContent(_server.Host, "unknown", "book.xlsx", data, DocumentType.Excel).UploadRevisionModel.Status);
        }

        [Fact]
        public void DistributionIsRecordedWithItsLicenceValues()
        {
            // The values are picked so that each one shows up as its own entry in the record.
            var license = new DocumentLicense { ExpiryDate = new DateTime(2030, 1, 2, 3, 4, 5), Offline = 30, Printable = true, Editable = false };

            DistributeRevisionContentResponse distribution = _manager.DistributeRevisionContent(_server.Host, BookendServerFixture.ContentId, license, true);
            string record = File.ReadAllText(Path.Combine(_server.DataFolder, "contents", BookendServerFixture.ContentId, "distribution.txt"));

            Assert.Equal("45000", distribution.DistributeRevisionContentModel.Status);
            // The record is text lines of name=value. Printable and Editable are written as 1 and
            // 0, and the old-revision flag as True.
            Assert.Contains("ExpiryDate=2030-01-02 03:04:05", record);
            Assert.Contains("Offline=30", record);
            Assert.Contains("Printable=1", record);
            Assert.Contains("Editable=0", record);
            Assert.Contains("DeleteOldRevision=True", record);
            // An unknown content gets a different status, even with the last argument left out.
            Assert.Equal("45020", _manager.DistributeRevisionContent(_server.Host, "unknown", license).DistributeRevisionContentModel.Status);
        }

        [Fact]
        public void OwnerResourceGivesTheHelpUrlAndLogoOfTheOwner()
        {
            GetOwnerResourceResponse known = _manager.GetOwnerResource(_server.Host, BookendServerFixture.OwnerId);
            GetOwnerResourceResponse unknown = _manager.GetOwnerResource(_server.Host, "unknown");

            Assert.Equal(BookendServerFixture.HelpUrl, known.GetOwnerResourceModel.HelpURL);
            Assert.Equal(BookendServerFixture.Logo, known.ArrayLogoBinary);
            // For an unknown owner the logo comes back as an empty array, not null.
            Assert.Empty(unknown.ArrayLogoBinary);
        }

        [Fact]
        public void LicenceServerRefusesTheSubmittedPin()
        {
            CheckCodeResponse checkCode = _manager.GetCheckCode(_server.Host, "reader@example.com", BookendServerFixture.ContentId, BookendServerFixture.OwnerId, "en-us");

            GetLicenseResponse license = _manager.GetLicenseByCheckCodeAndPin(_server.Host, checkCode.CheckCodeModel.CheckCode, "123456", BookendServerFixture.ContentId, BookendServerFixture.OwnerId);

            Assert.Equal("41000", checkCode.CheckCodeModel.Status);
            // The HTTP call itself succeeds, and the refusal shows only in the licence status and
            // the missing key.
            Assert.Equal(HttpStatusCode.OK, license.StatusCode);
            Assert.Equal(Constant.LicenseNotRegisterGetLicensePPDF, license.LicenseModel.Status);
            Assert.Null(license.LicenseModel.Key);
        }
    }
}
