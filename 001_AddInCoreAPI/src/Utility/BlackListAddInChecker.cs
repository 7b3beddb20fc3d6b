/*
 * Watches the Windows registry for blacklisted Office add-ins on a timer and reports them through
 * events. Callers get one shared object from Instance(). Start fetches the blacklist from the web
 * service, replacing the built-in defaults and appending a Wow6432Node form of each path, then
 * starts the timer. Each tick runs under a static lock: it marks matching add-ins, raises
 * RestartApplication for any whose LoadBehavior reads 3, then raises DisableDragandDrop. Only
 * subkeys whose path contains the DocType name are checked. The other public methods write
 * LoadBehavior, clear Excel recovery entries and delete the add-in's temporary files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32;
using System.Timers;
using AddInCoreAPI.Model;
using AddInCoreAPI.ICoreAPI;
using AddInCoreAPI.NetworkService;

namespace AddInCoreAPI.Utility
{
    /// <summary>
    /// Instance() hands out one shared object; isStart, fullPathBlackList, the two flags and _lock
    /// are static, while the timer, key lists and DocType belong to the instance.
    /// </summary>
    public class BlackListAddInChecker
    {
        public delegate void RestartApplicationDelegate(string fullPathBlackList);

        /// <summary>
        /// Raised from a timer tick with the path given to Start; it can fire several times in one
        /// tick, once for each hive and subkey whose LoadBehavior reads 3.
        /// </summary>
        public event RestartApplicationDelegate RestartApplication;

        public delegate void DisableDragandDropDelegate();

        /// <summary>
        /// Raised at the end of every tick, whether or not a blacklisted add-in was found, unless
        /// an exception ended the tick first.
        /// </summary>
        public event DisableDragandDropDelegate DisableDragandDrop;

        private static BlackListAddInChecker _instance;
        private Timer worker;
        /// <summary>
        /// Timer interval in milliseconds; with the timer's default auto-reset the checks repeat
        /// about every 300 ms until Stop or Shutdown.
        /// </summary>
        private double timeElapsed = 300;
        /// <summary>
        /// Path passed to Start and handed to every RestartApplication handler; static, so it is
        /// shared by all instances.
        /// </summary>
        public static string fullPathBlackList;
        /// <summary>
        /// True when CheckOfficeVersion found a WordName value under the Wow6432Node registration
        /// key for Office 14.0 or 15.0; only then does DoWork also read the HKEY_LOCAL_MACHINE copy
        /// of each key.
        /// </summary>
        private bool isOffice32inWin64;
        /// <summary>
        /// Start sets this to true just before starting the timer.
        /// </summary>
        public static bool isRestartApplication = true;
        public static bool isOpenMessageBox = false;
        /// <summary>
        /// Filters which blacklisted subkeys are checked: a path is used only when it contains this
        /// enum's name, e.g. Word matches Software\Microsoft\Office\Word\Addins\...; with None
        /// nothing in the default lists matches.
        /// </summary>
        public DocumentType DocType = DocumentType.None;
        private IWebServiceManager _webServiceManager;

        /// <summary>
        /// Default printer names, replaced by the server's list in Start when the service returns
        /// data.
        /// </summary>
        public List<string> BlackListPrinter = new List<string>(){
                                "Adobe PDF",
                                "Microsoft XPS Document Writer",
                                "Send To OneNote 2010",
                                "Send To OneNote 2013",
                                "Fax",
                                "PDF",
                                "Kindle",
                                "Send to Kindle",
                                "OneNote"
        };
        /// <summary>
        /// LoadBehavior values written as DWORDs: 3 counts as active and 2 as disabled. Reads
        /// compare text, so a stored DWORD 3 reads as "3" and equals activeAddInValue.ToString().
        /// </summary>
        decimal activeAddInValue = 3;
        decimal deActiveAddInValue = 2;
        string keyAddIn = "LoadBehavior";
        /// <summary>
        /// Current-user subkeys checked by default. CheckAllBadAddIn and DoWork iterate only this
        /// list and also open the same paths under HKEY_LOCAL_MACHINE; Start replaces it with the
        /// server list.
        /// </summary>
        List<string> UserSubkeys = new List<string>(){
                                   @"Software\Microsoft\Office\PowerPoint\Addins\PDFMaker.OfficeAddin",
                                    @"Software\Microsoft\Office\Word\Addins\PDFMaker.OfficeAddin",
                                    @"Software\Microsoft\Office\Excel\Addins\PDFMaker.OfficeAddin",
                                    @"Software\Microsoft\Office\Word\Addins\WordAddin_RD.WordAddinRD",
                                    @"Software\Microsoft\Office\PowerPoint\Addins\PPTAddin.PPTAddinRD",
                                    @"Software\Microsoft\Office\Excel\Addins\ExcelAddin.ExcelAddinRD"
        };

        /// <summary>
        /// Machine-wide subkeys, used by UpdateRegistryBadAddIn. The upper-case SOFTWARE matters to
        /// Start, whose case-sensitive Replace inserts Wow6432Node only where that exact text
        /// appears.
        /// </summary>
        List<string> LocalSubkeys = new List<string>(){
                                    @"SOFTWARE\Microsoft\Office\PowerPoint\Addins\PDFMaker.OfficeAddin",
                                    @"SOFTWARE\Microsoft\Office\Word\Addins\PDFMaker.OfficeAddin",
                                    @"SOFTWARE\Microsoft\Office\Excel\Addins\PDFMaker.OfficeAddin",
                                    @"SOFTWARE\Microsoft\Office\Word\Addins\WordAddin_RD.WordAddinRD",
                                    @"SOFTWARE\Microsoft\Office\PowerPoint\Addins\PPTAddin.PPTAddinRD",
                                    @"SOFTWARE\Microsoft\Office\Excel\Addins\ExcelAddin.ExcelAddinRD"
        };

        /// <summary>
        /// Hives for the helpers: the plain Read/Write methods use the current user, the Local ones
        /// the local machine.
        /// </summary>
        RegistryKey baseRegistryKey = Registry.CurrentUser;
        RegistryKey baseLocalRegistryKey = Registry.LocalMachine;

        /// <summary>
        /// Lockobject for thread safe
        /// </summary>
        private static readonly object _lock = new object();
        /// <summary>
        /// Static, so it is shared by every instance; it makes Start run only once until Stop or
        /// Shutdown clears it.
        /// </summary>
        private static bool isStart = false;

        /// <summary>
        /// Builds the timer without starting it; Start begins the ticks. CheckOfficeVersion runs
        /// only here, so isOffice32inWin64 reflects the registry at construction time.
        /// </summary>
        public BlackListAddInChecker()
        {
            worker = new Timer(timeElapsed);
            worker.Elapsed += DoWork;

            _webServiceManager = new WebServiceManager();
            CheckOfficeVersion();
        }

        /// <summary>
        /// Return the shared instance of the checker
        /// </summary>
        /// <returns></returns>
        public static BlackListAddInChecker Instance()
        {
            // Uses the same static lock as DoWork, so a caller here waits while a tick is running.
            lock (_lock)
            {
                if (_instance == null)
                {
                    _instance = new BlackListAddInChecker();
                }

                return _instance;
            }
        }

        private void EnableBadAddIns()
        {
        }

        public void CheckOfficeVersion()
        {

            try
            {
                // ReadLocalRegistryValue returns null when the key or the value is missing, so
                // either registration being present is enough to set the flag.
                string wordPath = ReadLocalRegistryValue(@"WordName" ,@"SOFTWARE\Wow6432Node\Microsoft\Office\14.0\Registration\{90140000-0011-0000-0000-0000000FF1CE}");
                string wordPath2 = ReadLocalRegistryValue(@"WordName", @"SOFTWARE\Wow6432Node\Microsoft\Office\15.0\Registration\{90150000-0011-0000-0000-0000000FF1CE}");
                if (wordPath != null || wordPath2 != null)
                    isOffice32inWin64 = true;
                else
                {
                    isOffice32inWin64 = false;
                }
            }
            catch (Exception)
            {
                isOffice32inWin64 = false;
            }
        }

        /// <summary>
        /// Timer callback, run on a thread-pool thread. The lock serializes ticks, so a slow tick
        /// makes the next one wait instead of overlapping; both events are raised while the lock is
        /// held.
        /// </summary>
        private void DoWork(object sender, ElapsedEventArgs e)
        {
            lock (_lock)
            {
                try
                {
                    // CheckAllBadAddIn may first create a current-user entry with LoadBehavior 3
                    // for an add-in registered only machine-wide, so the loop below then finds it
                    // active.
                    bool badAddInFound = CheckAllBadAddIn();
                    if (badAddInFound)
                    {
                        foreach (string badAddInSubkey in UserSubkeys)
                        {
                            if (badAddInSubkey.Contains(DocType.ToString()))
                            {
                                CheckCurrenUserRegistry(badAddInSubkey);

                                if (isOffice32inWin64)
                                {
                                    // Reads the same path from HKEY_LOCAL_MACHINE; when both hives
                                    // report 3, RestartApplication is raised twice for one subkey.
                                    CheckLocalRegistry(badAddInSubkey);
                                }
                            }
                        }
                    }

                    if (DisableDragandDrop != null)
                        DisableDragandDrop();
                    

                }
                catch (Exception ex)
                {
                    // An exception ends only this tick; the timer keeps running and the next tick
                    // starts over.
                    Logging.Instance.Error("BlackListAddInChecker_DoWork Exception ", ex);
                }
            } 
        }

        /// <summary>
        /// Raises RestartApplication when the current-user LoadBehavior reads exactly "3". A
        /// missing key or value reads as null and is ignored. For example, a DWORD 3 matches, while
        /// 2 or 0 does not.
        /// </summary>
        private void CheckCurrenUserRegistry(string badAddInSubkey)
        {
            string value = ReadRegistryValue(keyAddIn, badAddInSubkey);
            if (value != null)
            {
                if (activeAddInValue.ToString().Equals(value))
                {
                    if (RestartApplication != null)
                    {

                        RestartApplication(fullPathBlackList);
                    }
                }
            }
        }

        /// <summary>
        /// Same test against HKEY_LOCAL_MACHINE; DoWork calls it only when isOffice32inWin64 is
        /// set.
        /// </summary>
        private void CheckLocalRegistry(string badAddInSubkey)
        {
            string value = ReadLocalRegistryValue(keyAddIn, badAddInSubkey);
            if (value != null)
            {
                if (activeAddInValue.ToString().Equals(value))
                {
                    if (RestartApplication != null)
                    { 
                        RestartApplication(fullPathBlackList);
                    }
                }
            }
        }

        public void Start(string fullPath)
        {
            if (!isStart)
            {
                try
                {
                    // If this call throws, the rest is skipped, so the timer stays stopped and
                    // isStart stays false, and a later Start tries again. When BlackListData is
                    // null, the built-in lists stay in use.
                    var result = _webServiceManager.GetBlackList();
                    if (result.BlackListData != null)
                    {
                        BlackListPrinter = result.BlackListData.results.blacklist_printer;
                        // The server's lists are used directly, and their Wow6432Node forms are
                        // appended to those same lists below.
                        UserSubkeys = result.BlackListData.results.blacklist_addin_registry.HKEY_CURRENT_USER;
                        LocalSubkeys = result.BlackListData.results.blacklist_addin_registry.HKEY_LOCAL_MACHINE;
                        var userSubkeysWOW6432 = new List<string>();
                        foreach (string item in UserSubkeys)
                        {
                            // Replace is case-sensitive and changes every occurrence:
                            // Software\Microsoft\Office\Word\Addins\X becomes
                            // Software\Wow6432Node\Microsoft\Office\Word\Addins\X. A path without
                            // that exact text is added unchanged, so it appears twice.
                            string wowSubkey = item.Replace("Software", "Software\\Wow6432Node");
                            userSubkeysWOW6432.Add(wowSubkey);
                        }
                        var localSubkeysWOW6432 = new List<string>();
                        foreach (string item in LocalSubkeys)
                        {
                            string wowSubkey = item.Replace("SOFTWARE", "SOFTWARE\\Wow6432Node");
                            localSubkeysWOW6432.Add(wowSubkey);
                        }

                        // Each list now holds every server path followed by its Wow6432Node form;
                        // a list of 3 paths becomes 6.
                        UserSubkeys.AddRange(userSubkeysWOW6432);
                        LocalSubkeys.AddRange(localSubkeysWOW6432);
                    }

                    fullPathBlackList = fullPath;
                    isRestartApplication = true;
                    
                    // isStart is set only after the timer starts, so a throw from worker.Start
                    // leaves it false.
                    worker.Start();
                    isStart = true;
                }
                catch (Exception ex)
                {
                    Logging.Instance.Error("BlackListAddInChecker_DoWork start Exception ", ex);
                }
            }
        }

        /// <summary>
        /// Halts the ticks and clears isStart; a later Start fetches the blacklist again and
        /// restarts the same timer.
        /// </summary>
        public void Stop()
        {
            if (isStart)
            {
                try
                {
                    isStart = false;
                    worker.Stop();
                    EnableBadAddIns();
                }
                catch (Exception ex)
                {
                    Logging.Instance.Error("BlackListAddInChecker stop exeption", ex);
                }
            }
        }

        /// <summary>
        /// Unlike Stop, this disposes the timer, so this instance cannot tick again, yet Instance()
        /// still returns it.
        /// </summary>
        public void Shutdown()
        {
            try
            {
                if (isStart)
                {
                    worker.Stop();
                }
                worker.Elapsed -= DoWork;
                worker.Dispose();
                isStart = false;
            }
            catch (Exception ex)
            {
                Logging.Instance.Error("Shutdown DocumentWorker exeption", ex);
            }

        }

        /// <summary>
        /// Reads a current-user value as text, e.g. a DWORD 3 as "3"; returns null when the subkey
        /// does not exist.
        /// </summary>
        public string ReadRegistryValue(string KeyName, string subKey)
        {
            RegistryKey key = baseRegistryKey.OpenSubKey(subKey);
            if (key == null)
                return null;
            try
            {
                // When the value is missing, GetValue returns null and ToString throws. The catch
                // turns that into a null result. The opened key is closed either way.
                return key.GetValue(KeyName).ToString();
            }
            catch (Exception ex)
            {
                Logging.Instance.Error("BlackListAddInChecker_ReadRegistryValue Exception ", ex);
                return null;
            }
            finally
            {
                key.Close();
            }
        }

        /// <summary>
        /// HKEY_LOCAL_MACHINE counterpart of ReadRegistryValue, with the same null results for a
        /// missing key or value.
        /// </summary>
        public string ReadLocalRegistryValue(string KeyName, string subKey)
        {
            RegistryKey key = baseLocalRegistryKey.OpenSubKey(subKey);
            if (key == null)
                return null;
            try
            {
                return key.GetValue(KeyName).ToString();
            }
            catch (Exception ex)
            {
                Logging.Instance.Error("BlackListAddInChecker_ReadRegistryValue Exception ", ex);
                return null;
            }
            finally
            {
                key.Close();
            }
        }

        /// <summary>
        /// CreateSubKey opens the key for writing, or creates it along with any missing parent
        /// keys, so the DWORD is written even when the add-in key is new. A false result means the
        /// write failed and was logged.
        /// </summary>
        public bool WriteRegistry(string KeyName, object Value, string subkey)
        {
            try
            {
                using (RegistryKey key = baseRegistryKey.CreateSubKey(subkey))
                {
                    key.SetValue(KeyName, Value, RegistryValueKind.DWord);
                }
                return true;
            }
            catch (Exception ex)
            {
                Logging.Instance.Error("BlackListAddInChecker_WriteRegistry Exception ", ex);
                return false;
            }
        }

        /// <summary>
        /// Same DWORD write under HKEY_LOCAL_MACHINE; a failure returns false and is not logged.
        /// </summary>
        public bool WriteLocalRegistry(string KeyName, object Value, string subkey)
        {
            try
            {
                using (RegistryKey key = baseLocalRegistryKey.CreateSubKey(subkey))
                {
                    key.SetValue(KeyName, Value, RegistryValueKind.DWord);
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Opens the key writable and sets the DWORD; when the key does not exist, WriteRegistry
        /// creates it instead. Failures while setting are logged, not returned.
        /// </summary>
        public void UpdateOrAddRegistry(string KeyName, object Value, string subkey)
        {
            RegistryKey key = baseRegistryKey.OpenSubKey(subkey, true);
            if (key == null)
            {
                WriteRegistry(KeyName, Value, subkey);
                return;
            }
            try
            {
                key.SetValue(KeyName, Value, RegistryValueKind.DWord);
                key.Close();
            }
            catch (Exception ex)
            {
                Logging.Instance.Error("BlackListAddInChecker_UpdateOrAddRegistry Exception ", ex);
            }

        }

        /// <summary>
        /// Deletes every subkey under the current user's Excel DocumentRecovery key for the given
        /// version. For example, version "15.0" gives
        /// Software\Microsoft\Office\15.0\Excel\Resiliency\DocumentRecovery.
        /// </summary>
        public void CleanDocumentRecoveryRegistry(string version)
        {
            try
            {
                Logging.Instance.Info("Start CleanDocumentRecoveryRegistry");
                RegistryKey DocumentRecoveryKey = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Office\" + version + @"\Excel\Resiliency\DocumentRecovery", true);
                if (DocumentRecoveryKey != null)
                {
                    string[] subKeys = DocumentRecoveryKey.GetSubKeyNames();
                    foreach (string subKey in subKeys)
                    {
                        // DeleteSubKey throws on a subkey that has children of its own; the outer
                        // catch then logs it and the remaining deletions are skipped.
                        DocumentRecoveryKey.DeleteSubKey(subKey);
                        Logging.Instance.Info("Delete DocumentRecovery Key");
                    }
                    DocumentRecoveryKey.Close();
                }

                // Registry key names are not case-sensitive, so this path names the same key as
                // the one above.
                RegistryKey DocumentRecoveryKey64 = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Microsoft\Office\" + version + @"\Excel\Resiliency\DocumentRecovery", true);
                if (DocumentRecoveryKey64 != null)
                {
                    string[] subKeys = DocumentRecoveryKey64.GetSubKeyNames();
                    foreach (string subKey in subKeys)
                    {
                        DocumentRecoveryKey64.DeleteSubKey(subKey);
                        Logging.Instance.Info("Delete DocumentRecovery Key 2");
                    }
                    DocumentRecoveryKey64.Close();
                }
            }
            catch (Exception ex)
            {
                Logging.Instance.Error(ex);
            }

        }

        /// <summary>
        /// Returns true when any subkey for the current DocType exists in either hive, opening the
        /// same UserSubkeys path in both. When it exists only machine-wide, a current-user key is
        /// created with LoadBehavior 3, so the later current-user read in DoWork treats that add-in
        /// as active.
        /// </summary>
        public bool CheckAllBadAddIn()
        {
            bool badAddInFound = false;
            foreach (string badAddInSubkey in UserSubkeys)
            {
                if (badAddInSubkey.Contains(DocType.ToString()))
                {
                    // Both keys are opened read-only, and closed once compared.
                    RegistryKey userKey = Registry.CurrentUser.OpenSubKey(badAddInSubkey);
                    RegistryKey localKey = Registry.LocalMachine.OpenSubKey(badAddInSubkey);
                    if (userKey == null && localKey!= null)
                    {
                        WriteRegistry(keyAddIn, activeAddInValue, badAddInSubkey);
                        badAddInFound = true;
                    }
                    else if (userKey != null && localKey != null)
                    {
                        badAddInFound = true;
                    }
                    else if(userKey != null && localKey == null)
                    {
                        badAddInFound = true;
                    }
                    if (userKey != null)
                    {
                        userKey.Close();
                    }
                    if (localKey != null)
                    {
                        localKey.Close();
                    }
                }
            }
            return badAddInFound;
        }

        /// <summary>
        /// Writes LoadBehavior 2 for the given type, but only to subkeys that already exist: first
        /// the current-user paths from UserSubkeys, then the machine-wide paths from LocalSubkeys.
        /// </summary>
        public void UpdateRegistryBadAddIn(DocumentType type)
        {

            foreach (string badAddInSubkey in UserSubkeys)
            {
                if (badAddInSubkey.Contains(type.ToString()))
                {
                    RegistryKey userKey = Registry.CurrentUser.OpenSubKey(badAddInSubkey);
                    if (userKey != null)
                    {
                        WriteRegistry(keyAddIn, deActiveAddInValue, badAddInSubkey);
                    }
                }
            }

            // Exceptions in the machine-wide pass are swallowed after the current-user writes
            // above are done, and WriteLocalRegistry's false result is not checked.
            try
            {
                foreach (string badAddInSubkey in LocalSubkeys)
                {
                    if (badAddInSubkey.Contains(type.ToString()))
                    {
                        RegistryKey localKey = Registry.LocalMachine.OpenSubKey(badAddInSubkey);
                        if (localKey != null)
                        {
                            WriteLocalRegistry(keyAddIn, deActiveAddInValue, badAddInSubkey);
                        }
                    }
                }
            }
            catch (Exception)
            {

            }


        }

        /// <summary>
        /// Deletes the files directly inside the add-in's per-application folder under the system
        /// temp path; subfolders and their contents are left in place.
        /// </summary>
        public void CleanTempFile(DocumentType type)
        {
            try
            {
                string destinationTempFolder = "";
                string tempFolderPath = Util.GetTempFolderPath(); // System Temp folder
                // Each branch builds <temp>\...\<type>\ with a trailing separator, because the
                // last format argument is empty.
                if (type == DocumentType.Word)
                {
                    destinationTempFolder = string.Format(
                    "{0}\\HoGoAddIn.2.02\\{1}\\{2}",
                    tempFolderPath,
                    "Word",
                    "");
                }
                else if (type == DocumentType.Excel)
                {
                    destinationTempFolder = string.Format(
                    "{0}\\HoGoAddIn.2.02\\{1}\\{2}",
                    tempFolderPath,
                    "Excel",
                    "");
                }
                else if (type == DocumentType.PowerPoint)
                {
                    destinationTempFolder = string.Format(
                    "{0}\\HoGoAddIn.2.02\\{1}\\{2}",
                    tempFolderPath,
                    "PowerPoint",
                    "");
                }
                Console.WriteLine("destinationTempFolder: " + destinationTempFolder);
                // For any other type the path stays empty and DirectoryInfo throws, and a missing
                // folder makes GetFiles throw. Both land in the catch, as does the first file that
                // cannot be deleted, which stops the loop.
                var di = new DirectoryInfo(destinationTempFolder);

                foreach (var file in di.GetFiles())
                {
                    Logging.Instance.Info("Delete temp file " + file.FullName);
                    file.Delete();
                }
            }
            catch (Exception ex)
            {
                Logging.Instance.Error("CleanTempFile erro " + ex.Message);
            }
        }
    }
}
