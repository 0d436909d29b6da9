namespace weldaVo.Work.Tools {
    /// <summary>
    /// The main module of a process, wrapped by WorkProcessModule.
    /// </summary>
    public interface IWorkProcessModule {
        string FileName { get; }
        IWorkFileVersionInfo FileVersionInfo { get; }
    }
}
