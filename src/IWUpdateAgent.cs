namespace weldaVo.Work.Tools {
    /// <summary>
    /// The agent of one running mode, and what the follow-up modes and the notifiers read of it.
    /// </summary>
    public interface IWUpdateAgent {
        IAutoUpdateConfigure UpdateConfigure { get; }
        bool RebootNeeded { get; }

        bool Run();
        bool IsBootstrapNeeded();
        bool IsAutoDownloadNeeded();
        bool IsUnattendedUpdateNeeded();
        void NotifyWorkAgent();
        void SxsCleanup();
    }
}
