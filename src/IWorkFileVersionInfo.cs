namespace weldaVo.Work.Tools {
    /// <summary>
    /// Version information of a file, wrapped by WorkFileVersionInfo.
    /// </summary>
    public interface IWorkFileVersionInfo {
        string FileVersion { get; }
    }
}
