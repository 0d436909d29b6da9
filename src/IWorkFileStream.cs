using System;
using System.IO;

namespace weldaVo.Work.Tools {
    /// <summary>
    /// A file stream, wrapped by WorkFileStream.
    /// </summary>
    public interface IWorkFileStream : IDisposable {
        FileStream Object { get; }

        int Read(byte[] array, int offset, int count);
        void Write(byte[] array, int offset, int count);
    }
}
