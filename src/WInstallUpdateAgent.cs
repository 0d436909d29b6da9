/*
 * Extends the update check with a full install pass: Run calls InstallUpdates only after
 * CheckUpdate succeeds. InstallUpdates works in three phases over the selected channel. It picks
 * the products that need installing, downloads and verifies each package, then installs the
 * packages that downloaded. Before installing, it may roll back the installed version, unzip the
 * package and install prerequisites. Pre and Post hooks around the download and install phases
 * send toast notifications, stop and restart the weldaVoStayExec process and may show an error
 * box. The hooks share the ToastNotificationActivated and InstallAndRepairFailed properties.
 * Results are written back into the channel's product objects and persisted through
 * UpdateConfigure.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace weldaVo.Work.Tools
{
    public class WInstallUpdateAgent : WCheckUpdateAgent
    {
        /// <summary>
        /// Set by InstallUpdates before each Pre hook; true when any product in the current phase
        /// is an unattended install or uses the Sxs installer type.
        /// </summary>
        protected bool ToastNotificationActivated { get; set; }

        /// <summary>
        /// Reset to false before the install phase; when it is true at PostUpdatesInstall, the
        /// ContactAdmin toast takes precedence over the other toasts.
        /// </summary>
        protected bool InstallAndRepairFailed { get; set; }

        public override bool Run()
        {
            if (!CheckUpdate())
            {
                Log.Warn("abort, reason: checking update failed");
                return false;
            }

            return InstallUpdates();
        }

        /// <summary>
        /// Always true here, so PreUpdatesInstall invokes the installing notifier.
        /// </summary>
        protected override bool ShouldNotifyWorkAgentUpdateInProgress()
        {
            return true;
        }

        /// <summary>
        /// Returns false when no product is selected, when no download succeeds, or when every
        /// attempted install fails. Otherwise it returns UpdateConfigure.Persist(), so a run in
        /// which some installs failed still persists the ones that succeeded.
        /// </summary>
        protected virtual bool InstallUpdates()
        {
            var productsToUpdate = new List<Tuple<LocalUpdateInfoProduct, LocalUpdateIniProduct>>();

            var toastNotificationActivated = false;

            var channel = UpdateConfigure.GetSelectedChannel();
            foreach (var infoProd in channel.Products)
            {
                // Each channel product is matched to its update.ini entry by id; a product with no
                // entry is skipped.
                var iniProd = UpdateConfigure.GetProductInChannel(this.SelectedChannel, infoProd.Id);
                if (iniProd == null)
                {
                    Log.Warn("skip updating product '" + infoProd.Id + "', reason: update.ini does not contain the product");
                    continue;
                }
                if (ShouldInstallProduct(infoProd, iniProd, channel))
                {
                    Log.Debug(string.Format("found product to update: {0}, installer: {1}", infoProd.Description, iniProd.InstallerTypeObject));
                    productsToUpdate.Add(new Tuple<LocalUpdateInfoProduct, LocalUpdateIniProduct>(infoProd, iniProd));
                    if (ShouldActivateToastNotification(iniProd))
                    {
                        // The download-phase toast flag covers every selected product.
                        toastNotificationActivated = true;
                    }
                }
            }
            if (!productsToUpdate.Any())
            {
                Log.Warn("abort installing updates, reason: there is no product found to update");
                return false;
            }

            ToastNotificationActivated = toastNotificationActivated;
            PreUpdatesDownload();

            var anyErrorOccurred = false;
            // Reset so that the install-phase flag covers only products whose download succeeded.
            // For example, if the only unattended product fails to download, the install toasts
            // are not shown.
            toastNotificationActivated = false;
            var installPackagesToInstall = new List<Tuple<LocalUpdateInfoProduct, LocalUpdateIniProduct, string>>();
            foreach (var prodPair in productsToUpdate)
            {
                var infoProd = prodPair.Item1;
                // Marked not up to date before downloading, so a failed download leaves it false.
                infoProd.UpdateToDate = false;
                var iniProd = prodPair.Item2;
                var installPackageFilePath = Path.Combine(WEnvironment.GetFolderPath(WEnvironment.SpecialFolder.UpdateDownloads), iniProd.ExecutableName);
                if (DownloadAndVerify(iniProd.BaseDownloadUrl, iniProd.ExecutableName, installPackageFilePath, iniProd.Checksum))
                {
                    installPackagesToInstall.Add(new Tuple<LocalUpdateInfoProduct, LocalUpdateIniProduct, string>(infoProd, iniProd, installPackageFilePath));
                    if (ShouldActivateToastNotification(iniProd))
                    {
                        toastNotificationActivated = true;
                    }
                }
                else
                {
                    Log.Error("skipped updating product '" + infoProd.Id + "', reason: download failed");
                    anyErrorOccurred = true;
                }
            }

            // Called before the empty check, so the failed-download toast is sent even when
            // nothing is left to install.
            PostUpdatesDownload(anyErrorOccurred);

            if (!installPackagesToInstall.Any())
            {
                Log.Error("abort installing updates, reason: there is no update downloaded");
                return false;
            }

            ToastNotificationActivated = toastNotificationActivated;
            PreUpdatesInstall();

            anyErrorOccurred = false;
            this.InstallAndRepairFailed = false;
            var noUpdateInstalled = true;
            foreach (var param in installPackagesToInstall)
            {
                var infoProd = param.Item1;
                var iniProd = param.Item2;
                var installPackageFilePath = param.Item3;
                // Captured before InstallProduct because a rollback sets Installed to false;
                // comparing the value before and after tells a plain replacement from a rollback
                // followed by an install.
                var installedBefore = infoProd.Installed;
                if (InstallProduct(infoProd, iniProd, installPackageFilePath))
                {
                    if (installedBefore)
                    {
                        if (infoProd.Installed)
                        {
                            Log.Debug(string.Format("no rollback, just replaced product '{0}', old: {1} ({2}), new: {3} ({4})", infoProd.Id, infoProd.InstalledVersionObject, infoProd.InstalledInstallerTypeObject, infoProd.RolloutVersionObject, infoProd.RolloutInstallerTypeObject));
                        }
                        else
                        {
                            Log.Debug(string.Format("rolled back and then installed product '{0}', old: {1} ({2}), new: {3}, ({4})", infoProd.Id, infoProd.InstalledVersionObject, infoProd.InstalledInstallerTypeObject, infoProd.RolloutVersionObject, infoProd.RolloutInstallerTypeObject));
                        }
                    }
                    else
                    {
                        Log.Debug(string.Format("installed new product '{0}', {1} ({2})", infoProd.Id, infoProd.RolloutVersionObject, infoProd.RolloutInstallerTypeObject));
                    }

                    // The rollout version is recorded as installed, so the next check treats the
                    // product as current.
                    infoProd.Installed = true;
                    infoProd.UpdateToDate = true;
                    infoProd.Updated = true;
                    infoProd.InstalledVersionObject = infoProd.RolloutVersionObject;
                    infoProd.InstalledInstallerTypeObject = infoProd.RolloutInstallerTypeObject;

                    noUpdateInstalled = false;
                }
                else
                {
                    anyErrorOccurred = true;
                }
            }

            // Runs even when every install failed, so the weldaVoStayExec process stopped in
            // PreUpdatesInstall is restarted.
            PostUpdatesInstall(anyErrorOccurred);

            if (anyErrorOccurred && noUpdateInstalled)
            {
                Log.Error("abort installing updates, reason: there is no update installed");
                return false;
            }

            return UpdateConfigure.Persist();
        }

        private bool ShouldActivateToastNotification(LocalUpdateIniProduct iniProd)
        {
            return iniProd.UnattendedInstall || EInstallerType.Sxs == iniProd.InstallerTypeObject;
        }

        protected virtual void StopStayExec()
        {
            Log.Info("stop weldaVoStayExec if running");
            StopProcesses("weldaVoStayExec");
        }

        protected virtual void StartStayExec()
        {
            try
            {
                // Starts weldaVoStayExec only when no process of that name is running; a null
                // result from GetProcessesByName counts as none running.
                if (WorkProcess.GetProcessesByName("weldaVoStayExec")?.Any() != true)
                {
                    var process = WorkProcess.Start(Path.Combine(WEnvironment.GetFolderPath(WEnvironment.SpecialFolder.AgentServicesBits), "weldaVoStayExec.exe"));
                    if (process != null)
                    {
                        Log.Info(string.Format("started {0}, process id: {1}", "weldaVoStayExec", process.Id));
                    }
                    else
                    {
                        Log.Error("failed to start weldaVoStayExec");
                    }
                }
            }
            catch (Exception ex)
            {
                Log.PublishException(ExceptionType.Errors, ex, "failed to start weldaVoStayExec");
            }
        }

        /// <summary>
        /// The checks run in order. An installed product is chosen only when it is not up to date,
        /// and an uninstalled product with no bitness is always chosen. Otherwise it is skipped
        /// when the product with the other bitness is installed, and chosen only when its bitness
        /// matches CheckOfficeBitness. Any exception yields false.
        /// </summary>
        protected virtual bool ShouldInstallProduct(LocalUpdateInfoProduct prodInChannel, LocalUpdateIniProduct iniProd, LocalUpdateInfoChannel prodChannel)
        {
            try
            {
                if (prodInChannel.Installed)
                {
                    return !prodInChannel.UpdateToDate;
                }

                var productBitness = iniProd.Bitness;
                if (string.IsNullOrEmpty(productBitness))
                {
                    return true;
                }
                var otherBitness = productBitness.Equals("x86", StringComparison.OrdinalIgnoreCase) ? "x64" : "x86";
                // The other-bitness id swaps the bitness text inside the id: Id "addin-x86" with
                // Bitness "x86" gives "addin-x64". Any bitness other than x86 maps to x86.
                var otherBitnessProductId = prodInChannel.Id.Replace(productBitness, otherBitness);
                if (prodChannel.Products.FirstOrDefault(s => s.Id.Equals(otherBitnessProductId, StringComparison.OrdinalIgnoreCase))?.Installed == true)
                {
                    return false;
                }

                return productBitness.Equals(CheckOfficeBitness(), StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception ex)
            {
                Log.PublishException(ExceptionType.Errors, ex, "");
            }
            return false;
        }

        protected virtual bool InstallProduct(LocalUpdateInfoProduct infoProd, LocalUpdateIniProduct iniProd, string installPackageFilePath)
        {
            var installerAgent = CreateInstallerAgent(iniProd);

            // The rollback, which uninstalls the current version, runs before unzipping and
            // prerequisites, so a later failure in this method leaves the product uninstalled.
            if (ShouldRollbackProduct(infoProd, iniProd))
            {
                if (!RollbackProduct(installerAgent, infoProd, iniProd))
                {
                    Log.Error("abort, reason: failed to rollback installed product '" + infoProd.Id + "'");
                    return false;
                }
            }
            if (Path.GetExtension(installPackageFilePath).Equals(".zip", StringComparison.OrdinalIgnoreCase))
            {
                // The folder is named "<ProductGuid1>-<Bitness>" when a GUID is set; otherwise it
                // is the package name without its extension, so "pkg.zip" unzips to "pkg".
                var unzipFolderName = string.IsNullOrEmpty(iniProd.ProductGuid1) ? Path.GetFileNameWithoutExtension(installPackageFilePath) : iniProd.ProductGuid1 + "-" + iniProd.Bitness;
                // On success, installPackageFilePath points at the extracted installer.
                if (!UnzipInstallPackage(unzipFolderName, iniProd.InstallerTypeObject, iniProd.ExecutableName, ref installPackageFilePath))
                {
                    return false;
                }
            }

            // Runs after the rollback; InstallProductPrerequisites returns early while Installed
            // is still true, so a replacement without rollback skips prerequisites.
            if (!InstallProductPrerequisites(infoProd))
            {
                Log.Error("abort, reason: failed to install all prerequisites");
                return false;
            }

            Log.Debug("install product '" + infoProd.Id + "', version '" + iniProd.RolloutVersion + "'");

            var returnCode = installerAgent.Install(infoProd, iniProd, installPackageFilePath);

            // A reboot-required code counts as success but also sets RebootNeeded.
            if ((int)WErrorConstants.ERROR_SUCCESS_REBOOT_REQUIRED == returnCode)
            {
                this.RebootNeeded = true;
            }

            return returnCode == (int)WErrorConstants.ERROR_SUCCESS || returnCode == (int)WErrorConstants.ERROR_SUCCESS_REBOOT_REQUIRED;
        }

        protected virtual bool ShouldRollbackProduct(LocalUpdateInfoProduct infoProd, LocalUpdateIniProduct iniProd)
        {
            // A rollback needs an installed product with rollback enabled, and is skipped for an
            // unattended install whose rollout installer type is Sxs.
            return infoProd.Installed && iniProd.EnableRollback &&
                (!iniProd.UnattendedInstall || EInstallerType.Sxs != infoProd.RolloutInstallerTypeObject);
        }

        protected virtual bool RollbackProduct(IAutoUpdateInstallerAgent agent, LocalUpdateInfoProduct infoProd, LocalUpdateIniProduct iniProd)
        {
            Log.Info(string.Format("rollback product '{0}', installed version: {1}, rollout version: {2}", infoProd.Id, infoProd.InstalledVersionObject, infoProd.RolloutVersionObject));

            var retryWithCompatibleInstaller = false;

            var returnCode = agent.Uninstall(infoProd, iniProd, ref retryWithCompatibleInstaller);
            // When the first agent returns -10001 and sets the retry flag, one more uninstall runs
            // through a compatible agent for the same installer type. If the factory returns null,
            // -10001 stands and the rollback fails.
            if (-10001 == returnCode && retryWithCompatibleInstaller)
            {
                var compatibleAgent = AutoUpdateInstallerAgentFactory.CreateCompatible(iniProd.InstallerTypeObject);
                if (compatibleAgent != null)
                {
                    returnCode = compatibleAgent.Uninstall(infoProd, iniProd, ref retryWithCompatibleInstaller);
                }
            }

            // Both success codes fall through to mark the product uninstalled; InstallUpdates
            // reads that Installed value afterwards to log a rollback followed by an install.
            if ((int)WErrorConstants.ERROR_SUCCESS_REBOOT_REQUIRED == returnCode)
            {
                this.RebootNeeded = true;
            }
            else if ((int)WErrorConstants.ERROR_SUCCESS != returnCode)
            {
                Log.Error("failed to rollback product '" + infoProd.Id + "'");
                return false;
            }

            // just to be safe enough at the caller.
            infoProd.Installed = false;
            infoProd.UpdateToDate = true;

            return true;
        }

        protected virtual IAutoUpdateInstallerAgent CreateInstallerAgent(LocalUpdateIniProduct iniProd)
        {
            return AutoUpdateInstallerAgentFactory.Create(iniProd.InstallerTypeObject);
        }

        protected bool UnzipInstallPackage(string unzipFolderName, EInstallerType eInstallerType, string executableName, ref string installPackageFilePath)
        {
            Log.Debug("unzip downloaded product package to '" + unzipFolderName + "'");
            try
            {
                var unzipPath = Path.Combine(WEnvironment.GetFolderPath(WEnvironment.SpecialFolder.UpdateDownloads), unzipFolderName);
                // Any earlier extraction folder is deleted first, so stale files do not mix with
                // the new package.
                if (WorkDirectory.Exists(unzipPath))
                {
                    WorkDirectory.Delete(unzipPath, true);
                }

                WorkZipFile.ExtractToDirectory(installPackageFilePath, unzipPath);

                // The zip is deleted only when the target folder exists after extraction.
                if (WorkDirectory.Exists(unzipPath))
                {
                    Log.Debug("remove downloaded install package after unzip");
                    WorkFile.TryDelete(installPackageFilePath);
                }
                else
                {
                    Log.Warn("abort, reason: cannot unzip to " + unzipPath);
                    return false;
                }

                // Sets the installer expected in the folder. Isexe uses setup.exe, and Msi uses
                // the executable name with a .msi extension, so "prod.zip" gives "prod.msi". Other
                // types use the executable name unchanged.
                switch (eInstallerType)
                {
                    case EInstallerType.Isexe:
                        installPackageFilePath = Path.Combine(unzipPath, "setup.exe");
                        break;
                    case EInstallerType.Msi:
                        installPackageFilePath = Path.Combine(unzipPath, Path.GetFileNameWithoutExtension(executableName) + ".msi");
                        break;
                    default:
                        installPackageFilePath = Path.Combine(unzipPath, executableName);
                        break;
                }

                if (!WorkFile.Exists(installPackageFilePath))
                {
                    Log.Error("abort, reason: missing install package file '" + installPackageFilePath + "'");
                    return false;
                }
            }
            catch (Exception ex)
            {
                // Any extraction or file error is published and turned into a false return.
                Log.PublishException(ExceptionType.Errors, ex, "unzip product package file");
                return false;
            }
            return true;
        }

        protected bool InstallProductPrerequisites(LocalUpdateInfoProduct infoProd)
        {
            // Prerequisites are installed only for products that are not installed yet.
            if (infoProd.Installed)
            {
                return true;
            }

            var prerequisites = UpdateConfigure.GetPrerequisites(infoProd.Id);
            if (prerequisites?.Any() != true)
            {
                return true;
            }

            var have_error = false;
            // One prerequisite agent handles every item; items it reports as installed are skipped
            // without a download.
            var installerAgent = AutoUpdateInstallerAgentFactory.CreatePrerequisite();
            foreach (var item in prerequisites)
            {
                if (installerAgent.IsInstalled(item))
                {
                    continue;
                }
                var installPackageFilePath = Path.Combine(WEnvironment.GetFolderPath(WEnvironment.SpecialFolder.UpdateDownloads), item.ExecutableName);
                if (!DownloadAndVerify(item.BaseDownloadUrl, item.ExecutableName, installPackageFilePath, item.Checksum))
                {
                    Log.Error("skipped installing prerequisite '" + item.Id + "'");
                    have_error = true;
                    // A failed item makes the result false, but the loop continues with the
                    // remaining prerequisites.
                    continue;
                }
                if (Path.GetExtension(installPackageFilePath).Equals(".zip", StringComparison.OrdinalIgnoreCase))
                {
                    var unzipFolderName = Path.GetFileNameWithoutExtension(installPackageFilePath);
                    if (!UnzipInstallPackage(unzipFolderName, item.InstallerTypeObject, item.ExecutableName, ref installPackageFilePath))
                    {
                        Log.Error("skipped installing prerequisite '" + item.Id + "', reason: cannot unzip the package");
                        have_error = true;
                        continue;
                    }
                }

                Log.Debug("install prerequisite '" + item.Id + "'");
                var returnCode = installerAgent.Install(item, installPackageFilePath);

                if ((int)WErrorConstants.ERROR_SUCCESS_REBOOT_REQUIRED == returnCode)
                {
                    this.RebootNeeded = true;
                }
                else if ((int)WErrorConstants.ERROR_SUCCESS != returnCode)
                {
                    have_error = true;
                }
            }

            return !have_error;
        }

        protected virtual void PreUpdatesDownload()
        {
            if (ToastNotificationActivated)
            {
                ToastNotifier.Instance.Notify(EToastMessageId.Downloading);
            }
        }

        protected virtual void PostUpdatesDownload(bool errorOccurred)
        {
            // The failure toast uses the download-phase flag and is sent only when a download
            // failed.
            if (ToastNotificationActivated && errorOccurred)
            {
                ToastNotifier.Instance.Notify(EToastMessageId.DownloadFailed);
            }
        }

        /// <summary>
        /// Notifies first, then stops weldaVoStayExec before installing. PostUpdatesInstall starts
        /// it again whatever the outcome.
        /// </summary>
        protected virtual void PreUpdatesInstall()
        {
            if (ToastNotificationActivated)
            {
                ToastNotifier.Instance.Notify(EToastMessageId.Installing);
            }

            if (ShouldNotifyWorkAgentUpdateInProgress())
            {
                WorkAgentNotifierFactory.CreateInstallingNotifier().Invoke(this);
            }

            StopStayExec();
        }

        protected virtual void PostUpdatesInstall(bool errorOccurred)
        {
            // The message box is shown after any install error when WDW is not installed, whatever
            // the toast settings.
            if (errorOccurred && !IsWorkDesktopForWindowsInstalled())
            {
                var message = LocalizableStringHandler.Get("TITLE_WELDAVO_UPDATE");
                Log.Info("WDW is not installed, prompt the user with message: " + message);
                
                WorkMessageBox.Show(LocalizableStringHandler.Get("ERROR_UPDATE_FAILURE"), message, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }

            StartStayExec();

            if (ToastNotificationActivated)
            {
                // Toast order: ContactAdmin when InstallAndRepairFailed, otherwise InstallFailed
                // on any error, otherwise Installed.
                if (InstallAndRepairFailed)
                {
                    ToastNotifier.Instance.Notify(EToastMessageId.ContactAdmin);
                }
                else if (errorOccurred)
                {
                    ToastNotifier.Instance.Notify(EToastMessageId.InstallFailed);
                }
                else
                {
                    ToastNotifier.Instance.Notify(EToastMessageId.Installed);
                }
            }
        }
    }
}
