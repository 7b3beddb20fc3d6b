/*
 * Runs one polling thread that watches which process owns the foreground window and clears the
 * clipboard when focus moves between Office programs that should not share content.
 * BackgroundService sets IsRunPPTX and IsRunEXCEL and then starts or stops the thread through the
 * singleton. Each pass reads the foreground process under a lock and compares it with the name
 * from the previous pass. When the name changes, the IsRunPPTX flag clears on arrival in WINWORD
 * or EXCEL, and the IsRunEXCEL flag clears on arrival in POWERPNT or WINWORD. Within EXCEL,
 * leaving a window whose title contains Content_KRMSOP_ for one whose title does not also clears.
 * The clipboard is cleared on a separate STA thread.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Threading;
using AddInCoreAPI.Utility;

namespace MSOPService
{
    public class ClipboardBlock
    {
        [DllImport("user32.dll")]
        private static extern IntPtr GetForegroundWindow();

        [DllImport("user32.dll", SetLastError = true)]
        private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint lpdwProcessId);

        private static ClipboardBlock _instance;
        private static readonly object _lock = new object();
        private static readonly object _lockChecking = new object();

        private Thread MonitoringWorker;

        /// <summary>
        /// Guards against starting a second worker thread, and against calling Abort when none is
        /// running.
        /// </summary>
        public bool IsStartMonitoringClipboard;
        public bool IsRunPPTX;
        public bool IsRunEXCEL;
        /// <summary>
        /// Set for the length of a clear. ClearClipboard blocks the polling thread until the clear
        /// ends, so the polling thread finds the flag set only if the clearing thread has not yet
        /// reset it.
        /// </summary>
        private bool isCallClearClipboard = false;

        public static ClipboardBlock Instance()
        {
            lock (_lock)
            {
                if (_instance == null)
                {
                    _instance = new ClipboardBlock();
                }

                return _instance;
            }
        }

        public ClipboardBlock()
        {
        }

        public void StartMonitoringClipboard()
        {
            if (!IsStartMonitoringClipboard)
            {
                try
                {
                    MonitoringWorker = new Thread(HandelClipBoardChange);
                    MonitoringWorker.Start();
                    MonitoringWorker.IsBackground = true;
                    IsStartMonitoringClipboard = true;

                    Logging.Instance.Info("Start MonitoringClipboard");
                }
                catch (Exception ex)
                {
                    Logging.Instance.Error("StartMonitoringClipboard error" + ex.Message);
                }
            }
        }

        public void StopMonitoringClipboard()
        {
            if (IsStartMonitoringClipboard)
            {
                try
                {
                    // Abort raises ThreadAbortException in the worker; the catch in
                    // HandelClipBoardChange logs it as an error before the thread ends.
                    MonitoringWorker.Abort();
                    IsStartMonitoringClipboard = false;

                    Logging.Instance.Info("Stop MonitoringClipboard");
                }
                catch (Exception ex)
                {
                    Logging.Instance.Error("StartMonitoringClipboard error" + ex.Message);
                }
            }
        }

        /// <summary>
        /// Starts empty. Any string contains "", so the first pass takes the same-process branch,
        /// which needs "EXCEL" in the previous name, and therefore never clears.
        /// </summary>
        private string lastProcessName = "";
        private string lastWinTitleName = "";
        private void HandelClipBoardChange()
        {
            try
            {
                while (true)
                {
                    Thread.Sleep(5);
                    lock (_lockChecking)
                    {
                        // Waits 3 seconds on each pass until a process name has been stored.
                        // Passes that end at a continue store nothing, so the wait repeats.
                        if (lastProcessName.Equals(""))
                        {
                            Thread.Sleep(3000);
                        }

                        IntPtr hwnd = GetForegroundWindow();
                        uint id = 0;
                        GetWindowThreadProcessId(hwnd, out id);
                        if (id == 0) continue; // no window holds the focus; pid 0 names no process under Mono
                        System.Diagnostics.Process proc;
                        try
                        {
                            // The window's process can end before it is looked up or its name is
                            // read; the name, once read, is kept for the rest of the pass.
                            proc = System.Diagnostics.Process.GetProcessById((int)id);
                            string processName = proc.ProcessName;
                        }
                        catch (Exception ex) when (ex is ArgumentException || ex is InvalidOperationException)
                        {
                            continue;
                        }

                        // This is a substring test, not an equality test. For example, with the
                        // previous name "POWERPNT", the current name "EXCEL" and IsRunPPTX set,
                        // "EXCEL" does not contain "POWERPNT", so the else branch clears the
                        // clipboard.
                        if (proc.ProcessName.Contains(lastProcessName))
                        {
                            // Applies only when Excel follows Excel and the current window has a
                            // non-empty main title.
                            if (proc.ProcessName.Contains("EXCEL") && lastProcessName.Contains("EXCEL") && !"".Equals(proc.MainWindowTitle))
                            {
                                if (lastWinTitleName.Contains("Content_KRMSOP_") && !proc.MainWindowTitle.Contains("Content_KRMSOP_"))
                                {
                                    ClearClipboard();
                                    Logging.Instance.Info("Checking clear clipboard from monitoring EXCEL => EXCEL");
                                    Logging.Instance.Info("lastWinTitleName=" + lastWinTitleName);
                                    Logging.Instance.Info("current proc.MainWindowTitle=" + proc.MainWindowTitle);
                                }
                                // Updated only here, so the value is the title of the last titled
                                // Excel window seen.
                                lastWinTitleName = proc.MainWindowTitle;
                            }
                        }
                        else
                        {
                            if (IsRunPPTX)
                            {
                                if (proc.ProcessName.Contains("WINWORD") || proc.ProcessName.Contains("EXCEL"))
                                {
                                    if (!isCallClearClipboard)
                                    {
                                        Logging.Instance.Info("Checking clear clipboard from monitoring PPTX");
                                        ClearClipboard();
                                    }
                                }
                            }

                            if (IsRunEXCEL)
                            {
                                if (proc.ProcessName.Contains("WINWORD") || proc.ProcessName.Contains("POWERPNT"))
                                {
                                    if (!isCallClearClipboard)
                                    {
                                        Logging.Instance.Info("Checking clear clipboard from monitoring EXCEL");
                                        ClearClipboard();
                                    }
                                }
                            }
                        }

                        // Stored for the comparison on the next pass; passes that end at a
                        // continue skip this line.
                        lastProcessName = proc.ProcessName;
                    }
                }
            }
            catch (Exception ex)
            {
                Logging.Instance.Error(ex);
            }
        }

        /// <summary>
        /// Runs on the polling thread while it holds _lockChecking, and blocks that thread until
        /// the clearing thread signals.
        /// </summary>
        private void ClearClipboard()
        {
            try
            {
                isCallClearClipboard = true;
                Logging.Instance.Info("Call => ClearClipboard");
                AutoResetEvent synchronizeEvent = new AutoResetEvent(false);
                Thread thClipboard = new Thread(delegate()
                    {
                        try
                        {
                            Clipboard.Clear();
                            Logging.Instance.Info("MSOP Service Clipboard.Clear success");
                        }
                        catch (Exception ex)
                        {
                            // Another program can hold the clipboard open; this clear is given up.
                            Logging.Instance.Error("ClearClipboard error ", ex);
                        }
                        synchronizeEvent.Set();
                        // Reset after Set, so the waiting polling thread can resume before the
                        // flag turns false.
                        isCallClearClipboard = false;
                    }
                );

                // The Clipboard class needs an STA thread, and the polling thread is not set to
                // one.
                thClipboard.SetApartmentState(ApartmentState.STA);
                thClipboard.Name = "_ThreadClipboardMonitoring";
                thClipboard.Start();

                // Set is reached whether or not Clipboard.Clear succeeds.
                synchronizeEvent.WaitOne();
            }
            catch (Exception ex)
            {
                Logging.Instance.Error("ClearClipboard error ", ex);
            }
        }
    }
}
