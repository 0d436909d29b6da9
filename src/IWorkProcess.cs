namespace weldaVo.Work.Tools {
    /// <summary>
    /// A running process, wrapped by WorkProcess.
    /// </summary>
    public interface IWorkProcess {
        int Id { get; }
        int SessionId { get; }
        string ProcessName { get; }
        IWorkProcessModule MainModule { get; }
        bool HasExited { get; }
        int ExitCode { get; }

        void Kill();
        void WaitForExit();
        bool WaitForExit(int milliseconds);
    }
}
