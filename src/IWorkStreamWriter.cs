using System;

namespace weldaVo.Work.Tools {
    /// <summary>
    /// A text writer over a stream, wrapped by WorkStreamWriter.
    /// </summary>
    public interface IWorkStreamWriter : IDisposable {
        bool AutoFlush { get; set; }
        IWorkStream BaseStream { get; }

        void WriteLine(string value);
        void Close();
    }
}
