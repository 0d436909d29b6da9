/*
 * Shows a toast notification in a user's desktop session by launching a separate toast helper
 * executable there, passing the message id and user role as arguments. Before the first
 * notification it registers an app user model id in the classes-root registry store (display name,
 * hidden from settings, icon file written from resources) and caches the outcome in a static
 * field. Notify then picks the target session, starts the helper through UserContextExecutor and
 * waits up to 30 seconds for it. Every failure inside Notify is logged and swallowed, so callers
 * never see an exception.
 */
using System;
using System.IO;
using System.Text;

namespace weldaVo.Work.Tools
{
    public class ToastNotifier : IToastNotifier
    {
        private const string TOAST_APP_IMAGE_FILE_NAME = "weldaVoToast.ico";
        /// <summary>
        /// Null means registration has not been attempted in this process yet. It is set to true
        /// once EnsureToastAppRegistered has run.
        /// </summary>
        private static bool? _isAppRegistered = null;

        private static ToastNotifier _instance;

        /// <summary>
        /// Created lazily on first access, without locking.
        /// </summary>
        public static IToastNotifier Instance { get { return _instance ?? (_instance = new ToastNotifier()); } }

        public void Notify(EToastMessageId msgId)
        {
            try
            {
                if (!ToastNotifier.EnsureToastAppRegistered())
                {
                    Log.Error("abort sending toast notification, reason: cannot register updater toast app");
                    return;
                }

                Log.Debug(string.Format("toast notify '{0}'", msgId));

                var sessionid = GetUserSessionid();
                // A negative id means no session id came on the command line and the process runs
                // as the system identity, so there is no session to target.
                if (sessionid < 0)
                {
                    Log.Warn(string.Format("cannot send toast notification, reason: missing user session id"));
                    return;
                }
                var appName = Path.Combine(WEnvironment.GetFolderPath(WEnvironment.SpecialFolder.UpdaterBits),
                    @"weldaVoUpdaterToast.exe");

                var args = new StringBuilder();
                // For example, role R and message id M give "/role R /id M".
                args.AppendFormat("/role {0}", WEnvironment.UserRole);
                args.AppendFormat(" /id {0}", msgId);

                var processid = UserContextExecutor.ExecuteInSession(sessionid, appName, args.ToString(), UserContextExecutor.Permissions.User);
                // ExecuteInSession returns 0 on failure, so only a real process id is waited on.
                // The 30000 ms timeout bounds how long Notify blocks.
                if (processid > 0)
                {
                    WorkProcess.GetProcessById(processid).WaitForExit(30000);
                }
            }
            catch (Exception x)
            {
                Log.PublishException(ExceptionType.Errors, x);
            }
        }

        private int GetUserSessionid()
        {
            int result = WEnvironment.CmdLineArgs.UserSessionId;
            // The own session is used only when the process is not the system identity. Under the
            // system identity the negative value is kept, and Notify aborts.
            if (result < 0 && !WDiagnostics.IsRunningUnderSystemIdentity())
            {
                result = WorkProcess.GetCurrentProcess().SessionId;
                Log.Debug(string.Format("fallback to current process session id '{0}', reason: running in user context and caller did not pass user session id", result));
            }
            return result;
        }
        private static bool EnsureToastAppRegistered()
        {
            if (_isAppRegistered != null)
            {
                return _isAppRegistered.Value;
            }

            var appId = "weldaVo.Work.Toast.Updater";
            // The DisplayName value acts as the marker. If it is already present, no registry or
            // icon writes happen and the app counts as registered.
            if (string.IsNullOrEmpty(RegHandler.ClassesRoot.GetStringValue(string.Format("AppUserModelId\\{0}", appId), "DisplayName")))
            {
                Log.Info("register updater toast app");

                // ----register App Id
                // first the app name that shows on any toast notification by this app
                RegHandler.ClassesRoot.SetStringValue(string.Format("AppUserModelId\\{0}", appId), "DisplayName", "weldaVo");
                // I don't like app name to appear in settings
                // so the user won't mess with our settings or block our app
                RegHandler.ClassesRoot.SetBooleanValue(string.Format("AppUserModelId\\{0}", appId), "ShowInSettings", false);
                // now the app image on the toast
                try
                {
                    // Failures while setting up the icon are logged only. They neither undo the
                    // DisplayName and ShowInSettings entries nor stop the method from reporting
                    // success.
                    var iconsDir = WEnvironment.GetFolderPath(WEnvironment.SpecialFolder.weldaVoInstallerBits);
                    if (!WorkDirectory.Exists(iconsDir))
                    {
                        Log.Debug(string.Format("create folder '{0}' for toast app image file", iconsDir));
                        WorkDirectory.CreateDirectory(iconsDir);
                    }
                    var appImgPath = Path.Combine(iconsDir, TOAST_APP_IMAGE_FILE_NAME);
                    // An icon file that already exists is reused as is, not overwritten.
                    if (!WorkFile.Exists(appImgPath))
                    {
                        Log.Debug(string.Format("create toast app image file '{0}'", appImgPath));
                        using (var fs = File.OpenWrite(appImgPath))
                        {
                            Properties.Resources.ToastAppLogo.Save(fs);
                        }
                    }

                    RegHandler.ClassesRoot.SetStringValue(string.Format("AppUserModelId\\{0}", appId), "IconUri", appImgPath);
                }
                catch (Exception x)
                {
                    Log.PublishException(ExceptionType.Errors, x, "registering toast app icon uri");
                }
            }
            // Once cached, later calls skip the registry lookup entirely.
            _isAppRegistered = true;
            return true;
        }
    }
}
