using AddInCoreAPI.ICoreAPI;
using log4net;
using System;
using System.IO;
using System.Security.AccessControl;

namespace AddInCoreAPI.BusinessLogic
{
    /// <summary>
    /// Wraps one FileStream opened with shared read and write, so other handles to the same file
    /// are not refused while this one is open.
    /// </summary>
    public class FileHandler : IFileHandler
    {
        public FileHandler(String path, FileMode fileMode, FileAccess fileAccess)
        {
            String directoryPath = Path.GetDirectoryName(Path.GetFullPath(path));
            // Creates any missing folders on the path, so a new file can be opened in a folder
            // that does not exist yet; an existing folder is left as is.
            Directory.CreateDirectory(directoryPath);
            try
            {
                DirectorySecurity directorySecurity = Directory.GetAccessControl(directoryPath);
                FileSystemAccessRule rule = new FileSystemAccessRule(Environment.UserDomainName + @"\" + Environment.UserName, FileSystemRights.FullControl,AccessControlType.Allow);
                directorySecurity.AddAccessRule(rule);
            }
            catch (PlatformNotSupportedException)
            {
                // Mono keeps no access control lists; the file is opened all the same.
            }
            // FileShare.ReadWrite lets other readers and writers open the same file at the same
            // time.
            Stream = new FileStream(path, fileMode, fileAccess,FileShare.ReadWrite);
        }

        #region IFileHandler Members

        public FileStream Stream { get; set; }

        public void Read(byte[] plainData, int offset, int count)
        {
            // Starts an asynchronous read and then blocks until it ends, so the call returns only
            // once the read is done; a read error, or an end of file before count bytes, throws.
            int read = Stream.EndRead(Stream.BeginRead(plainData,offset,count,null,null));
            if (read < count)
            {
                throw new EndOfStreamException();
            }
        }

        public void Write(byte[] data, int offset, int count)
        {
            // Blocks the caller until the asynchronous write has finished; a write error throws.
            Stream.EndWrite(Stream.BeginWrite(data,offset,count,null,null));
        }

        #endregion

        #region IDisposable Members

        public void Dispose()
        {
            // Stream is a public setter, so it can be null here.
            if (Stream != null)
            {
                Stream.Dispose();
            }
        }

        #endregion
    }
}
