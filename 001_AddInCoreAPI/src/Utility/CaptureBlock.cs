/*
 * Wraps a native capture-blocking library together with clipboard monitoring through
 * MSOPServiceClient for the current document type. The static constructor points the DLL search
 * path at the capture\x64 or capture\x86 folder under the application base, chosen by process
 * bitness. StartBlockCapture and StopBlockCapture switch the native block on and off once, tracked
 * by a static flag that is mirrored to TCPPortInfo. They also start or stop clipboard monitoring
 * with a file type taken from DocType. GetPrinterBlackList copies printer names out of native
 * memory and then releases that memory.
 */
using AddInCoreAPI.Model;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace AddInCoreAPI.Utility
{
    public class CaptureBlock
    {
        static int _numberTimesBlock = 0;
        /// <summary>
        /// Tracks whether the native block is on, so repeated start calls do not start it twice and
        /// StopBlock is called only after a successful start.
        /// </summary>
        static bool isStartCaptureBlock = false;
        /// <summary>
        /// Chooses the clipboard file type: PowerPoint gives pptx, Excel gives xlsx, and any other
        /// value means no clipboard monitoring.
        /// </summary>
        public static DocumentType DocType = DocumentType.None;

        [DllImport(@"CaptureBlockDll.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int BEGetErrorMessage(String buff, int buffSize);

        [DllImport(@"CaptureBlockDll.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int BESetParam(int param, string value);

        [DllImport("CaptureBlockDll.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "BEStartCaptureBlock")]
        private static extern int StartBlock();

        [DllImport("CaptureBlockDll.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "BEStopCaptureBlock")]
        private static extern int StopBlock();

        [DllImport("kernel32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        [return: MarshalAs(UnmanagedType.Bool)]
        static extern bool SetDllDirectory(string lpPathName);

        [DllImport("kernel32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        static extern IntPtr LoadLibrary(string lpPathName);

        [DllImport(@"CaptureBlockDll.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "BEGetPrinterBlackList")]
        private unsafe static extern int GetPrinterBlackList(PrinterInfo** info);

        [DllImport("CaptureBlockDll.dll", EntryPoint = "BEGetPrinterBlackList")]
        private unsafe static extern int BEGetPrinterBlackList(PrinterInfo** info);

        [DllImport("CaptureBlockDll.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "BEFreeMemory")]
        private static extern int FreeMemory(IntPtr info);

        /// <summary>
        /// Runs before the first use of any static member, so CaptureBlockDll.dll is searched for
        /// in the bitness-specific folder. For example, a 64-bit process with base directory
        /// C:\App\ searches C:\App\capture\x64\. A false result from SetDllDirectory is not
        /// checked; only an exception is logged.
        /// </summary>
        static CaptureBlock()
        {
            try
            {
                if (Environment.Is64BitProcess)
                {
                    string x64path = AppDomain.CurrentDomain.BaseDirectory + "capture\\x64\\";
                    Logging.Instance.Info("Load CaptureBlockDLL 64bit: " + x64path);
                    SetDllDirectory(x64path);
                }
                else
                {
                    string x86path = AppDomain.CurrentDomain.BaseDirectory + "capture\\x86\\";
                    Logging.Instance.Info("Load CaptureBlockDLL 32bit: " + x86path);
                    SetDllDirectory(x86path);
                }
            }
            catch (Exception ex)
            {
                Logging.Instance.Error("Init CaptureBlock error", ex);
            }
        }

        public static void StartBlockCapture()
        {
            try
            {
                Logging.Instance.Info(" DEBUG **: StartBlockCapture");
                if (!isStartCaptureBlock)
                {
                    // The native start returns 0 when it fails; the flag and the reported status
                    // are then left unset, so the next call tries again.
                    if (StartBlock() != 0)
                    {
                        isStartCaptureBlock = true;
                        TCPPortInfo.Instance().SetCaptureBlockStatus(true);
                    }
                }

                // Clipboard monitoring is requested on every call for PowerPoint and Excel, even
                // when the native block was already running.
                if (DocumentType.PowerPoint == DocType || DocumentType.Excel == DocType)
                {
                    string fileType = "pptx";
                    if (DocumentType.Excel == DocType)
                    {
                        fileType = "xlsx";
                    }
                    MSOPServiceClient.Instance().StartMonitoringClipboard(fileType);
                }
                
            }
            catch (Exception ex)
            {
                Logging.Instance.Error("StartBlockCapture Error: " + ex);
            }

        }

        /// <summary>
        /// Stops the native block only if this class started it. Clipboard monitoring stops only
        /// when isStopMSOPService is true, so a caller can lift the block and keep monitoring.
        /// </summary>
        public static void StopBlockCapture(bool isStopMSOPService)
        {
            try
            {
                Logging.Instance.Info(" DEBUG **: StopBlockCapture");
                if (isStartCaptureBlock)
                {
                    // StopBlock's result is not checked; the flag and the reported status are
                    // cleared either way.
                    StopBlock();
                    isStartCaptureBlock = false;
                    TCPPortInfo.Instance().SetCaptureBlockStatus(false);
                }
                if (isStopMSOPService)
                {
                    if (DocumentType.PowerPoint == DocType || DocumentType.Excel == DocType)
                    {
                        string fileType = "pptx";
                        if (DocumentType.Excel == DocType)
                        {
                            fileType = "xlsx";
                        }
                        MSOPServiceClient.Instance().StopMonitoringClipboard(fileType);
                    }
                }
            }
            catch (Exception ex)
            {
                Logging.Instance.Error("StopBlockCapture Error: " + ex);
            }

        }


        /// <summary>
        /// Printer names the native library blocks; an empty list when it cannot be read.
        /// </summary>
        public unsafe static List<string> GetPrinterBlackList()
        {
            List<string> listPrinter = new List<string>();
            try
            {
                PrinterInfo* info = null;
                // The native call points info at its own array and returns the entry count. Each
                // DriverName is copied into a managed string before FreeMemory releases the array,
                // and a count of zero or less adds nothing.
                int count = GetPrinterBlackList(&info);
                for (int i = 0; i < count; i++)
                {
                    listPrinter.Add(new string(info[i].DriverName));
                }
                FreeMemory((IntPtr)info);
            }
            catch (Exception ex)
            {
                Logging.Instance.Error("GetPrinterBlackList Error: " + ex);
            }
            return listPrinter;
        }

    }
}
