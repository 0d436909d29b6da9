using System;

namespace weldaVo.Work.Tools {
    /// <summary>
    /// A file, wrapped by WorkFileInfo.
    /// </summary>
    public interface IWorkFileInfo {
        long Length { get; }
        DateTime LastWriteTime { get; }
    }
}
