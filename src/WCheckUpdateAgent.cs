/*
 * Runs an update check and then answers whether the updater must bootstrap, auto-download or
 * install unattended. Run calls CheckUpdate, which builds UpdateConfigure, resolves
 * SelectedChannel, compares each product's rollout version with the installed one and stores the
 * result; Run then persists it and attempts a phone-home call. The three query methods read only
 * that shared state. Each one throws InvalidOperationException when no check has set
 * UpdateConfigure, except that the two download queries return false earlier when auto-download is
 * off.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace weldaVo.Work.Tools
{
    public class WCheckUpdateAgent : WUpdateAgent
    {
        #region Public methods

        /// <summary>
        /// Returns false at the first failing step, either the check itself or Persist. Once both
        /// succeed it returns true even if phoning home fails, because PhoneHome logs and swallows
        /// its exceptions.
        /// </summary>
        public override bool Run()
        {
            if (CheckUpdate() == false)
            {
                Log.Warn("abort, reason: checking update failed");
                return false;
            }

            if (UpdateConfigure.Persist() == false)
            {
                Log.Warn("abort, reason: cannot write to updateinfo.json");
                return false;
            }
            
            PhoneHome();
            return true;
        }

        private void PhoneHome()
        {
            try
            {
                // The gate decides whether the call is made at all. Exceptions from the gate or
                // from the REST call are logged as warnings and never reach Run.
                if (WDiagnostics.GateKeeper.ShouldProceedToPhoneHome())
                    new WRestPhoneHome { UserRole = WEnvironment.UserRole }.Get(UpdateConfigure);
                else
                    Log.Warn("skipped phone home, reason: running condition is not met");
            }
            catch (Exception ex)
            {
                Log.PublishException(ExceptionType.Warnings, ex, "phone home failed");
            }
        }

        /// <summary>
        /// Returns true in three cases: the due date has passed and an update is forced, every
        /// product in the channel is missing, or some missing product has no installed counterpart
        /// of the other bitness. Otherwise it returns false.
        /// </summary>
        public override bool IsBootstrapNeeded()
        {
            if (UpdateConfigure == null)
                throw new InvalidOperationException("missing update checking prior the call");

            LocalUpdateInfoChannel channel = UpdateConfigure.GetSelectedChannel();
            // Comparing with true folds three cases into one throw: no selected channel, a null
            // Products array and an empty one.
            if (true != channel?.Products?.Any())
                throw new InvalidOperationException("missing selected channel or not product in selected channel");

            // This branch runs only when a due date is set and lies before the current UTC time.
            // If it does not force an update, control falls through to the install checks below.
            if (channel.UtcUpdateDueDateObject != null && channel.UtcUpdateDueDateObject.Value < DateTime.UtcNow)
            {
                Log.Info(string.Format("update overdue in channel '{0}', due date: {1:yyyy-MM-dd HH:mm}"
                    , channel.Id, channel.UtcUpdateDueDateObject.Value));

                // verify update overdue
                bool forceToUpdate = false;
                bool hasValidProduct = false;

                // Products are scanned in array order, and a product matching the PriorTo109 check
                // ends the scan and clears forceToUpdate. For example, with A installed and
                // outdated followed by B matching that check, the result is no forced update.
                // hasValidProduct keeps any value it already had.
                foreach (var product in channel.Products)
                {
                    if (hasValidProduct == false && WdwHandler.IsWorkDesktopForWindowsInstalled(product))
                    {
                        hasValidProduct = true;
                    }
                    // 10.7.1, don't support manually update
                    if (WdwHandler.IsInstalledWorkDesktopForWindowsPriorTo109(product))
                    {
                        // Ignore update overdue if WD is prior to 10.9
                        Log.Info("ignore update overdue, reason: installed '" + product.Id + "' version is prior to 10.9");
                        forceToUpdate = false;
                        break;
                    }

                    // Add rules to force update
                    // 1. products installed
                    // 2. update overdue
                    if (product.Installed == true && product.UpdateToDate == false)
                    {
                        Log.Info("found update overdue product '" + product.Id + "'");
                        forceToUpdate = true;
                    }
                }

                if (hasValidProduct == true && forceToUpdate == true)
                {
                    Log.Info("force update.");
                    return true;
                }
            }

            // 1. check all products not installed
            var productsDontExist = new List<LocalUpdateInfoProduct>();
            foreach (var product in channel.Products)
            {
                if (product.Installed == false)
                {
                    productsDontExist.Add(product);
                }
            }

            // When every product reports Installed as false, a bootstrap is needed outright.
            if (productsDontExist.Count == channel.Products.Length)
            {
                Log.Debug("all products in channel '" + channel.Id + "' are not installed");
                return true;
            }

            // 2. check diff 
            foreach (var item in productsDontExist)
            {
                // Every missing product must also be listed in the update.ini data for the
                // channel. An absent entry throws instead of counting as missing.
                LocalUpdateIniProduct iniProd = UpdateConfigure.GetProductInChannel(SelectedChannel, item.Id);
                if (iniProd == null)
                    throw new InvalidOperationException("update.ini does not contain product '" + item.Id + "'");

                var bitness = iniProd.Bitness;
                if (string.IsNullOrEmpty(bitness))
                {
                    Log.Debug("product '" + item.Id + "' in channel '" + channel.Id + "' is not installed");
                    return true;
                }
                else
                {
                    // try to check another bitness product
                    var otherBitness = bitness.Equals("x86", StringComparison.OrdinalIgnoreCase) ? "x64" : "x86";
                    // The counterpart ID swaps the bitness text inside the ID: a missing
                    // "Tool-x86" with Bitness "x86" is covered if "Tool-x64" is installed. Any
                    // bitness other than x86 maps to x86. Replace is case-sensitive, while the
                    // lookup below ignores case.
                    var prodId = item.Id.Replace(bitness, otherBitness);
                    var installedProd = channel.Products.FirstOrDefault(s => s.Id.Equals(prodId, StringComparison.OrdinalIgnoreCase));
                    // If no counterpart exists, or it is not installed, the product is treated as
                    // missing. The method reaches false only when every missing product has an
                    // installed counterpart.
                    if (installedProd?.Installed != true)
                    {
                        Log.Debug("product '" + item.Id + "' in channel '" + channel.Id + "' is not installed");
                        return true;
                    }
                }
            }

            // default, all products are installed
            return false;
        }

        /// <summary>
        /// The option is read before the precondition, so with auto-download off this returns false
        /// even if no check has run.
        /// </summary>
        public override bool IsAutoDownloadNeeded() 
        {
            if (!WOptionsSettings.AutoDownloadAndInstall)
                return false;

            if (UpdateConfigure == null)
                throw new InvalidOperationException("missing update checking prior the call");

            LocalUpdateInfoProduct[] prodsInChannel = UpdateConfigure.GetProductsInSelectedChannel();
            if (true != prodsInChannel?.Any())
                throw new InvalidOperationException("no product in selected channel");

            // download when any product isn't up-to-date
            var outdatedProd = prodsInChannel.FirstOrDefault(s => s.UpdateToDate == false);
            return outdatedProd != null ? true : false;
        }

        /// <summary>
        /// Keeps the same order as IsAutoDownloadNeeded. It returns true only for an installed,
        /// outdated product whose update.ini entry sets UnattendedInstall, together with a product
        /// that passes the WdwHandler installed check.
        /// </summary>
        public override bool IsUnattendedUpdateNeeded() 
        {
            if (WOptionsSettings.AutoDownloadAndInstall == false)
            {
                Log.Debug("user disabled option 'auto download and install'");
                return false;
            }

            if (UpdateConfigure == null)
                throw new InvalidOperationException("missing update checking prior the call");

            LocalUpdateInfoProduct[] prodsInChannel = UpdateConfigure.GetProductsInSelectedChannel();
            if (true != prodsInChannel?.Any())
                throw new InvalidOperationException("no product in selected channel");

            // it needs to upgrade, only if any product update isn't local-to-date && UnattendedInstall is true
            bool needToUpdate = false;
            bool hasValidProduct = false;
            // As in the overdue scan, a product matching the PriorTo109 check ends the loop and
            // clears needToUpdate. This vetoes an unattended update for the whole channel,
            // whatever earlier products found.
            foreach (var item in prodsInChannel)
            {
                if (hasValidProduct == false && WdwHandler.IsWorkDesktopForWindowsInstalled(item))
                {
                    hasValidProduct = true;
                }
                // "10.7.1, don't support manually update"
                if (WdwHandler.IsInstalledWorkDesktopForWindowsPriorTo109(item))
                {
                    Log.Info("abort unattended update checking, reason: installed '" + item.Id + "' version is prior to 10.9");
                    needToUpdate = false;
                    break;
                }

                if (item.Installed == true && item.UpdateToDate == false)
                {
                    var iniProd = UpdateConfigure.GetProductInChannel(SelectedChannel, item.Id);
                    // A missing ini entry counts as not unattended and does not throw.
                    if (iniProd?.UnattendedInstall == true)
                    {
                        Log.Debug("found unattended update-able product '" + item.Id + "'");
                        needToUpdate = true;
                    }
                }
            }
            return hasValidProduct == true && needToUpdate == true ? true : false;
        }

        /// <summary>
        /// Replaces UpdateConfigure on every call. Returns false when the server configuration
        /// cannot be loaded. Exceptions from the channel scan, such as an empty channel or an
        /// unparsable rollout version, propagate to the caller.
        /// </summary>
        protected virtual bool CheckUpdate()
        {
            UpdateConfigure = AutoUpdateConfigure.CreateInstance();
            if (UpdateConfigure.Initialize() == false)
            {
                Log.Error("abort, reason: failed to load configuration from server");
                return false;
            }

            // get user-selected channel
            // since 10.3, the selected update channel is retrieved from LOCAL_MACHINE firstly
            SelectedChannel = WOptionsSettings.UserSelectedUpdateChannel;
            Log.Debug("user selected channel: '" + SelectedChannel + "'");
            // An empty choice, or one naming a channel absent from the loaded configuration, falls
            // back to DefaultChannel. The resolved name is then written to the per-user setting.
            if (string.IsNullOrEmpty(SelectedChannel) || UpdateConfigure.ContainsChannel(SelectedChannel) == false)
            {
                SelectedChannel = UpdateConfigure.DefaultChannel;
                Log.Debug("user selected channel does not exist, use default channel '" + SelectedChannel + "'");
            }
            WOptionsSettings.SelectedUpdateChannel = SelectedChannel;

            var prodsInChannel = CheckUpdateInChannel(SelectedChannel, UpdateConfigure);

            // save to updateinfo.json
            return UpdateConfigure.Update(SelectedChannel, prodsInChannel);
        }

        /// <summary>
        /// Builds one entry per update.ini product of the channel, in update.ini order. Each entry
        /// holds the rollout version and installer type and, when an installation is found, the
        /// installed version, its installer type and the up-to-date verdict.
        /// </summary>
        private LocalUpdateInfoProduct[] CheckUpdateInChannel(string selectedChannel, IAutoUpdateConfigure updateCfg)
        {
            Log.Debug("check product update in channel '" + selectedChannel + "'");

            // check user-selected channel exists or not
            LocalUpdateIniProduct[]? prodsInSelectedChannel = updateCfg.GetProductsInChannel(selectedChannel);
            if (true != prodsInSelectedChannel?.Any())
                throw new InvalidOperationException("selected channel '" + selectedChannel + "' does not exist in update.ini");

            var prodsInfo = new List<LocalUpdateInfoProduct>();
            foreach (LocalUpdateIniProduct iniProd in prodsInSelectedChannel)
            {
                // Version.Parse throws on a malformed RolloutVersion, which aborts the whole
                // check.
                Version rolloutVer = Version.Parse(iniProd.RolloutVersion);
                var prodInfo = new LocalUpdateInfoProduct
                {
                    Id = iniProd.ProductId,
                    Description = string.Format("{0} {1}", iniProd.ProductId, rolloutVer),
                    RolloutVersionObject = rolloutVer,
                    RolloutInstallerTypeObject = iniProd.InstallerTypeObject
                };

                // check product is installed or not
                var installedVersionAndType = GetInstalledProductVersion(iniProd);
                if (installedVersionAndType != null)
                {
                    prodInfo.Installed = true;
                    prodInfo.InstalledVersionObject = installedVersionAndType.Item1;
                    prodInfo.InstalledInstallerTypeObject = installedVersionAndType.Item2;

                    // With EnableRollback any difference counts as outdated, so rollout 2.1
                    // against installed 2.3 sets UpdateToDate to false. Without it only a newer
                    // rollout counts, so the same pair leaves UpdateToDate untouched.
                    if ((iniProd.EnableRollback && rolloutVer != prodInfo.InstalledVersionObject) ||
                        (!iniProd.EnableRollback && rolloutVer > prodInfo.InstalledVersionObject))
                    {
                        // not up-to-date
                        prodInfo.UpdateToDate = false;
                    }
                }

                Log.Info("product: " + WRestJsonConvert.ToJsonString(prodInfo));
                prodsInfo.Add(prodInfo);
            }

            return prodsInfo.ToArray();
        }

        /// <summary>
        /// Asks the agent for the rollout installer type first and then the compatible-type agent.
        /// It returns null when neither finds the product. Otherwise it pairs the found version
        /// with the InstallerType of the agent that found it.
        /// </summary>
        private Tuple<Version, EInstallerType>? GetInstalledProductVersion(LocalUpdateIniProduct iniProd)
        {
            IAutoUpdateInstallerAgent agent = AutoUpdateInstallerAgentFactory.Create(iniProd.InstallerTypeObject);

            // 1. check rollout installed versions and installer
            AutoUpdateProduct? localProdInfo = agent.GetInstalledProduct(iniProd);

            // 2. check compatible installed versions and installer if not found
            if (localProdInfo == null)
            {
                // CreateCompatible may return null. The null-conditional call then leaves
                // localProdInfo null, and the product is reported as not installed.
                agent = AutoUpdateInstallerAgentFactory.CreateCompatible(iniProd.InstallerTypeObject);
                localProdInfo = agent?.GetInstalledProduct(iniProd);
                if (localProdInfo == null)
                {
                    Log.Debug("product '" + iniProd.ProductId + "' is not installed");
                    return null;
                }
            }

            Log.Debug(string.Format("found installed product '{0}' - version: {1}, installer: {2}"
                , iniProd.ProductId, localProdInfo?.VersionObject, agent?.InstallerType));

            return new Tuple<Version, EInstallerType>(localProdInfo.VersionObject, agent.InstallerType);
        }
        #endregion
    }
}
