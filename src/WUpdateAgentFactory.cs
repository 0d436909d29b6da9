/*
 * Maps each supported running mode to its update agent and stamps the mode on the new agent.
 */
using System;

namespace weldaVo.Work.Tools
{
  public static class WUpdateAgentFactory
  {
    /// <summary>
    /// Creates a new agent on each call, so WTool gets a fresh instance for every mode switch; any
    /// mode outside the six listed throws NotImplementedException.
    /// </summary>
    public static IWUpdateAgent Create(ERunningMode mode)
    {
      switch (mode)
      {
      case ERunningMode.CheckUpdateOnly:
        return new WCheckUpdateAgent() { RunningMode = mode };
      case ERunningMode.CheckAndInstallUpdate:
        return new WInstallUpdateAgent() { RunningMode = mode };
      case ERunningMode.Bootstrap:
        return new WBootstrapUpdateAgent() { RunningMode = mode };
      case ERunningMode.AutoDownload:
        return new WAutoDownloadAgent() { RunningMode = mode };
      case ERunningMode.UnattendedUpdate:
        return new WUnattendedUpdateAgent() { RunningMode = mode };
      case ERunningMode.SelfUpdateOnly:
        return new WSelfUpdateAgent() { RunningMode = mode };
      default:
        throw new NotImplementedException($"{mode} is not supported");
      }
    }
  }
}
