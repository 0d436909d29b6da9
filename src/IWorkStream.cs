using System;
using System.IO;

namespace weldaVo.Work.Tools {
    /// <summary>
    /// A stream, wrapped by WorkStream.
    /// </summary>
    public interface IWorkStream : IDisposable {
        Stream Object { get; }

        int Read(byte[] buffer, int offset, int count);
        long Seek(long offset, SeekOrigin origin);
    }
}
