// Stand-in for the content server (BookEnd): the endpoints and their bookkeeping in the data
// folder (layout in Program.cs). Answers are XML whose element names are the property names of
// the core's models (AddInCoreAPI.Model), as RestSharp's XmlDeserializer reads them.
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace BookendServer
{
    public class BookendService
    {
        private const string Alphanumeric = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789";
        private static readonly Regex EmailPattern = new Regex(@"^[^@\s]+@[^@\s]+\.[^@\s.]+$");
        private static readonly object _lockData = new object();

        public BookendService(string dataFolder)
        {
            DataFolder = Path.GetFullPath(dataFolder);
            Directory.CreateDirectory(Path.Combine(DataFolder, "contents"));
            Directory.CreateDirectory(Path.Combine(DataFolder, "owners"));
        }

        public string DataFolder { get; }

        public HttpResponse Handle(HttpRequest request)
        {
            if (!request.Path.StartsWith(Program.BasePath, StringComparison.Ordinal))
                return NotFound();

            lock (_lockData)
            {
                switch (request.Path.Substring(Program.BasePath.Length))
                {
                    case "BookendMailPPDF":
                        return BookendMailPPDF(request);
                    case "GetLicensePPDF":
                        return GetLicensePPDF(request);
                    case "CreateRevisionContent":
                        return CreateRevisionContent(request);
                    case "UploadRevisionContent":
                        return UploadRevisionContent(request);
                    case "DistributeRevisionContent":
                        return DistributeRevisionContent(request);
                    case "GetOwnerResource":
                        return GetOwnerResource(request);
                    default:
                        return NotFound();
                }
            }
        }

        #region Endpoints

        /// <summary>
        /// Sign-in stand-in: answers a fresh check code and prints the PIN instead of mailing it.
        /// </summary>
        private HttpResponse BookendMailPPDF(HttpRequest request)
        {
            string email = request["beppdf.MailAddress"] ?? string.Empty;
            if (!EmailPattern.IsMatch(email))
                return Xml("BookendMailPPDF", "41010", "Mail address is malformed", new XElement("Email", email));

            string checkCode = NewToken(Alphanumeric, 20);
            string pin = NewToken("0123456789", 6);
            Console.WriteLine("BookendMailPPDF: PIN " + pin + " for " + email + " (check code " + checkCode +
                              ", content " + request["beppdf.ContentsID"] + ")");
            return Xml("BookendMailPPDF", "41000", "Success",
                new XElement("CheckCode", checkCode), new XElement("Email", email));
        }

        /// <summary>
        /// Licence server stand-in: always refuses, whatever the user id, check code or PIN.
        /// </summary>
        private HttpResponse GetLicensePPDF(HttpRequest request)
        {
            return Xml("GetLicensePPDF", "42016", "License is not registered");
        }

        private HttpResponse CreateRevisionContent(HttpRequest request)
        {
            string oldContentId = request["OldContentsID"];
            string oldFolder = ContentFolder(oldContentId);
            if (oldFolder == null)
                return Xml("CreateRevisionContent", "43020", "Old content id is not found");

            string ownerId = ReadText(Path.Combine(oldFolder, "owner.txt"));
            string contentId = Guid.NewGuid().ToString("N");
            string key = NewKey();

            string folder = Path.Combine(DataFolder, "contents", contentId);
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "owner.txt"), ownerId);
            File.WriteAllText(Path.Combine(folder, "key.txt"), key);
            File.WriteAllText(Path.Combine(folder, "revision.txt"),
                "OldContentsID=" + oldContentId + Environment.NewLine + "UserID=" + request["UserID"] + Environment.NewLine);

            return Xml("CreateRevisionContent", "43000", "Success",
                new XElement("KeyID", contentId), new XElement("Key", key), new XElement("OwnerID", ownerId));
        }

        private HttpResponse UploadRevisionContent(HttpRequest request)
        {
            string folder = ContentFolder(request["ContentsID"]);
            if (folder == null)
                return Xml("UploadRevisionContent", "44020", "Content id is not found");

            UploadedFile file;
            if (!request.Files.TryGetValue("File", out file))
                return Xml("UploadRevisionContent", "44010", "File is missing");

            string uploadFolder = Path.Combine(folder, "upload");
            if (Directory.Exists(uploadFolder))
                Directory.Delete(uploadFolder, true);
            Directory.CreateDirectory(uploadFolder);
            string fileName = Path.GetFileName(file.FileName);
            File.WriteAllBytes(Path.Combine(uploadFolder, fileName.Length == 0 ? "File" : fileName), file.Data);

            return Xml("UploadRevisionContent", "44000", "Success");
        }

        private HttpResponse DistributeRevisionContent(HttpRequest request)
        {
            string folder = ContentFolder(request["ContentsID"]);
            if (folder == null)
                return Xml("DistributeRevisionContent", "45020", "Content id is not found");

            var record = new StringBuilder();
            foreach (string name in new[] { "ExpiryDate", "Offline", "MaxSharedDevice", "Printable", "Editable", "DeleteOldRevision" })
                record.Append(name).Append('=').Append(request[name]).AppendLine();
            File.WriteAllText(Path.Combine(folder, "distribution.txt"), record.ToString());

            return Xml("DistributeRevisionContent", "45000", "Success");
        }

        /// <summary>
        /// Type 2: the owner's help URL as XML; Type 1: the bytes of the owner's logo image.
        /// </summary>
        private HttpResponse GetOwnerResource(HttpRequest request)
        {
            string ownerFolder = OwnerFolder(request["OwnerID"]);
            if (request["Type"] == "1")
            {
                string logo = ownerFolder == null ? null : Path.Combine(ownerFolder, "logo.png");
                return new HttpResponse
                {
                    ContentType = "image/png",
                    Body = logo != null && File.Exists(logo) ? File.ReadAllBytes(logo) : new byte[0]
                };
            }

            var root = new XElement("GetOwnerResource");
            if (ownerFolder != null)
                root.Add(new XElement("HelpURL", ReadText(Path.Combine(ownerFolder, "helpurl.txt"))));
            return Xml(root);
        }

        #endregion

        #region Helpers

        /// <summary>
        /// The folder of a known content id, or null. Ids are single path names.
        /// </summary>
        private string ContentFolder(string contentId)
        {
            return KnownFolder("contents", contentId);
        }

        private string OwnerFolder(string ownerId)
        {
            return KnownFolder("owners", ownerId);
        }

        private string KnownFolder(string kind, string id)
        {
            if (string.IsNullOrWhiteSpace(id) || id != Path.GetFileName(id) || id == "." || id == "..")
                return null;
            string folder = Path.Combine(DataFolder, kind, id);
            return Directory.Exists(folder) ? folder : null;
        }

        private static string ReadText(string path)
        {
            return File.Exists(path) ? File.ReadAllText(path).Trim() : string.Empty;
        }

        private static string NewToken(string alphabet, int length)
        {
            var bytes = new byte[length];
            using (var random = RandomNumberGenerator.Create())
                random.GetBytes(bytes);
            var token = new StringBuilder(length);
            foreach (byte b in bytes)
                token.Append(alphabet[b % alphabet.Length]);
            return token.ToString();
        }

        /// <summary>
        /// A new 16-byte AES key in Base16, the form DocumentMetaData reads keys in.
        /// </summary>
        private static string NewKey()
        {
            var bytes = new byte[16];
            using (var random = RandomNumberGenerator.Create())
                random.GetBytes(bytes);
            return BitConverter.ToString(bytes).Replace("-", string.Empty);
        }

        private static HttpResponse Xml(string root, string status, string description, params XElement[] fields)
        {
            var element = new XElement(root, new XElement("Status", status), new XElement("StatusDescription", description));
            element.Add(fields);
            return Xml(element);
        }

        private static HttpResponse Xml(XElement root)
        {
            var document = new XDocument(new XDeclaration("1.0", "utf-8", null), root);
            return new HttpResponse { Body = Encoding.UTF8.GetBytes(document.Declaration + document.ToString(SaveOptions.DisableFormatting)) };
        }

        private static HttpResponse NotFound()
        {
            return new HttpResponse { StatusCode = 404, ContentType = "text/plain", Body = Encoding.UTF8.GetBytes("Not found") };
        }

        #endregion
    }
}
