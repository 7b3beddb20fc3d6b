/*
 * Collects static helpers for XML serialization, query strings, hex, email checks, licence
 * decoding, file permissions and owned message boxes. It also holds TCPPortInfo, which keeps the
 * background service's port and a capture-block counter in an XML settings file under the roaming
 * application data folder. ReadInfo and WriteInfo each take a file lock created under the name
 * MSOPLock, touch the file and release the lock. The getters and SetCaptureBlockStatus also hold
 * an in-process lock and retry ReadInfo every 1 ms until it succeeds or RequestShutDownApp is set.
 * TCPPort is the serialized record.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Serialization;
using System.Text;

namespace AddInCoreAPI.Utility
{
    /// <summary>
    /// StringWriter reports UTF-16 by default; reporting UTF-8 makes an XmlWriter that writes to it
    /// put encoding="utf-8" in the XML declaration.
    /// </summary>
    public sealed class Utf8StringWriter : StringWriter
    {
        public override Encoding Encoding
        {
            get { return Encoding.UTF8; }
        }
    }

    public class Util
    {
        [DllImport("user32.dll", EntryPoint = "FindWindow")]
        public static extern int FindWindow(string lpClassName, string lpWindowName);

        /// <summary>
        /// Null gives an empty string; otherwise the whole object is written as unindented XML with
        /// a declaration and returned as a string.
        /// </summary>
        public static string Serialize<T>(T value)
        {
            // Serializes an object of type 'T' and returns a string containing the serialized output.
            if (value == null)
            {
                return string.Empty;
            }

            string serializeXml = string.Empty;
            XmlSerializer xmlserializer = new XmlSerializer(typeof(T));
            XmlWriterSettings xmlwriterSettings = new XmlWriterSettings();
            xmlwriterSettings.Encoding = new UnicodeEncoding(false, false);
            xmlwriterSettings.Indent = false;
            xmlwriterSettings.OmitXmlDeclaration = false;

            using (StringWriter sw = new Utf8StringWriter())
            {
                using (XmlWriter xw = XmlWriter.Create(sw, xmlwriterSettings))
                {
                    xmlserializer.Serialize(xw, value);
                }
                serializeXml = sw.ToString();
            }

            return serializeXml;
        }

        /// <summary>
        /// Null or empty text gives default(T), which is null for class types such as TCPPort;
        /// malformed XML throws from XmlSerializer.
        /// </summary>
        public static T Deserialize<T>(string xml)
        {
            // Deserializes an xml string into an object of type 'T'.
            if (string.IsNullOrEmpty(xml))
            {
                return default(T);
            }

            XmlSerializer xmlserializer = new XmlSerializer(typeof(T));
            XmlReaderSettings settings = new XmlReaderSettings();
            using (StringReader textReader = new StringReader(xml))
            {
                using (XmlReader xmlReader = XmlReader.Create(textReader, settings))
                {
                    return (T)xmlserializer.Deserialize(xmlReader);
                }
            }
        }

        public static bool ValidateEmailFormat(string email)
        {
            // Local part: one or more of the listed characters; domain: labels of 1 to 63 letters,
            // digits or inner hyphens, separated by dots. No dot is required, so "a@b" matches; a
            // null email throws.
            string pattern = @"^[a-zA-Z0-9.!#$%&'*+/=?^_`{|}~-]+@[a-zA-Z0-9](?:[a-zA-Z0-9-]{0,61}[a-zA-Z0-9])?(?:\.[a-zA-Z0-9](?:[a-zA-Z0-9-]{0,61}[a-zA-Z0-9])?)*$";
            return Regex.IsMatch(email, pattern);
        }

        public static Dictionary<string, string> ParseDataFromString(string dataString)
        {
            Dictionary<string, string> result = new Dictionary<string, string>();
            // Splits on & and then =, keeping the first two pieces trimmed: "a=1&b=2=3&c" gives
            // a→1 and b→2 and skips c. A repeated key makes Add throw, and no URL decoding is
            // done.
            string[] pairs = dataString.Split('&');
            foreach (string pair in pairs)
            {
                string[] parts = pair.Split('=');
                if (parts.Length > 1)
                {
                    string key = parts[0].Trim();
                    string value = parts[1].Trim();
                    result.Add(key, value);
                }
            }
            return result;
        }

        public static AddInCoreAPI.Model.DocumentLicenseDirectory ParseStringToObject(string license)
        {
            if (string.IsNullOrWhiteSpace(license))
            {
                return null;
            }

            // The Base64 text is decrypted with the key and initial vector set here, read as UTF-8
            // and parsed as XML; invalid Base64 throws FormatException.
            AddInCoreAPI.EncryptService.AESEncryptor encryptor = new AddInCoreAPI.EncryptService.AESEncryptor();
            encryptor.InitialVector = "<AES_INITIAL_VECTOR>";
            encryptor.Key = "<AES_KEY>";
            byte[] encrypted = Convert.FromBase64String(license);
            byte[] decrypted = encryptor.Decrypt(encrypted);
            return Deserialize<AddInCoreAPI.Model.DocumentLicenseDirectory>(Encoding.UTF8.GetString(decrypted));
        }

        /// <summary>
        /// Joins pairs in dictionary enumeration order with no escaping: {a:1, b:2} gives
        /// "a=1&amp;b=2", and an empty dictionary gives an empty string.
        /// </summary>
        public static string CreateQueryString(Dictionary<string, string> data)
        {
            string query = string.Empty;
            int index = 0;
            foreach (KeyValuePair<string, string> item in data)
            {
                if (index != 0)
                {
                    query += "&";
                }
                query = query + item.Key + "=" + item.Value;
                index++;
            }
            return query;
        }

        /// <summary>
        /// Two hex digits per byte, so "0AFF" gives {0x0A, 0xFF}; odd length gives null, and a
        /// non-hex pair throws FormatException.
        /// </summary>
        public static byte[] GetStringFromBase16(string base16String)
        {
            if (base16String.Length % 2 != 0)
            {
                return null;
            }

            byte[] bytes = new byte[base16String.Length / 2];
            for (int i = 0; i < bytes.Length; i++)
            {
                string hex = base16String.Substring(i * 2, 2);
                bytes[i] = byte.Parse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            }
            return bytes;
        }

        /// <summary>
        /// Returns the roaming application data folder; the service executable and settings file
        /// paths are built under it.
        /// </summary>
        public static string GetTempFolderPath()
        {
            return Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        }

        /// <summary>
        /// Logs each step and clears the read-only attribute of path; every exception is caught and
        /// logged, so callers never see a failure.
        /// </summary>
        public static void SetFullAccessControlToPath(string path, string descriptionLog)
        {
            try
            {
                Logging.Instance.Info("*** Begin Debug " + descriptionLog + " Util_SetFullAccessControlToPath path=" + path);
                try
                {
                    DirectorySecurity security = Directory.GetAccessControl(path);
                    FileSystemAccessRule rule = new FileSystemAccessRule(Environment.UserDomainName + "\\" + Environment.UserName, FileSystemRights.FullControl, AccessControlType.Allow);
                    security.AddAccessRule(rule);
                }
                catch (AccessViolationException)
                {
                }
                catch (ArgumentNullException)
                {
                }

                Logging.Instance.Info("Remove Read-Only filePath=" + path);
                FileInfo fileInfo = new FileInfo(path);
                fileInfo.IsReadOnly = false;
                fileInfo.Refresh();
                Logging.Instance.Info("*** End Debug Util_SetFullAccessControlToPath path=" + path + " success!");
            }
            catch (Exception ex)
            {
                Logging.Instance.Error("*** Util_SetFullAccessControlToPath Exception", ex);
            }
        }

        public static void SetFullAccessControltoFolderContainFile(string filePath)
        {
            try
            {
                // Passes everything before the last backslash: "C:\a\b.txt" gives "C:\a". A path
                // without a backslash makes Substring throw, which is caught and logged.
                SetFullAccessControlToPath(filePath.Substring(0, filePath.LastIndexOf("\\")), "");
            }
            catch (Exception ex)
            {
                Logging.Instance.Error("*** Util_SetFullAccessControltoFolderContainFile Exception", ex);
            }
        }

        public static void SetFullAccessControltoTempFolder()
        {
            try
            {
                // Path.GetTempPath gives the current user's temp folder, ending in a backslash.
                SetFullAccessControlToPath(Path.GetTempPath(), "");
            }
            catch (Exception ex)
            {
                Logging.Instance.Error("*** Util_SetFullAccessControltoTempFolder Exception", ex);
            }
        }

        /// <summary>
        /// Blocks until the user closes the box and returns the button chosen; the title comes from
        /// the TitleWarning language entry.
        /// </summary>
        public static DialogResult ShowDialog(string message)
        {
            NativeWindow owner = null;
            try
            {
                owner = new NativeWindow();
                // Wraps the host process's main window so the message box is modal to it. The
                // handle is released in finally so the NativeWindow does not keep it. A process
                // without a main window (handle 0) gives the box no owner.
                owner.AssignHandle(Process.GetCurrentProcess().MainWindowHandle);
                return MessageBox.Show(owner.Handle == IntPtr.Zero ? null : owner, message, LanguageManager.Instance()["TitleWarning"]);
            }
            finally
            {
                if (owner != null)
                {
                    owner.ReleaseHandle();
                }
            }
        }
    }

    /// <summary>
    /// Process-wide singleton over the shared settings file; other processes reach the same file,
    /// coordinated only by the file lock.
    /// </summary>
    public class TCPPortInfo
    {
        /// <summary>
        /// Volatile, so the retry loops, which may run on other threads, see a shutdown request and
        /// stop retrying.
        /// </summary>
        public volatile bool RequestShutDownApp = false;
        private static TCPPortInfo _instance = null;
        /// <summary>
        /// Serializes the getters and SetCaptureBlockStatus within this process; ReadInfo and
        /// WriteInfo called directly do not take it.
        /// </summary>
        private static readonly object _lock = new object();
        private static readonly object _lockInstance = new object();
        private static readonly TimeSpan LockTimeout = new TimeSpan(0, 0, 0, 5);
        /// <summary>
        /// Created once per process with the 5-second LockTimeout; every ReadInfo and WriteInfo
        /// acquires and releases it.
        /// </summary>
        private static FileLock.SimpleFileLock fileLock = FileLock.SimpleFileLock.Create("MSOPLock", LockTimeout);

        private TCPPortInfo()
        {
        }

        public static TCPPortInfo Instance()
        {
            lock (_lockInstance)
            {
                if (_instance == null)
                {
                    _instance = new TCPPortInfo();
                }
                return _instance;
            }
        }

        /// <summary>
        /// Counts capture-block starts: true adds 1, false subtracts 1 but never below 0. Example:
        /// count 2 with false writes 1; count 0 with false returns true without writing. Returns
        /// false when shutdown stops the retry or the write fails.
        /// </summary>
        public bool SetCaptureBlockStatus(bool status)
        {
            lock (_lock)
            {
                Logging.Instance.Info("MSOP ReadInfo SetCaptureBlockStatus" + status);
                TCPPort info = ReadInfo();
                // ReadInfo returns null when the lock is busy, so this retries every 1 ms until
                // the lock is free or shutdown is requested.
                while (info == null && !RequestShutDownApp)
                {
                    Thread.Sleep(1);
                    Logging.Instance.Info("MSOP ReadInfo SetCaptureBlockStatus" + status);
                    info = ReadInfo();
                }
                if (info != null)
                {
                    int number = info.NumberOfStartCaptureBlock;
                    if (status == true)
                    {
                        info.NumberOfStartCaptureBlock = number + 1;
                    }
                    else
                    {
                        if (status == false && number == 0)
                        {
                            return true;
                        }
                        info.NumberOfStartCaptureBlock = number - 1;
                    }

                    bool result = WriteInfo(info);
                    return result;
                }
                return false;
            }
        }

        /// <summary>
        /// Returns the stored count, or 0 when shutdown is requested before a read succeeds.
        /// </summary>
        public int GetCaptureBlockStatus()
        {
            lock (_lock)
            {
                Logging.Instance.Info("MSOP ReadInfo GetCaptureBlockStatus");
                TCPPort info = ReadInfo();
                while (info == null && !RequestShutDownApp)
                {
                    Thread.Sleep(1);
                    Logging.Instance.Info("MSOP ReadInfo GetCaptureBlockStatus");
                    info = ReadInfo();
                }
                if (info != null)
                {
                    return info.NumberOfStartCaptureBlock;
                }
                return 0;
            }
        }

        /// <summary>
        /// Returns the recorded port; 0 means no file yet, a stopped service, or shutdown requested
        /// before a read succeeded.
        /// </summary>
        public int GetTCpPort()
        {
            lock (_lock)
            {
                Logging.Instance.Info("MSOP GetTCpPort");
                TCPPort info = ReadInfo();
                while (info == null && !RequestShutDownApp)
                {
                    Thread.Sleep(1);
                    Logging.Instance.Info("MSOP GetTCpPort");
                    info = ReadInfo();
                }
                if (info != null)
                {
                    return info.Port;
                }
                return 0;
            }
        }

        /// <summary>
        /// Returns false without waiting when the lock cannot be taken, so callers that need the
        /// write must loop themselves. The whole file is replaced, so fields not set in info are
        /// lost, and a null info gives false.
        /// </summary>
        public bool WriteInfo(TCPPort info)
        {
            try
            {
                if (fileLock.TryAcquireLock())
                {
                    Logging.Instance.Info("Writing MSOP service info setting: " + info.ToString());
                    String AppData = Util.GetTempFolderPath();
                    // Creates the settings folder on first write; ReadInfo never creates it.
                    DirectoryInfo dir = new DirectoryInfo(String.Format(@"{0}\HoGoAddIn.2.02\{1}", AppData, "SettingCaldeliaAddIn"));
                    if (!dir.Exists)
                    {
                        dir.Create();
                    }
                    String TcpPath = String.Format(@"{0}\HoGoAddIn.2.02\{1}\{2}", AppData, "SettingCaldeliaAddIn", "msoptcp.xml");
                    if (info != null)
                    {
                        string writeData = Util.Serialize(info);
                        System.IO.File.WriteAllText(TcpPath, writeData);
                        fileLock.ReleaseLock();
                        return true;
                    }
                    fileLock.ReleaseLock();
                    return false;
                }
            }
            catch (Exception ex)
            {
                fileLock.ReleaseLock();
                Logging.Instance.Error("WriteTCPInfo Exception ", ex);
            }
            return false;
        }

        /// <summary>
        /// Returns null when the lock is busy or the XML cannot be parsed, and a fresh record when
        /// the file is missing.
        /// </summary>
        public TCPPort ReadInfo()
        {
            try
            {
                if (fileLock.TryAcquireLock())
                {
                    Logging.Instance.Info("Reading MSOP service info setting");
                    String AppData = Util.GetTempFolderPath();
                    String TcpPath = String.Format(@"{0}\HoGoAddIn.2.02\{1}\{2}", AppData, "SettingCaldeliaAddIn", "msoptcp.xml");
                    if (System.IO.File.Exists(TcpPath))
                    {
                        // An empty file deserializes to null, which the getters treat like a busy
                        // lock and keep retrying.
                        TCPPort value = Util.Deserialize<TCPPort>(System.IO.File.ReadAllText(TcpPath));
                        fileLock.ReleaseLock();
                        return value;
                    }
                    fileLock.ReleaseLock();
                    // No file yet: no service has been started, so port 0 and no capture block.
                    return new TCPPort();
                }
            }
            catch (Exception ex)
            {
                fileLock.ReleaseLock();
                Logging.Instance.Error("ReadTCPInfo Exception ", ex);
            }
            return null;
        }

        /// <summary>
        /// Releases the file lock in case this process still holds it at exit.
        /// </summary>
        public void Shutdown()
        {
            fileLock.ReleaseLock();
        }
    }

    /// <summary>
    /// The serialized record: its public fields become XML elements, and missing elements keep
    /// their defaults of 0.
    /// </summary>
    public class TCPPort
    {
        public int Port = 0;
        public int NumberOfStartCaptureBlock = 0;

        public TCPPort()
        {
        }

        /// <summary>
        /// Only the counter is included, so the write log does not show the port.
        /// </summary>
        public string ToString()
        {
            return "| NumberOfStartCaptureBlock=" + NumberOfStartCaptureBlock;
        }
    }

    
}
