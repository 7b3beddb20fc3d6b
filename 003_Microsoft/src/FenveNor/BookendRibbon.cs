/*
 * Supplies the add-in's ribbon to Office and answers the ribbon's callbacks. GetCustomUI returns
 * the ribbon markup embedded in the assembly, and Ribbon_Load stores the IRibbonUI handle Office
 * passes back. Each enable, label and action callback forwards the clicked control's Id to a
 * delegate the host registers through the matching Set method, and uses a fixed default while that
 * delegate is null. Only the help and network buttons act on their own: help opens the settings'
 * current help URL in the program registered for HTML files, and network opens the InetCpl.Cpl
 * control panel applet.
 */
namespace FenveNor
{
    using AddInCoreAPI.Model;
    using Microsoft.Office.Core;
    using Microsoft.Win32;
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Reflection;
    using System.Runtime.InteropServices;

    [ComVisible(true)]
    public class BookendRibbon : IRibbonExtensibility
    {
        /// <summary>
        /// Set by Ribbon_Load; calling Invalidate on it makes Office query the get callbacks again,
        /// so changed labels or enabled states become visible.
        /// </summary>
        public IRibbonUI ribbon;
        /// <summary>
        /// Each delegate field stays null until its Set method runs, and its callback then falls
        /// back to a default value or does nothing.
        /// </summary>
        public EnableControlDelegate EnableDelegateFunction;
        public GetLabelTabControlDelegate GetLabelTabDelegateFunction;
        public GetLabelHelpControlDelegate GetLabelHelpDelegateFunction;
        public GetLabelNetworkControlDelegate GetLabelNetworkDelegateFunction;
        public GetLabelUnlockControlDelegate GetLabelUnlockDelegateFunction;
        public UnlockControlDelegate UnlockDelegateFunction;
        public GetLabelPrinterControlDelegate GetLabelPrinterDelegateFunction;
        public PrinterControlDelegate PrinterDelegateFunction;
        public EnableControlDelegateScreenshot EnableScreenShotDelegateFunction;
        /// <summary>
        /// True when the ribbon runs under Office 2007 (12.0), which has other built-in ids and no
        /// Protected View; false for later versions.
        /// </summary>
        public bool isVersion2007;

        #region IRibbonExtensibility Members

        /// <summary>
        /// ribbonID is ignored, so every ribbon type gets the same markup; the result is null when
        /// no embedded resource matches the name.
        /// </summary>
        public string GetCustomUI(string ribbonID)
        {
            return GetResourceText("FenveNor.BookendRibbon.xml");
        }

        #endregion

        #region Ribbon Callbacks

        /// <summary>
        /// Office hands over the ribbon handle here; it is kept for later invalidation.
        /// </summary>
        public void Ribbon_Load(IRibbonUI ribbonUI)
        {
            ribbon = ribbonUI;
        }

        /// <summary>
        /// The screenshot delegate can only veto, and the enable delegate decides only after it
        /// passes. For example, if the screenshot delegate returns true and the enable delegate
        /// returns false, the control is disabled; with neither delegate set, every control is
        /// enabled.
        /// </summary>
        public bool GetEnabled(IRibbonControl control)
        {
            if (EnableScreenShotDelegateFunction != null && !EnableScreenShotDelegateFunction(control.Id))
            {
                return false;
            }
            if (EnableDelegateFunction != null)
            {
                return EnableDelegateFunction(control.Id);
            }
            return true;
        }
        public void SetEnableDelegate(EnableControlDelegate EnableFunction)
        {
            EnableDelegateFunction = EnableFunction;
        }

        /// <summary>
        /// A control this delegate refuses (the screenshot gallery) stays disabled whatever the
        /// enable delegate says.
        /// </summary>
        public void SetEnabledScreenShot(EnableControlDelegateScreenshot EnableFunction)
        {
            EnableScreenShotDelegateFunction = EnableFunction;
        }

        /// <summary>
        /// Each label callback passes the control's Id to its delegate and returns the hard-coded
        /// text only while no delegate is set.
        /// </summary>
        public string GetLabelTab(IRibbonControl control)
        {
            if (GetLabelTabDelegateFunction != null)
            {
                return GetLabelTabDelegateFunction(control.Id);
            }
            return "lanmeVan";
        }

        public void SetGetLabelTabDelegate(GetLabelTabControlDelegate GetLabelTabFunction)
        {
            GetLabelTabDelegateFunction = GetLabelTabFunction;
        }

        public string GetLabelHelp(IRibbonControl control)
        {
            if (GetLabelHelpDelegateFunction != null)
            {
                return GetLabelHelpDelegateFunction(control.Id);
            }
            return "Online Help";
        }

        public void SetGetLabelHelpDelegate(GetLabelHelpControlDelegate GetLabelHelpFunction)
        {
            GetLabelHelpDelegateFunction = GetLabelHelpFunction;
        }

        public string GetLabelNetwork(IRibbonControl control)
        {
            if (GetLabelNetworkDelegateFunction != null)
            {
                return GetLabelNetworkDelegateFunction(control.Id);
            }
            return "Network Settings";
        }

        public void SetGetLabelNetworkDelegate(GetLabelNetworkControlDelegate GetLabelNetworkFunction)
        {
            GetLabelNetworkDelegateFunction = GetLabelNetworkFunction;
        }

        public string GetLabelUnlock(IRibbonControl control)
        {
            if (GetLabelUnlockDelegateFunction != null)
            {
                return GetLabelUnlockDelegateFunction(control.Id);
            }
            return "Unlock";
        }

        public void SetGetLabelUnlockDelegate(GetLabelUnlockControlDelegate GetLabelUnlockFunction)
        {
            GetLabelUnlockDelegateFunction = GetLabelUnlockFunction;
        }


        public string GetLabelPrinter(IRibbonControl control)
        {
            if (GetLabelPrinterDelegateFunction != null)
            {
                return GetLabelPrinterDelegateFunction(control.Id);
            }
            return "Printer";
        }

        public void SetGetLabelPrinterDelegate(GetLabelPrinterControlDelegate GetLabelPrinterFunction)
        {
            GetLabelPrinterDelegateFunction = GetLabelPrinterFunction;
        }


        /// <summary>
        /// Reads the help address from the settings singleton at click time, so a changed setting
        /// takes effect without reloading the ribbon.
        /// </summary>
        public void OnActionButton(IRibbonControl control)
        {
            OpenURL(ReadWriteSettingsXML.Instance._helpURLCurrent);
        }

        /// <summary>
        /// Looks up the command registered for HTML files under HKEY_CLASSES_ROOT and launches that
        /// program directly with the URL.
        /// </summary>
        private void OpenURL(string url)
        {
            string URLKey = "htmlfile\\shell\\open\\command";
            RegistryKey classesRoot = Microsoft.Win32.Registry.ClassesRoot;
            RegistryKey Key = classesRoot.OpenSubKey(URLKey, false);
            // GetValue(null, null) reads the key's unnamed default value and yields null when it
            // is missing, which sends the code to the shell fallback below.
            string command = Key == null ? null : (string)Key.GetValue(null, null);
            if (Key != null)
            {
                Key.Close();
            }
            if (command == null)
            {
                // No program is registered for HTML files: the shell opens the URL in its default
                // browser.
                if (url != null)
                {
                    Process.Start(url);
                }
                return;
            }
            // Takes the text between the first pair of quotes in the registered command, which is
            // the executable path; an unquoted command's path ends at its first space.
            string browserPath = command.StartsWith("\"") ? command.Split('"')[1] : command.Split(' ')[0];
            ProcessStartInfo startInfo = new ProcessStartInfo();
            startInfo.FileName = browserPath;
            // Quoting the URL and replacing its quotes with %22 keeps it a single argument. For
            // example, a"b is passed as "a%22b".
            startInfo.Arguments = url == null ? url : "\"" + url.Replace("\"", "%22") + "\"";
            Process.Start(startInfo);
        }

        /// <summary>
        /// The .cpl file is not an executable, so UseShellExecute must be true for the shell to
        /// open it through its file association.
        /// </summary>
        public void OnSettingNetwork(IRibbonControl control)
        {
            Process NetworkSet = new Process();
            NetworkSet.StartInfo.FileName = @"InetCpl.Cpl";
            NetworkSet.StartInfo.Arguments = "";
            NetworkSet.StartInfo.UseShellExecute = true;
            NetworkSet.Start();
            // Dispose only frees the local Process object; the applet that was started keeps
            // running.
            NetworkSet.Dispose();

        }

        /// <summary>
        /// Does nothing unless the host has registered an unlock delegate.
        /// </summary>
        public void OnUnlockDocument(IRibbonControl control)
        {

            if (UnlockDelegateFunction != null)
            {
                UnlockDelegateFunction(control.Id);
                return;
            }
        }

        public void SetUnlockDelegate(UnlockControlDelegate UnlockFunction)
        {
            UnlockDelegateFunction = UnlockFunction;
        }


        /// <summary>
        /// Like unlock, the print action happens only through a registered delegate.
        /// </summary>
        public void OnPrinterDocument(IRibbonControl control)
        {

            if (PrinterDelegateFunction != null)
            {
                PrinterDelegateFunction(control.Id);
                return;
            }
        }

        public void SetPrinterDelegate(PrinterControlDelegate PrinterFunction)
        {
            PrinterDelegateFunction = PrinterFunction;
        }
        #endregion

        #region Helpers

        /// <summary>
        /// Compares the requested name with every manifest resource name, ignoring case, and reads
        /// the first match to the end as text. Manifest names are prefixed with the default
        /// namespace, as in FenveNor.BookendRibbon.xml.
        /// </summary>
        private static string GetResourceText(string resourceName)
        {
            Assembly asm = Assembly.GetExecutingAssembly();
            string[] resourceNames = asm.GetManifestResourceNames();
            for (int i = 0; i < resourceNames.Length; ++i)
            {
                if (string.Compare(resourceName, resourceNames[i], StringComparison.OrdinalIgnoreCase) == 0)
                {
                    using (StreamReader resourceReader = new StreamReader(asm.GetManifestResourceStream(resourceNames[i])))
                    {
                        if (resourceReader != null)
                        {
                            return resourceReader.ReadToEnd();
                        }
                    }
                }
            }
            return null;
        }

        #endregion
    }
}
