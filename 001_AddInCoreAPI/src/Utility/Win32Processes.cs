/*
 * Tests for a lock by trying to open the file for read and write with no sharing. It releases a
 * lock by killing every other process whose /proc fd entries resolve, through libc readlink, to
 * the file's full path.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace AddInCoreAPI.Utility
{
    /// <summary>
    /// Finds and ends the other processes that hold a file open, so that a document they lock
    /// can be opened for writing.
    /// </summary>
    public static class Win32Processes
    {
        [DllImport("libc", SetLastError = true)]
        private static extern int readlink(string path, byte[] buffer, int size);

        /// <summary>
        /// Any IOException counts as locked, so a missing file also returns true, and so does a
        /// lock held by this process.
        /// </summary>
        public static bool FileIsLockByOtherProcess(string path)
        {
            try
            {
                using (new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                {
                }
                return false;
            }
            catch (IOException)
            {
                return true;
            }
        }

        public static void ForceReleaseLockFile(string path)
        {
            // Made absolute because readlink yields absolute targets; the match is exact and
            // case-sensitive.
            string fullPath = Path.GetFullPath(path);
            int currentId = Process.GetCurrentProcess().Id;
            foreach (Process process in Process.GetProcesses())
            {
                // Skipping the current process keeps the caller from killing itself.
                if (process.Id != currentId && HoldsFile(process.Id, fullPath))
                {
                    Logging.Instance.Info("Win32Processes_ForceReleaseLockFile kill " + process.ProcessName + " path=" + fullPath);
                    process.Kill();
                }
            }
        }

        /// <summary>
        /// Reads the process's open file descriptors from /proc.
        /// </summary>
        private static bool HoldsFile(int processId, string fullPath)
        {
            // A process whose fd folder can't be read, or that exits mid-scan, counts as not
            // holding the file.
            try
            {
                foreach (string descriptor in Directory.GetFiles("/proc/" + processId + "/fd"))
                {
                    byte[] buffer = new byte[4096];
                    // readlink returns a byte count with no terminator, so only that many bytes
                    // are decoded.
                    int length = readlink(descriptor, buffer, buffer.Length);
                    if (length > 0 && fullPath.Equals(Encoding.UTF8.GetString(buffer, 0, length)))
                    {
                        return true;
                    }
                }
            }
            catch (Exception)
            {
            }
            return false;
        }
    }
}
