/*
 * Runs one update pass from the parsed command-line arguments. Execute stores the arguments
 * globally, sets the running mode and user role, checks the process signature for customers, then
 * runs the agent for that mode. After a successful run it may chain one follow-up agent for
 * bootstrap, unattended update or auto download, in that order of priority. RunningAgent always
 * refers to the agent created last, which is the one notified and whose configuration is backed
 * up.
 */
using System;

namespace weldaVo.Work.Tools
{
  public class WTool : IWTool
  {
    public static Func<IWTool> CreateInstance { get; set; } = () => new WTool();
    protected ERunningMode RunningMode { get; set; }
    protected IWUpdateAgent RunningAgent { get; set; }

    public bool Execute(IWCmdLineArgs args)
    {
      // Stored first, since SetRunningMode and SetUserRole read it from WEnvironment.
      WEnvironment.CmdLineArgs = args ?? throw new ArgumentNullException(nameof(args));

      bool result = false;
      try
      {
        WDiagnostics.PauseOnStartup();

        SetRunningMode();
        // The role must be set before the signature check below, which applies only to the
        // customer role.
        SetUserRole();

        // verify digital signature
        if (WEnvironment.UserRole == EUserRole.Customer && !IsRunningProcessCertified("evdaRio"))
        {
          Log.Error("abort, reason: invalid digital signature");
          return false;
        }

        result = CreateRunningAgent().Run();

        // Self-update skips the follow-up modes, the notification and the backup.
        if (RunningMode == ERunningMode.SelfUpdateOnly)
        {
          Log.Debug($"complete self update, result: {result}");
          return result;
        }

        // Only the bootstrap run's result replaces result; the unattended and auto-download runs
        // leave it unchanged.
        if (result)
        {
          if (RunningAgent.IsBootstrapNeeded())
          {
            Log.Info("switch to bootstrapping mode to install products for the first time");
            RunningMode = ERunningMode.Bootstrap;
            result = CreateRunningAgent().Run();
          }
          else if (RunningAgent.IsUnattendedUpdateNeeded())
          {
            Log.Info("switch to unattended update mode");
            RunningMode = ERunningMode.UnattendedUpdate;
            CreateRunningAgent().Run();
          }
          else if (RunningAgent.IsAutoDownloadNeeded())
          {
            Log.Info("switch to auto download mode");
            RunningMode = ERunningMode.AutoDownload;
            CreateRunningAgent().Run();
          }
        }

        // Notifies through whichever agent ran last, whether or not it succeeded.
        RunningAgent.NotifyWorkAgent();

        if (result)
        {
          // Checks the current mode, so cleanup runs only when no follow-up mode was switched in.
          if (RunningMode == ERunningMode.CheckUpdateOnly)
          {
            RunningAgent.SxsCleanup();
          }

          RunningAgent.UpdateConfigure.Backup();
        }
      }
      catch (Exception ex)
      {
        Log.PublishException(ExceptionType.Errors, ex, String.Empty);
      }

      Log.Debug($"result: {result}");

      return result;
    }

    private IWUpdateAgent CreateRunningAgent()
    {
      RunningAgent = WUpdateAgentFactory.Create(RunningMode);

      return RunningAgent;
    }

    /// <summary>
    /// Precedence is SelfUpdate, then CheckUpdate or CheckUpdateManual, then InstallUpdate; when
    /// none is set, RunningMode keeps its current value.
    /// </summary>
    private void SetRunningMode()
    {
      if (WEnvironment.CmdLineArgs.SelfUpdate)
      {
        RunningMode = ERunningMode.SelfUpdateOnly;
      }
      else if (WEnvironment.CmdLineArgs.CheckUpdate || WEnvironment.CmdLineArgs.CheckUpdateManual)
      {
        RunningMode = ERunningMode.CheckUpdateOnly;
      }
      else if (WEnvironment.CmdLineArgs.InstallUpdate)
      {
        RunningMode = ERunningMode.CheckAndInstallUpdate;
      }

      Log.Info($"running mode: {RunningMode}");
    }

    /// <summary>
    /// A missing, unparsable or Unknown role falls back to Customer, which turns the signature
    /// check on.
    /// </summary>
    private void SetUserRole()
    {
      string userRole = WEnvironment.CmdLineArgs.UserRole;
      if (String.IsNullOrEmpty(userRole) || !Enum.TryParse(userRole, true, out EUserRole role) || role == EUserRole.Unknown)
      {
        role = EUserRole.Customer;
      }

      WEnvironment.UserRole = role;
    }

    /// <summary>
    /// False when the process name differs from expectedName ignoring case, when the signature
    /// check fails, or when an exception is logged.
    /// </summary>
    private bool IsRunningProcessCertified(string expectedName)
    {
      bool res = false;
      try
      {
        IWorkProcess me = WorkProcess.GetCurrentProcess();
        if (!expectedName.Equals(me?.ProcessName, StringComparison.OrdinalIgnoreCase))
        {
          return false;
        }

        res = SignatureHandler.IsFileDigitallySigned(me?.MainModule?.FileName);
      }
      catch (Exception ex)
      {
        Log.PublishException(ExceptionType.Errors, ex, String.Empty);
      }

      return res;
    }
  }
}
