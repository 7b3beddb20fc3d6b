// Stand-in for the content server (BookEnd): one HTTPS connection, a small HTTP/1.1 reader for
// GET query strings and form-urlencoded or multipart/form-data POST bodies. One request a
// connection; the answer closes it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace BookendServer
{
    /// <summary>
    /// Run wraps the socket in an SslStream that accepts only TLS 1.2 and asks for no client
    /// certificate, then reads the header block byte by byte up to the first blank line, with a 64
    /// KiB cap. It answers Expect: 100-continue before it reads the body, and it reads a body only
    /// when Content-Length is given. The query string, then urlencoded or multipart text fields, go
    /// into one Form dictionary, so a later field overwrites an earlier one with the same name,
    /// while file parts go to Files. BookendService.Handle maps the request to a response. An
    /// InvalidDataException becomes a plain-text 400 carrying the message. A peer that closes
    /// before sending any byte gets no reply, and any other exception is only logged.
    /// </summary>
    public class HttpRequest
    {
        public string Method { get; set; }
        public string Path { get; set; }
        public Dictionary<string, string> Headers { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, string> Form { get; } = new Dictionary<string, string>(StringComparer.Ordinal);
        public Dictionary<string, UploadedFile> Files { get; } = new Dictionary<string, UploadedFile>(StringComparer.Ordinal);

        public string this[string name]
        {
            get
            {
                string value;
                return this.Form.TryGetValue(name, out value) ? value : null;
            }
        }
    }

    public class UploadedFile
    {
        public string FileName { get; set; }
        public byte[] Data { get; set; }
    }

    public class HttpResponse
    {
        public int StatusCode { get; set; } = 200;
        public string ContentType { get; set; } = "application/xml; charset=utf-8";
        public byte[] Body { get; set; } = new byte[0];
    }

    public class HttpConnection
    {
        private readonly TcpClient _client;
        private readonly X509Certificate2 _certificate;
        private readonly BookendService _service;

        public HttpConnection(TcpClient client, X509Certificate2 certificate, BookendService service)
        {
            _client = client;
            _certificate = certificate;
            _service = service;
        }

        public void Run()
        {
            try
            {
                using (_client)
                using (var ssl = new SslStream(_client.GetStream(), false))
                {
                    ssl.AuthenticateAsServer(_certificate, false, SslProtocols.Tls12, false);

                    HttpResponse response;
                    HttpRequest request = null;
                    try
                    {
                        request = ReadRequest(ssl);
                        response = request == null ? null : _service.Handle(request);
                    }
                    catch (InvalidDataException ex)
                    {
                        Console.Error.WriteLine("BookendServer bad request: " + ex.Message);
                        response = new HttpResponse { StatusCode = 400, ContentType = "text/plain", Body = Encoding.UTF8.GetBytes(ex.Message) };
                    }

                    if (response != null)
                    {
                        WriteResponse(ssl, response);
                        Console.WriteLine(request?.Method + " " + request?.Path + " -> " + response.StatusCode);
                    }
                }
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("BookendServer connection error: " + ex.Message);
            }
        }

        private static HttpRequest ReadRequest(Stream stream)
        {
            string head = ReadHead(stream);
            if (head == null)
                return null;

            string[] lines = head.Split(new[] { "\r\n" }, StringSplitOptions.None);
            string[] requestLine = lines[0].Split(' ');
            if (requestLine.Length < 3)
                throw new InvalidDataException("Bad request line");

            var request = new HttpRequest { Method = requestLine[0].ToUpperInvariant() };
            string target = requestLine[1];
            int question = target.IndexOf('?');
            request.Path = Uri.UnescapeDataString(question < 0 ? target : target.Substring(0, question));
            if (question >= 0)
                ParseUrlEncoded(target.Substring(question + 1), request.Form);

            for (int i = 1; i < lines.Length; i++)
            {
                int colon = lines[i].IndexOf(':');
                if (colon > 0)
                    request.Headers[lines[i].Substring(0, colon).Trim()] = lines[i].Substring(colon + 1).Trim();
            }

            string value;
            if (request.Headers.TryGetValue("Expect", out value) && value.Equals("100-continue", StringComparison.OrdinalIgnoreCase))
            {
                byte[] cont = Encoding.ASCII.GetBytes("HTTP/1.1 100 Continue\r\n\r\n");
                stream.Write(cont, 0, cont.Length);
                stream.Flush();
            }

            byte[] body = new byte[0];
            if (request.Headers.TryGetValue("Content-Length", out value))
                body = ReadExactly(stream, int.Parse(value));
            else if (request.Headers.TryGetValue("Transfer-Encoding", out value))
                throw new InvalidDataException("Only Content-Length bodies are read");

            string contentType;
            request.Headers.TryGetValue("Content-Type", out contentType);
            contentType = contentType ?? string.Empty;
            if (contentType.StartsWith("application/x-www-form-urlencoded", StringComparison.OrdinalIgnoreCase))
                ParseUrlEncoded(Encoding.UTF8.GetString(body), request.Form);
            else if (contentType.StartsWith("multipart/form-data", StringComparison.OrdinalIgnoreCase))
                ParseMultipart(body, GetBoundary(contentType), request);

            return request;
        }

        private static string ReadHead(Stream stream)
        {
            var head = new MemoryStream();
            int matched = 0;
            byte[] end = { 13, 10, 13, 10 };
            while (matched < 4)
            {
                int b = stream.ReadByte();
                if (b < 0)
                    return head.Length == 0 ? null : throw new InvalidDataException("Connection closed in headers");
                head.WriteByte((byte)b);
                matched = b == end[matched] ? matched + 1 : (b == 13 ? 1 : 0);
                if (head.Length > 65536)
                    throw new InvalidDataException("Headers too long");
            }
            return Encoding.ASCII.GetString(head.ToArray(), 0, (int)head.Length - 4);
        }

        private static byte[] ReadExactly(Stream stream, int length)
        {
            byte[] buffer = new byte[length];
            int read = 0;
            while (read < length)
            {
                int n = stream.Read(buffer, read, length - read);
                if (n <= 0)
                    throw new InvalidDataException("Connection closed in body");
                read += n;
            }
            return buffer;
        }

        private static void ParseUrlEncoded(string text, Dictionary<string, string> form)
        {
            foreach (string pair in text.Split('&'))
            {
                if (pair.Length == 0)
                    continue;
                int equal = pair.IndexOf('=');
                string name = equal < 0 ? pair : pair.Substring(0, equal);
                string value = equal < 0 ? string.Empty : pair.Substring(equal + 1);
                form[Decode(name)] = Decode(value);
            }
        }

        private static string Decode(string text)
        {
            return Uri.UnescapeDataString(text.Replace('+', ' '));
        }

        private static string GetBoundary(string contentType)
        {
            foreach (string part in contentType.Split(';'))
            {
                string item = part.Trim();
                if (item.StartsWith("boundary=", StringComparison.OrdinalIgnoreCase))
                    return item.Substring("boundary=".Length).Trim('"');
            }
            throw new InvalidDataException("multipart/form-data without boundary");
        }

        private static void ParseMultipart(byte[] body, string boundary, HttpRequest request)
        {
            byte[] delimiter = Encoding.ASCII.GetBytes("--" + boundary);
            int position = IndexOf(body, delimiter, 0);
            if (position < 0)
                throw new InvalidDataException("Boundary not found in body");

            while (true)
            {
                position += delimiter.Length;
                if (position + 1 < body.Length && body[position] == '-' && body[position + 1] == '-')
                    return;
                position += 2; // CRLF after the delimiter
                int next = IndexOf(body, delimiter, position);
                if (next < 0)
                    throw new InvalidDataException("Unterminated multipart body");

                int headEnd = IndexOf(body, new byte[] { 13, 10, 13, 10 }, position);
                if (headEnd < 0 || headEnd > next)
                    throw new InvalidDataException("Bad multipart part");
                string partHead = Encoding.UTF8.GetString(body, position, headEnd - position);
                int dataStart = headEnd + 4;
                int dataLength = next - 2 - dataStart; // CRLF before the next delimiter
                byte[] data = new byte[Math.Max(dataLength, 0)];
                Array.Copy(body, dataStart, data, 0, data.Length);

                string name = GetDispositionValue(partHead, "name");
                string fileName = GetDispositionValue(partHead, "filename");
                if (name != null)
                {
                    if (fileName != null)
                        request.Files[name] = new UploadedFile { FileName = fileName, Data = data };
                    else
                        request.Form[name] = Encoding.UTF8.GetString(data);
                }
                position = next;
            }
        }

        private static string GetDispositionValue(string partHead, string key)
        {
            foreach (string line in partHead.Split(new[] { "\r\n" }, StringSplitOptions.None))
            {
                if (!line.StartsWith("Content-Disposition:", StringComparison.OrdinalIgnoreCase))
                    continue;
                foreach (string item in line.Split(';'))
                {
                    string trimmed = item.Trim();
                    if (trimmed.StartsWith(key + "=", StringComparison.OrdinalIgnoreCase))
                        return trimmed.Substring(key.Length + 1).Trim('"');
                }
            }
            return null;
        }

        private static int IndexOf(byte[] data, byte[] pattern, int start)
        {
            for (int i = start; i <= data.Length - pattern.Length; i++)
            {
                int j = 0;
                while (j < pattern.Length && data[i + j] == pattern[j])
                    j++;
                if (j == pattern.Length)
                    return i;
            }
            return -1;
        }

        private static void WriteResponse(Stream stream, HttpResponse response)
        {
            string head = "HTTP/1.1 " + response.StatusCode + " " + (response.StatusCode == 200 ? "OK" : response.StatusCode == 404 ? "Not Found" : "Bad Request") + "\r\n" +
                          "Content-Type: " + response.ContentType + "\r\n" +
                          "Content-Length: " + response.Body.Length + "\r\n" +
                          "Connection: close\r\n\r\n";
            byte[] headBytes = Encoding.ASCII.GetBytes(head);
            stream.Write(headBytes, 0, headBytes.Length);
            stream.Write(response.Body, 0, response.Body.Length);
            stream.Flush();
        }
    }
}
