using System.Diagnostics;

namespace weldaVo.Work.Tools {
    /// <summary>
    /// Start information of a process, wrapped by WorkProcessStartInfo.
    /// </summary>
    public interface IWorkProcessStartInfo {
        string FileName { get; set; }
        string Arguments { get; set; }
        bool UseShellExecute { get; set; }
        ProcessStartInfo Object { get; }
    }
}
