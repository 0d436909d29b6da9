using System;

namespace weldaVo.Work.Tools {
    /// <summary>
    /// A text reader over a stream, wrapped by WorkStreamReader.
    /// </summary>
    public interface IWorkStreamReader : IDisposable {
        string ReadToEnd();
    }
}
