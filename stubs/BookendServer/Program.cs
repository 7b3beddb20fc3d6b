// Stand-in for the content server (BookEnd) that AddInCoreAPI's WebServiceManager talks to.
// It serves HTTPS on 127.0.0.1 only, under https://127.0.0.1:PORT/BookEnd/, and answers in the
// XML the core's models read. Start it with start.sh, which makes and trusts its certificate.
//
// Usage: mono BookendServer.exe PORT DATADIR CERTIFICATE.pfx [PFX-PASSWORD]
//
// Endpoints (form fields as WebServiceManager posts them):
//   BookendMailPPDF            sign-in stand-in: a well-formed beppdf.MailAddress gets 41000 and a
//                              fresh CheckCode, and the PIN it would have mailed is printed to
//                              stdout; a malformed one gets 41010.
//   GetLicensePPDF             licence server stand-in: always refuses with 42016, never a key.
//   CreateRevisionContent      OldContentsID known: new content id (KeyID), new 16-byte Key in
//                              Base16 (32 hex digits), 43000; unknown: 43020.
//   UploadRevisionContent      multipart ContentsID + File, stored whole: 44000; unknown id: 44020.
//   DistributeRevisionContent  recorded: 45000; unknown id: 45020.
//   GetOwnerResource           Type=2: <HelpURL> of OwnerID; Type=1: raw bytes of the owner's logo
//                              (empty body for an unknown owner).
//
// Data folder layout (plain files; each one is optional):
//   DATADIR/contents/<contentId>/              the directory makes the content id known
//   DATADIR/contents/<contentId>/owner.txt     owner id of the content
//   DATADIR/contents/<contentId>/key.txt       AES key (Base16) of a revision made here
//   DATADIR/contents/<contentId>/revision.txt  OldContentsID and UserID the revision was made from
//   DATADIR/contents/<contentId>/upload/<name> the last uploaded file, stored whole
//   DATADIR/contents/<contentId>/distribution.txt  the distribution record (one Name=Value a line)
//   DATADIR/owners/<ownerId>/helpurl.txt       the owner's help URL
//   DATADIR/owners/<ownerId>/logo.png          the owner's logo image
using System;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Threading;

namespace BookendServer
{
    public class Program
    {
        public const string BasePath = "/BookEnd/";

        public static int Main(string[] args)
        {
            if (args.Length < 3)
            {
                Console.Error.WriteLine("Usage: BookendServer.exe PORT DATADIR CERTIFICATE.pfx [PFX-PASSWORD]");
                return 2;
            }

            int port = int.Parse(args[0]);
            var service = new BookendService(args[1]);
            var certificate = new X509Certificate2(args[2], args.Length > 3 ? args[3] : string.Empty);

            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Console.WriteLine("BookendServer listening on https://127.0.0.1:" + port + BasePath + " data " + service.DataFolder);

            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                var connection = new HttpConnection(client, certificate, service);
                new Thread(connection.Run) { IsBackground = true }.Start();
            }
        }
    }
}
