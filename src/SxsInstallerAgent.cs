/*
 * Installs, uninstalls, repairs and cleans up products that InstalledProductHandler reports as Sxs
 * entries, looked up by the ini ProductId. Uninstall, repair and cleanup each query the installed
 * entry again, then split its stored command with ParseSxsToolString into an executable and
 * arguments and start it through WorkProcess. Uninstall and repair wait for the process and return
 * its exit code. Cleanup only starts the tool and is throttled by a last-run time kept in
 * WOptionsSettings. Failures map to negative codes: -10001 when the product is not found, -10002
 * when an exception is caught, and -10000 when no process was started.
 */
using System;

namespace weldaVo.Work.Tools
{
    public class SxsInstallerAgent : AutoUpdateInstallerAgent, IAutoUpdateSxsCleanup
    {
        #region Public methods

        public override EInstallerType InstallerType
        {
            get
            {
                return EInstallerType.Sxs;
            }
        }

        public override AutoUpdateProduct GetInstalledProduct(LocalUpdateIniProduct iniProd)
        {
            Log.Debug($"sxs installation lookup on product '{iniProd.ProductId}'");

            // Only the ProductId is used for the lookup, with no display-name fallback. The result
            // can be null, and callers cast it to AutoUpdateSxsProduct, so a product of any other
            // type also reads as not installed.
            return InstalledProductHandler.GetInstalledSxsProduct(iniProd.ProductId);
        }

        #endregion

        #region Overrides

        protected override IWorkProcess StartInstallerProcess(LocalUpdateInfoProduct infoProd, LocalUpdateIniProduct iniProd, string installPackageFilePath)
        {
            // The info product is not used; the ini entry's command line goes to the shared
            // overload below.
            return StartInstallerProcess(iniProd.CommandLineParameters, installPackageFilePath);
        }

        protected virtual IWorkProcess StartInstallerProcess(string commandLineParameters, string installPackageFilePath)
        {
            // no additional default /quiet for sxs

            Log.Debug($"run '{installPackageFilePath}' with args '{commandLineParameters}'");
            // Parameters pass through unchanged. Unlike WixInstallerAgent, nothing such as
            // /norestart or /quiet is appended, so the ini entry must carry every switch it needs.
            return WorkProcess.StartWithArguments(installPackageFilePath, commandLineParameters);
        }

        // public
        public override IWorkProcess StartPrerequisteInstaller(RemoteUpdateInfoPrerequisite prerequisite, string installPackageFilePath)
        {
            // Prerequisites reuse the same launch path with their own command line.
            return StartInstallerProcess(prerequisite.CommandLineParameters, installPackageFilePath);
        }

        public override int Uninstall(LocalUpdateInfoProduct infoProd, LocalUpdateIniProduct iniProd, ref bool retryWithCompatibleInstaller)
        {
            // Null checks sit outside the try, so these exceptions reach the caller instead of
            // becoming -10002.
            if (infoProd == null) { throw new ArgumentNullException("infoProd"); }
            if (iniProd == null) { throw new ArgumentNullException("iniProd"); }

            Log.Debug($"uninstall product '{infoProd.Id}'");

            // Stays -10000 when WorkProcess returns no process.
            int ret = -10000;

            try
            {
                // query installed product, resulted product must be a match by expected display name
                AutoUpdateSxsProduct installedProd = GetInstalledProduct(iniProd) as AutoUpdateSxsProduct;
                if (installedProd == null)
                {
                    Log.Error($"failed to uninstall product '{infoProd.Id}', reason: cannot find installed product in the registry");

                    // Set only on this path and never cleared here, so the caller must initialize
                    // it before the call.
                    retryWithCompatibleInstaller = true;

                    return -10001;
                }

                Log.Debug($"installed product version: {installedProd.Version}");

                ToastNotifier.Instance.Notify(EToastMessageId.Uninstalling);

                string uninstallToolPath;
                string uninstallArgs;
                ParseSxsToolString(installedProd.UninstallString, out uninstallToolPath, out uninstallArgs);

                Log.Debug($"run '{uninstallToolPath}' with args: '{uninstallArgs}'");
                IWorkProcess wp = WorkProcess.StartWithArguments(uninstallToolPath, uninstallArgs);
                if (wp != null)
                {
                    // Blocks until the uninstaller exits; the check skips the wait when it has
                    // already exited.
                    if (!wp.HasExited)
                    {
                        wp.WaitForExit();
                    }

                    // Both 0 and 3010 count as success and raise the Uninstalled toast; any other
                    // exit code is logged and returned as is.
                    ret = wp.ExitCode;

                    // 3010 is ERROR_SUCCESS_REBOOT_REQUIRED
                    if (ret == (int)WErrorConstants.ERROR_SUCCESS || ret == (int)WErrorConstants.ERROR_SUCCESS_REBOOT_REQUIRED)
                    {
                        Log.Info($"successfully uninstalled product '{infoProd.Id}'");

                        ToastNotifier.Instance.Notify(EToastMessageId.Uninstalled);
                    }
                    else
                    {
                        Log.Error($"failed to uninstall product '{infoProd.Id}', error code: {ret}");
                    }
                }
            }
            catch (Exception ex)
            {
                Log.PublishException(ExceptionType.Errors, ex);

                // Any exception from the lookup, the parsing or the process start is logged and
                // reported as -10002.
                ret = -10002;
            }

            Log.Debug($"return: {ret}");
            return ret;
        }

        /// <summary>
        /// Splits a command line into an executable and its arguments. A leading quote means the
        /// path runs to the next quote, and the rest, trimmed of spaces, is the arguments.
        /// Otherwise the path ends at the first space, and everything after it is kept untrimmed.
        /// Both outputs start empty, so null or empty input, or a missing closing quote, leaves
        /// both empty.
        /// </summary>
        private void ParseSxsToolString(string input, out string fileName, out string args)
        {
            fileName = string.Empty;
            args = string.Empty;
            if (string.IsNullOrEmpty(input))
            {
                return;
            }

            if (input[0] == '\"')
            {
                // Searching from index 1 skips the opening quote itself.
                int idx = input.IndexOf('\"', startIndex: 1);
                if (idx < 0)
                {
                    Log.Error("abort, reason:missing \" in executable file path");
                    return;
                }

                // For "C:\x.exe" /s the closing quote is at index 9, so Substring(1, 8) gives
                // C:\x.exe and the arguments become /s.
                fileName = input.Substring(1, idx - 1);
                // A closing quote as the last character leaves the arguments empty.
                if (idx + 1 < input.Length)
                {
                    args = input.Substring(idx + 1).Trim(' ');
                }
            }
            else
            {
                // An unquoted path that contains spaces is cut at its first space.
                int idx = input.IndexOf(' ');
                if (idx < 0)
                {
                    fileName = input;
                    return;
                }

                fileName = input.Substring(0, idx);
                if (idx + 1 < input.Length)
                {
                    // Only the first space is consumed: a.exe followed by two spaces and /q gives
                    // the args " /q", with a leading space.
                    args = input.Substring(idx + 1);
                }
            }
        }

        //IAutoUpdateSxsCleanup
        public int InvokeCleanupTool(LocalUpdateInfoProduct infoProd, LocalUpdateIniProduct iniProd)
        {
            if (infoProd == null) { throw new ArgumentNullException("infoProd"); }
            if (iniProd == null) { throw new ArgumentNullException("iniProd"); }

            Log.Debug($"cleanup product '{infoProd.Id}'");
            // Cleanup returns 0 as soon as a process object exists, without waiting or reading its
            // exit code.
            int ret = -10000;
            try
            {
                // query installed product, resulted product must be a match by expected display name
                AutoUpdateSxsProduct installedProd = GetInstalledProduct(iniProd) as AutoUpdateSxsProduct;
                if (installedProd == null)
                {
                    Log.Error($"failed to cleanup product '{infoProd.Id}', reason: cannot find installed product in the registry");
                    return -10001;
                }

                // Seconds left in the throttle window: the threshold minus the seconds elapsed
                // since the stored time, measured against UtcNow. With a threshold of 3600 and a
                // last run 1000 seconds ago this is 2600, so the call skips and returns 0. Once
                // the elapsed time reaches the threshold, the result is zero or negative and
                // cleanup runs.
                int remainingSec = WOptionsSettings.CleanupThresholdInSeconds - (int)(DateTime.UtcNow - WOptionsSettings.LastCleanupTime).TotalSeconds;
                if (remainingSec > 0)
                {
                    Log.Debug($"skip, reason: cleanup time is not yet up, {remainingSec} seconds remaining");
                    return 0;
                }

                // Stamped before the tool starts, so a failed start or an exception below still
                // counts as a run and delays the next attempt.
                WOptionsSettings.LastCleanupTime = DateTime.UtcNow;

                string cleanupToolPath;
                string cleanupArgs;
                ParseSxsToolString(installedProd.CleanupString, out cleanupToolPath, out cleanupArgs);

                Log.Info($"run '{cleanupToolPath}' with args: '{cleanupArgs}', no waiting");
                IWorkProcess wp = WorkProcess.StartWithArguments(cleanupToolPath, cleanupArgs);
                Log.Verbose($"process id: {wp?.Id}, session id: {wp?.SessionId}");
                // When no process is returned the result stays -10000.
                if (wp != null)
                    ret = (int)WErrorConstants.ERROR_SUCCESS;
            }
            catch (Exception ex)
            {
                Log.PublishException(ExceptionType.Errors, ex);

                ret = -10002;
            }

            Log.Debug($"return: {ret}");
            return ret;
        }

        // public
        public override int SilentRepair(LocalUpdateInfoProduct infoProd, LocalUpdateIniProduct iniProd)
        {
            if (infoProd == null) { throw new ArgumentNullException("infoProd"); }
            if (iniProd == null) { throw new ArgumentNullException("iniProd"); }

            Log.Debug($"silently repair product '{infoProd.Id}'");

            // Repair blocks until the repair tool exits and returns its exit code, with the same
            // negative codes as Uninstall.
            int ret = -10000;

            try
            {
                // query installed product, resulted product must be a match by expected display name
                AutoUpdateSxsProduct installedProd = GetInstalledProduct(iniProd) as AutoUpdateSxsProduct;
                if (installedProd == null)
                {
                    Log.Error($"failed to repair product '{infoProd.Id}', reason: cannot find installed product in the registry");
                    return -10001;
                }

                string repairToolPath;
                string repairArgs;
                ParseSxsToolString(installedProd.RepairString, out repairToolPath, out repairArgs);

                // A missing repair executable returns -10000, the same value as a failed start.
                if (!WorkFile.Exists(repairToolPath))
                {
                    Log.Error($"failed to repair product '{infoProd.Id}', reason: cannot access repair tool");
                    return -10000;
                }

                Log.Debug($"run '{repairToolPath}' with args: '{repairArgs}'");
                IWorkProcess wp = WorkProcess.StartWithArguments(repairToolPath, repairArgs);
                if (wp != null)
                {
                    if (!wp.HasExited)
                    {
                        wp.WaitForExit();
                    }

                    ret = wp.ExitCode;
                    // 3010 is ERROR_SUCCESS_REBOOT_REQUIRED
                    if (ret == (int)WErrorConstants.ERROR_SUCCESS_REBOOT_REQUIRED)
                    {
                        // we don't support rebooting for repairs
                        // ignore
                        Log.Warn("reboot request ignored, reason: not supported by silent repair");
                        // Reboot-required is folded into 0, so callers never see 3010 from a
                        // repair and no restart is requested.
                        ret = (int)WErrorConstants.ERROR_SUCCESS;
                    }

                    if (ret == (int)WErrorConstants.ERROR_SUCCESS)
                    {
                        Log.Info($"successfully repaired product '{infoProd.Id}'");
                    }
                    else
                    {
                        Log.Error($"failed to repair product '{infoProd.Id}', error code: {ret}");
                    }
                }
            }
            catch (Exception ex)
            {
                Log.PublishException(ExceptionType.Errors, ex);

                ret = -10002;
            }

            Log.Debug($"return: {ret}");
            return ret;
        }
        #endregion
    }
}
