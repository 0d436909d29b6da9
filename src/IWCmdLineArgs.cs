namespace weldaVo.Work.Tools {
    /// <summary>
    /// The parsed command line of one updater run.
    /// </summary>
    public interface IWCmdLineArgs {
        void Parse(string[] args);

        bool Debugger { get; }
        bool Help { get; }
        string UserRole { get; }
        bool CheckUpdate { get; }
        bool CheckUpdateManual { get; }
        bool InstallUpdate { get; }
        bool UseControlCenterConfigs { get; }
        bool SelfUpdate { get; }
        int UserSessionId { get; }
    }
}
