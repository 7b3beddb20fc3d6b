using System;
using System.Diagnostics;
using System.IO;

namespace FileLock
{
    /// <summary>
    /// A lock shared between processes: a file in the temp folder holding the owner's process
    /// id. A lock file older than the timeout, or whose owner has ended, is taken over.
    /// </summary>
    public class SimpleFileLock : IFileLock
    {
        private readonly TimeSpan _timeout;
        private readonly string _lockFilePath;

        private SimpleFileLock(string lockName, TimeSpan timeout)
        {
            LockName = lockName;
            _timeout = timeout;
            _lockFilePath = Path.Combine(Path.GetTempPath(), lockName + ".lock");
        }

        public string LockName { get; private set; }

        public static SimpleFileLock Create(string lockName, TimeSpan timeout)
        {
            return new SimpleFileLock(lockName, timeout);
        }

        public bool TryAcquireLock()
        {
            int owner = ReadOwner();
            if (owner == Process.GetCurrentProcess().Id)
            {
                File.SetLastWriteTimeUtc(_lockFilePath, DateTime.UtcNow);
                return true;
            }
            if (owner != 0 && IsRunning(owner) && DateTime.UtcNow - File.GetLastWriteTimeUtc(_lockFilePath) < _timeout)
            {
                return false;
            }
            try
            {
                if (owner != 0)
                {
                    File.Delete(_lockFilePath);
                }
                using (FileStream stream = new FileStream(_lockFilePath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                using (StreamWriter writer = new StreamWriter(stream))
                {
                    writer.Write(Process.GetCurrentProcess().Id);
                }
                return true;
            }
            catch (IOException)
            {
                return false;
            }
        }

        public bool ReleaseLock()
        {
            if (ReadOwner() != Process.GetCurrentProcess().Id)
            {
                return false;
            }
            File.Delete(_lockFilePath);
            return true;
        }

        /// <summary>
        /// The process id in the lock file; 0 when there is no lock file, -1 when it cannot be
        /// read yet.
        /// </summary>
        private int ReadOwner()
        {
            try
            {
                int owner;
                return int.TryParse(File.ReadAllText(_lockFilePath), out owner) ? owner : -1;
            }
            catch (FileNotFoundException)
            {
                return 0;
            }
            catch (IOException)
            {
                return -1;
            }
        }

        private static bool IsRunning(int processId)
        {
            try
            {
                return processId < 0 || !Process.GetProcessById(processId).HasExited;
            }
            catch (ArgumentException)
            {
                return false;
            }
        }
    }
}
