/*
 * Declares a disposable wrapper over a FileStream, with read and write calls that take a buffer,
 * an offset and a count.
 */
using AddInCoreAPI.Utility;
using System;
using System.IO;

namespace AddInCoreAPI.ICoreAPI
{
    public interface IFileHandler : IDisposable
    {
        FileStream Stream { get; set; }

        void Read(Byte[] plainData, int offset, int count);

        void Write(Byte[] data, int offset, int count);
    }
}
