using System;

namespace weldaVo.Work.Tools {
    /// <summary>
    /// The identity of the running process, wrapped by WorkWindowsIdentity.
    /// </summary>
    public interface IWorkWindowsIdentity : IDisposable {
        bool IsSystem { get; }
    }
}
