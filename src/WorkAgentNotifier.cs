using System;
using System.IO;
using System.Linq;
using System.Text;

namespace weldaVo.Work.Tools
{
    // notify WorkApp
    public abstract class WorkAgentNotifier
    {
        private const string VALUE_NOT_EXIST = "n/a";

        #region Public methods

        /// <summary>
        /// Errors after the argument checks are logged and not thrown, so a failed notification
        /// never stops the update.
        /// </summary>
        public virtual void Invoke(IWUpdateAgent updateAgent)
        {
            if (updateAgent == null || updateAgent.UpdateConfigure == null) { throw new ArgumentNullException("updateAgent"); }
            if (WEnvironment.CmdLineArgs == null) { throw new MissingFieldException("null WEnvironment.CmdLineArgs"); }

            try
            {
                string msg = GetNotifyMessage(updateAgent.RebootNeeded);
                if (string.IsNullOrEmpty(msg))
                {
                    Log.Warn("no notification message");
                    return;
                }

                int sessionId = GetUserSessionid();

                // scenario : when session id is pass by parent process, caller should use it to notify user
                // we can start a process with sessionid='sessionId'
                if (sessionId > 0)
                {
                    IWorkProcessStartInfo wpi = WorkProcessStartInfo.CreateInstance();
                    wpi.UseShellExecute = true;
                    // Finalizer is copied from AgentServices User-Shared folder root just like weldaVoUpdater
                    wpi.FileName = System.IO.Path.Combine(WEnvironment.GetFolderPath(WEnvironment.SpecialFolder.AgentServicesBits), "weldaVoFinalizer.exe");

                    // notify current action for now
                    wpi.Arguments = new StringBuilder().AppendFormat("/{0} {1}", msg.Substring(0, 3), msg).AppendFormat(" /usersessionid {0}", sessionId).ToString();

                    Log.Debug($"notify Work agent via '{wpi.FileName}', args: {wpi.Arguments}");
                    WorkProcess.StartWithStartInfo(wpi);
                }
                else
                {
                    Log.Debug($"notify Work agent, message: {msg}");
                    // Without a session, the URL is passed to the shell directly, which opens it
                    // through the registered protocol handler.
                    WorkProcess.Start(msg);
                }
            }
            catch (Exception ex)
            {
                Log.PublishException(ExceptionType.Errors, ex);
            }
        }

        /// <summary>
        /// Returns the session passed on the command line. If none was passed (a negative value)
        /// and the process runs as a user, it falls back to this process's session. Under SYSTEM
        /// the value stays negative.
        /// </summary>
        private int GetUserSessionid()
        {
            int sessionId = WEnvironment.CmdLineArgs.UserSessionId;
            if (sessionId < 0 && !WDiagnostics.IsRunningUnderSystemIdentity())
            {
                sessionId = WorkProcess.GetCurrentProcess().SessionId;
                Log.Debug($"fallback to current process session id '{sessionId}', reason: running in user context and caller did not pass user session id");
            }
            return sessionId;
        }
        #endregion

        #region Overridables

        /// <summary>
        /// iwa is checked first. An empty result when neither handler is registered makes Invoke
        /// return without notifying.
        /// </summary>
        protected virtual string GetNotifyMessage(bool rebootNeeded)
        {
            string msg = string.Empty;

            // preferred protocol handler 
            if (IsProtocolHandlerRegistered("iwa"))
            {
                msg = GetIwaNotifyMessage(rebootNeeded);
            }
            else if (IsProtocolHandlerRegistered("iwl"))
            {
                // iwl takes advantage of InCmd callback
                msg = GetIwlNotifyMessage(rebootNeeded);
            }

            return msg;
        }

        // return messge for 'iwa' protocol handler
        protected virtual string GetIwaNotifyMessage(bool rebootNeeded)
        {
            return string.Empty;
        }

        // return messge for 'iwl' protocol handler
        protected virtual string GetIwlNotifyMessage(bool rebootNeeded)
        {
            return string.Empty;
        }

        protected bool IsProtocolHandlerRegistered(string key)
        {
            // A handler counts as registered when its key has a "URL Protocol" value; the "n/a"
            // default marks a value that is missing.
            return !VALUE_NOT_EXIST.Equals(RegHandler.ClassesRoot.GetStringValue(key, "URL Protocol", VALUE_NOT_EXIST));
        }

        #endregion
    }

    /// <summary>
    /// Used for check-update and auto-download runs: tells the client that an update is available
    /// and where updateinfo.json is.
    /// </summary>
    public class WorkAgentCheckUpdateNotifier : WorkAgentNotifier
    {
        #region Overrides for notifying work agent

        // return messge for 'iwa' protocol handler
        protected override string GetIwaNotifyMessage(bool rebootNeeded)
        {
            // Example:
            // Update is available, action is depends on how its being triggered:
            // - manually trigger check update from AgentServices Admin tool, which run AU Framework with just -checkupdate switch
            //   will result in a user notification message sent in the message above
            // vs.
            // - automatically run every 3 hrs, in this case AU Framework, i.e. WUpdaterRestClient exe 
            //   will send a message to the parent process for awhile until in the next hrs.
            //      AgentServices - auto check update every 3hrs after agent start up, if found update, send a message to WorkApp to download a updateinfo.json will through IWA protocol handler
            //      in WorkApp, when user click on yes, it will invoke weldaVoFinalizer.exe
            //      weldaVoFinalizer then checks if there is an update, if yes,
            //      weldaVoFinalizer spawn evdaRioClient with -download switch
            //      evdaRioClient then uses local updateinfo.json to perform the download
            //      when download is complete, it sends a message to invoke weldaVoFinalizer again, which then re-spawn evdaRioClient with -install -unattended switches, etc.
            return new StringBuilder().
                Append("iwa:").
                    Append("//autoupdate/response/").
                        Append("update_available").
                            Append("?file=").
                                Append(Uri.EscapeDataString(WEnvironment.GetFolderPath(WEnvironment.SpecialFolder.Configs).Replace('\\', '/'))).
                                    Append(Uri.EscapeDataString("/updateinfo.json")).
                ToString();
        }

        // return messge for 'iwl' protocol handler
        protected override string GetIwlNotifyMessage(bool rebootNeeded)
        {
            // iwl:dms=dummy&lib=dummy&num=1&param=message%3Aupdate_available%2Cfile%3A%2F%2F%2F%22C%3A%2FProgramData%2FweldaVo%2FAgentServices%2FApp%2FConfigs%2Fupdateinfo.json%22&ver=1&verb=WAgentRxCmd

            return new StringBuilder().Append("iwl:").
                Append(Uri.EscapeDataString("dms=dummy&lib=dummy&num=1&ver=1&verb=WAgentRxCmd&" + "param=message:")).
                    Append(Uri.EscapeDataString("update_available,file:///")).
                        Append(Uri.EscapeDataString(WEnvironment.GetFolderPath(WEnvironment.SpecialFolder.Configs).Replace('\\', '/'))).
                            Append(Uri.EscapeDataString("/updateinfo.json")).
                ToString();
        }
        #endregion
    }

    // invoked after successul upgrade to notify Workapp update has completed
    public class WorkAgentInstallUpdateNotifier : WorkAgentNotifier
    {
        #region Overrides for notifying work agent

        // return messge for 'iwa' protocol handler
        protected override string GetIwaNotifyMessage(bool rebootNeeded)
        {
            // Example:
            // Update is available and installed successfully
            return new StringBuilder().
                Append("iwa:").
                    Append("//autoupdate/response/").
                        Append("update_installed").
                            Append("?file=").
                                Append(Uri.EscapeDataString(WEnvironment.GetFolderPath(WEnvironment.SpecialFolder.Configs).Replace('\\', '/'))).
                                    Append(Uri.EscapeDataString("/updateinfo.json")).
                                        Append(rebootNeeded ? "&restart_machine=true" : "").
                ToString();
        }

        // return messge for 'iwl' protocol handler
        protected override string GetIwlNotifyMessage(bool rebootNeeded)
        {
            // The restart flag is added after encoding, so it stays a literal
            // "&restart_machine=true".
            return new StringBuilder().
                Append("iwl:").
                    Append(Uri.EscapeDataString("dms=dummy&lib=dummy&num=1&ver=1&verb=WAgentRxCmd&" +
                       "param=message:")).
                            Append(Uri.EscapeDataString("update_installed,file:///")).
                                Append(Uri.EscapeDataString(
                                    WEnvironment.GetFolderPath(WEnvironment.SpecialFolder.Configs
                                        ).Replace('\\', '/'))).
                                            Append(Uri.EscapeDataString("/updateinfo.json")).
                                                Append(rebootNeeded ? "&restart_machine=true" : "").ToString();
        }
        #endregion
    }

    // unattended upgrade
    public class WorkAgentUnattendedUpdateNotifier : WorkAgentNotifier
    {
        /// <summary>
        /// UnattendedUpdateInstalled is the first member and so the default, which is why only the
        /// fallback case sets the mode.
        /// </summary>
        private enum ENotifyMode { UnattendedUpdateInstalled, UpdateAvailable, UpdateInstalled };
        private ENotifyMode NotifyMode { get; set; }

        // WorkAgentNotifier
        public override void Invoke(IWUpdateAgent updateAgent)
        {
            // notify channel's product update status
            // some or all products can be updated to latest
            if (updateAgent.UpdateConfigure.GetProductsInSelectedChannel().FirstOrDefault(p => { return p.Updated; }) != null)
            {
                Log.Debug("notify un-attended update installed");
            }
            else
            {
                // notify Work to download and prompt user to install
                Log.Warn("notify update-available instead, reason: channel has out of dated product(s)");
                NotifyMode = ENotifyMode.UpdateAvailable;
            }

            base.Invoke(updateAgent);
        }

        #region Overrides for notifying AgentServices

        // return messge for 'iwa' protocol handler
        protected override string GetNotifyMessage(bool rebootNeeded)
        {
            // Only iwa is supported here; without it nothing is sent.
            if (!IsProtocolHandlerRegistered("iwa"))
            {
                Log.Error("abort unattended update notification, reason: missing IWA protocol handler");
                return string.Empty;
            }

            // Example:
            // Update is available and installed successfully
            StringBuilder msg = new StringBuilder().Append("iwa:").Append("//autoupdate/response/");

            switch (NotifyMode)
            {
                case ENotifyMode.UpdateAvailable:
                    msg.Append("update_available");
                    break;
                case ENotifyMode.UpdateInstalled:
                    msg.Append("update_installed");
                    break;
                default:
                    // ENotifyMode.UnattendedUpdateInstalled
                    msg.Append("unattended_update_installed");
                    break;
            }

            msg.
                Append("?file=").
                    Append(Uri.EscapeDataString(WEnvironment.GetFolderPath(WEnvironment.SpecialFolder.Configs).Replace('\\', '/'))).
                        Append(Uri.EscapeDataString("/updateinfo.json")).
                            Append((NotifyMode != ENotifyMode.UpdateAvailable) && rebootNeeded ? "&restart_machine=true" : "");

            // user_requested is added only for a manual check that ended in an unattended install.
            if (NotifyMode == ENotifyMode.UnattendedUpdateInstalled && WEnvironment.CmdLineArgs.CheckUpdateManual)
            {
                msg.Append("&user_requested=true");
            }

            return msg.ToString();
        }
        #endregion
    }

    // notify WAgent as downloading
    public class WorkAgentDownloadNotifier : WorkAgentNotifier
    {
        #region Overrides for notifying work agent

        // return messge for 'iwa' protocol handler
        protected override string GetIwaNotifyMessage(bool rebootNeeded)
        {
            // Example:
            // Update is available, downloading has begun.
            return new StringBuilder().
                Append("iwa:").
                    Append("//autoupdate/response/").
                        Append("downloading_update").ToString();
        }

        // return messge for 'iwl' protocol handler
        protected override string GetIwlNotifyMessage(bool rebootNeeded)
        {
            // Example:
            // Update is available, downloading has begun.
            return new StringBuilder().Append("iwl:").
                Append(Uri.EscapeDataString("dms=dummy&lib=dummy&num=1&ver=1&verb=WAgentRxCmd&" +
                                "param=message:")).
                    Append(Uri.EscapeDataString("downloading_update")).ToString();
        }
        #endregion
    }

    // notify WAgent as installing
    public class WorkAgentInstallingNotifier : WorkAgentNotifier
    {
        #region Overrides for notifying work agent

        // return messge for 'iwa' protocol handler
        protected override string GetIwaNotifyMessage(bool rebootNeeded)
        {
            // Example:
            // Update is available, installation has begun.
            return new StringBuilder().
                Append("iwa:").
                    Append("//autoupdate/response/").
                        Append("installing_update").ToString();
        }

        // return messge for 'iwl' protocol handler
        protected override string GetIwlNotifyMessage(bool rebootNeeded)
        {
            // Example:
            // Update is available, installation has begun.
            return new StringBuilder().Append("iwl:").
                Append(Uri.EscapeDataString("dms=dummy&lib=dummy&num=1&ver=1&verb=WAgentRxCmd&" +
                                "param=message:")).
                    Append(Uri.EscapeDataString("installing_update")).ToString();
        }
        #endregion
    }

    public static class WorkAgentNotifierFactory
    {
        #region Public methods

        /// <summary>
        /// Maps the running mode to its notifier. Any other mode throws NotImplementedException.
        /// </summary>
        public static WorkAgentNotifier Create(ERunningMode mode)
        {
            switch (mode)
            {
                case ERunningMode.CheckUpdateOnly:
                case ERunningMode.AutoDownload:
                    return new WorkAgentCheckUpdateNotifier();
                case ERunningMode.CheckAndInstallUpdate:
                case ERunningMode.Bootstrap:
                    return new WorkAgentInstallUpdateNotifier();
                case ERunningMode.UnattendedUpdate:
                    return new WorkAgentUnattendedUpdateNotifier();
                default:
                    throw new NotImplementedException(string.Format("{0} is not supported", mode));
            }
        }

        public static WorkAgentNotifier CreateDownloadNotifier()
        {
            return new WorkAgentDownloadNotifier();
        }

        public static WorkAgentNotifier CreateInstallingNotifier()
        {
            return new WorkAgentInstallingNotifier();
        }
        #endregion
    }
}
