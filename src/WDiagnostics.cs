/*
 * Provides test hooks that, when enabled in options settings, block with a message box at startup,
 * before the first unattended install and before the first product download. It also holds a
 * lazily created gate keeper and a system-identity check. The two "first" pauses set static flags,
 * so each shows at most once per process.
 */
using System;
using System.Windows.Forms;

namespace weldaVo.Work.Tools
{
    public static class WDiagnostics
    {
        const string TITLE = "weldaVo Update Test";

        /// <summary>
        /// Set the first time the matching pause shows, so later calls skip it.
        /// </summary>
        private static bool _pausedUnattendedInstall;
        private static bool _pausedProductDownload;
        private static IAutoUpdateGateKeeper _gateKeeper;

        /// <summary>
        /// Created on first access, without locking.
        /// </summary>
        public static IAutoUpdateGateKeeper GateKeeper { get { return _gateKeeper ?? (_gateKeeper = AutoUpdateGateKeeper.CreateInstance()); } }

        public static void PauseOnStartup()
        {
            if (WOptionsSettings.PauseOnStartup)
            {
                Log.Debug("Paused on startup");
                WorkMessageBox.Show("Paused on startup, hit OK to continue.",
                  TITLE, MessageBoxButtons.OK, MessageBoxIcon.None);
            }
        }

        public static void PauseBeforeFirstUnattendedInstall()
        {
            if (WOptionsSettings.PauseBeforeFirstUnattendedInstall && !_pausedUnattendedInstall)
            {
                _pausedUnattendedInstall = true;
                Log.Debug("Paused before first unattended product install");
                WorkMessageBox.Show("Paused before first unattended product install, hit OK to continue.",
                  TITLE, MessageBoxButtons.OK, MessageBoxIcon.None);
            }
        }

        public static void PauseBeforeFirstProductDownload()
        {
            if (WOptionsSettings.PauseBeforeFirstProductDownload && !_pausedProductDownload)
            {
                _pausedProductDownload = true;
                Log.Debug("Paused before first product download");
                WorkMessageBox.Show("Paused before first product download, hit OK to continue.",
                  TITLE, MessageBoxButtons.OK, MessageBoxIcon.None);
            }
        }

        /// <summary>
        /// ToastNotifier uses this to decide whether the current process's own session may be used
        /// as a fallback.
        /// </summary>
        public static bool IsRunningUnderSystemIdentity()
        {
            var result = false;
            try
            {
                // A failure while reading the identity is logged, and the method then reports
                // false.
                using (var identity = WorkWindowsIdentity.GetCurrent())
                {
                    result = identity.IsSystem;
                }
            }
            catch (Exception x)
            {
                Log.PublishException(ExceptionType.Errors, x);
            }
            return result;
        }
    }
}
