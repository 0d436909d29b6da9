/*
 * Runs the unattended update pass: it reloads the configuration, installs products flagged for
 * unattended install, then pre-downloads packages for products that still need an attended
 * install. It narrows the base install rules to unattended, rollback-compatible products and turns
 * rollback into a no-op. When a side-by-side install fails, it may try a silent repair. Repairs
 * are rate-limited per product and installed version through a current-user registry value holding
 * "version|UTC timestamp".
 */
using System;
using System.IO;

namespace weldaVo.Work.Tools
{
	public class WUnattendedUpdateAgent : WInstallUpdateAgent
	{
		/// <summary>
		/// 720 minutes gives a 12-hour wait between failed repair attempts on the same installed
		/// version.
		/// </summary>
		private const int REPAIR_THRESHOLD_IN_MINUTES = 720;

		private const string REPAIR_ATTEMPT_REG_KEY = "Software\\weldaVo\\AgentServices\\AutoUpdate\\Repair";

		public override bool Run()
		{
			if (!Reload())
				return false;

			if (!InstallUpdates())
				return false;

			return DownloadAttendedUpdates();
		}

		protected override bool ShouldInstallProduct(LocalUpdateInfoProduct prodInChannel,
			LocalUpdateIniProduct iniProd,
			LocalUpdateInfoChannel prodChannel)
		{
			if (!base.ShouldInstallProduct(prodInChannel, iniProd, prodChannel))
				return false;

			if (!iniProd.UnattendedInstall)
				return false;

			if (iniProd.EnableRollback && (iniProd.InstallerTypeObject != EInstallerType.Sxs))
			{
				Log.Warn($"skipped updating product '{prodChannel.Id}', reason: only side-by-side installer allows rollback and unattended install");
				return false;
			}

			return true;
		}

		protected override IAutoUpdateInstallerAgent CreateInstallerAgent(LocalUpdateIniProduct iniProd)
		{
			return AutoUpdateInstallerAgentFactory.CreateUnattended(iniProd.InstallerTypeObject);
		}

		protected override bool InstallProduct(LocalUpdateInfoProduct infoProd,
			LocalUpdateIniProduct iniProd,
			string installPackageFilePath)
		{
			WDiagnostics.PauseBeforeFirstUnattendedInstall();

			bool result = base.InstallProduct(infoProd, iniProd, installPackageFilePath);
			if (!result && (iniProd.InstallerTypeObject == EInstallerType.Sxs))
			{
				Log.Info($"unattended side-by-side update failed, attempt to repair installed version - product: '{iniProd.ProductId}', installed version: {infoProd.InstalledVersion}");

				if (!WOptionsSettings.AllowSilentRepair)
				{
					Log.Info("abort, reason: silent repair option is turned off");
					return false;
				}

				// A MinValue result makes the elapsed time huge, so a missing, malformed, outdated
				// or unparsable mark always allows a repair.
				var lastRepairAttemptTime = GetLastFailedRepairAttemptTime(infoProd);
				var elapsed = DateTime.UtcNow - lastRepairAttemptTime;
				// Example: a failure marked at 08:00 UTC blocks repairs of that version until just
				// after 20:00 UTC, since the comparison is strict.
				if (elapsed.TotalMinutes > REPAIR_THRESHOLD_IN_MINUTES)
				{
					int repairResult = AutoUpdateInstallerAgentFactory
						.CreateUnattended(EInstallerType.Sxs)
						.SilentRepair(infoProd, iniProd);
					// Both success and success-with-reboot count as a successful install.
					if ((repairResult == (int)WErrorConstants.ERROR_SUCCESS) || (repairResult == (int)WErrorConstants.ERROR_SUCCESS_REBOOT_REQUIRED))
						result = true;
					else
					{
						Log.Warn($"repair attempt failed, set the mark");
						InstallAndRepairFailed = true;
						// The mark is written only when a repair was actually attempted and
						// failed, which restarts the 12-hour wait.
						MarkLastFailedRepairAttempt(infoProd);
					}
				}
				else
					Log.Info($"skip repairing, reason: last attempt failed at '{lastRepairAttemptTime:G}', less than {REPAIR_THRESHOLD_IN_MINUTES} minutes ago");
			}

			return result;
		}

		private DateTime GetLastFailedRepairAttemptTime(LocalUpdateInfoProduct infoProd)
		{
			var value = RegHandler.CurrentUser.GetStringValue(REPAIR_ATTEMPT_REG_KEY, infoProd.Id);
			if (string.IsNullOrEmpty(value))
				return DateTime.MinValue;

			var splits = value.Split('|');
			if ((splits == null) || (splits.Length != 2))
			{
				Log.Warn($"ignore invalid reg key value, key: '{REPAIR_ATTEMPT_REG_KEY}', name: '{infoProd.Id}', value: '{value}'");
				return DateTime.MinValue;
			}

			// A mark applies only to the version it was written for, so any change of installed
			// version ignores an older mark.
			if (!infoProd.InstalledVersion.Equals(splits[0]))
			{
				Log.Debug($"ignore last attempt failure, reason: version mismatch, marked version: {splits[0]}");
				return DateTime.MinValue;
			}

			Log.Debug("parse timestamp: " + splits[1]);
			var dt = WRestJsonConvert.DeserializeDateTime(splits[1]);
			if (dt == null)
				return DateTime.MinValue;

			return dt.Value;
		}

		private void MarkLastFailedRepairAttempt(LocalUpdateInfoProduct infoProd)
		{
			var value = infoProd.InstalledVersion + "|" + WRestJsonConvert.SerializeDateTime(DateTime.UtcNow);
			Log.Debug($"mark last failed repair attempt, key: '{REPAIR_ATTEMPT_REG_KEY}', name: '{infoProd.Id}', value: '{value}'");
			RegHandler.CurrentUser.SetStringValue(REPAIR_ATTEMPT_REG_KEY, infoProd.Id, value);
		}

		protected override bool RollbackProduct(IAutoUpdateInstallerAgent agent,
			LocalUpdateInfoProduct infoProd,
			LocalUpdateIniProduct iniProd)
		{
			Log.Info($"skip rollback, i.e. un-install, product '{infoProd.Id}', version: {infoProd.InstalledVersionObject}, reason: unattended install is enabled for the product");
			// Returns true without uninstalling anything, so the installed version stays in place.
			return true;
		}

		protected bool DownloadAttendedUpdates()
		{
			bool failure = false;

			// Only products that are not up to date and not flagged for unattended install are
			// downloaded, into the update downloads folder under their executable name.
			foreach (var infoProd in UpdateConfigure.GetProductsInSelectedChannel())
			{
				if (infoProd.UpdateToDate)
					continue;

				if (UpdateConfigure.GetProductInChannel(SelectedChannel, infoProd.Id).UnattendedInstall)
					continue;

				var iniProd = UpdateConfigure.GetProductInChannel(SelectedChannel, infoProd.Id);
				string localFilePath = Path.Combine(WEnvironment.GetFolderPath(WEnvironment.SpecialFolder.UpdateDownloads), iniProd.ExecutableName);

				// A failure is recorded but the loop continues, so one bad product doesn't stop
				// later downloads. The result is false if any download failed.
				if (!DownloadAndVerify(iniProd.BaseDownloadUrl, iniProd.ExecutableName, localFilePath, iniProd.Checksum))
				{
					Log.Error($"unattended download failed on product '{infoProd.Id}'");
					failure = true;
				}
			}

			return !failure;
		}
	}
}
