namespace weldaVo.Work.Tools {
    /// <summary>
    /// Runs one updater pass for a parsed command line.
    /// </summary>
    public interface IWTool {
        bool Execute(IWCmdLineArgs args);
    }
}
