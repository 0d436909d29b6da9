/*
 * Turns a run of WTool into a process exit code: 0 for success or help, -1 otherwise. It activates
 * logging first, parses the arguments and can launch a debugger. For help it shows the usage in a
 * message box; otherwise it consults a gatekeeper and then runs and times the tool. Every return
 * after logging starts deactivates the log.
 */
using weldaVo.Work.Tools.Properties;
using System;
using System.Diagnostics;
using System.Text;
using System.Windows.Forms;

namespace weldaVo.Work.Tools
{
  public class WToolRunner
  {
    public int Execute(string[] args)
    {
      // Without the logger nothing else can be logged, so this failure is reported only through
      // Trace.
      if (!Log.Activate())
      {
        Trace.WriteLine("abort, reason: cannot create logger, process might not have permission to write to %programdata%");
        return -1;
      }

      ReportContext(args);

      IWCmdLineArgs cmd = WCmdLineArgs.CreateInstance();
      cmd.Parse(args);

      if (cmd.Debugger)
      {
        WorkDebugger.Launch();
      }

      // Help is answered before the gatekeeper, so usage is shown even when the running conditions
      // are not met.
      if (cmd.Help)
      {
        ShowUsage();
        Log.Deactivate();
        return 0;
      }

      if (!WDiagnostics.GateKeeper.ShouldProceedToRunTool())
      {
        Log.Error("abort, reason: running condition is not met");
        Log.Deactivate();
        return -1;
      }

      bool result = false;
      try
      {
        Stopwatch stopWatch = new Stopwatch();
        stopWatch.Start();

        result = WTool.CreateInstance().Execute(cmd);

        stopWatch.Stop();
        Log.Info($"operation completed in {stopWatch.ElapsedMilliseconds} ms");
      }
      catch (Exception ex)
      {
        Log.PublishException(ExceptionType.Errors, ex, "Execute");
        result = false;
      }
      finally
      {
        Log.Deactivate();
      }

      return result ? 0 : -1;
    }

    /// <summary>
    /// Builds the text from WToolUsage and turns bare newlines into Environment.NewLine; each
    /// optional section is added, after a blank line, only when it is non-empty.
    /// </summary>
    private void ShowUsage()
    {
      WToolUsage usage = new WToolUsage();

      StringBuilder sb = new StringBuilder();

      sb.AppendLine(usage.Description.Replace("\n", Environment.NewLine));
      sb.AppendLine();

      sb.AppendLine(usage.Syntax.Replace("\n", Environment.NewLine));

      var text = usage.Arguments;
      if (!String.IsNullOrEmpty(text))
      {
        sb.AppendLine();
        sb.AppendLine(text.Replace("\n", Environment.NewLine));
      }

      text = usage.Notes;
      if (!String.IsNullOrEmpty(text))
      {
        sb.AppendLine();
        sb.AppendLine(text.Replace("\n", Environment.NewLine));
      }

      text = usage.Examples;
      if (!String.IsNullOrEmpty(text))
      {
        sb.AppendLine();
        sb.AppendLine(Resources.IDS_LABEL_EXAMPLES);
        sb.AppendLine();
        sb.AppendLine(text.Replace("\n", Environment.NewLine));
      }

      WorkMessageBox.Show(sb.ToString(), usage.Caption, MessageBoxButtons.OK, MessageBoxIcon.None);
    }

    /// <summary>
    /// Writes diagnostics only when debug logging is on; any failure is swallowed and the run goes
    /// on.
    /// </summary>
    private void ReportContext(string[] args)
    {
      try
      {
        if (Log.IsDebugEnabled)
        {
          if (args != null)
          {
            Log.Debug("arguments: " + String.Join(" ", args));
          }

          var sessionId = WorkProcess.GetCurrentProcess().SessionId;
          Log.Debug($"The current process session ID is {sessionId}.");
          Log.Debug($"runningUnderSystemIdentity: {WDiagnostics.IsRunningUnderSystemIdentity()}");
        }
      }
      catch { }
    }
  }
}
