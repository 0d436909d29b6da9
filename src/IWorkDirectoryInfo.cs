namespace weldaVo.Work.Tools {
    /// <summary>
    /// A folder, wrapped by WorkDirectoryInfo.
    /// </summary>
    public interface IWorkDirectoryInfo {
    }
}
