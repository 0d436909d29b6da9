/*
 * Fetches update channel configuration for a channel set from a REST service. It sorts channels by
 * display order and each channel's products by install order, then overlays graduated rollouts
 * that are already in effect. The result is saved as JSON in the updater downloads folder, along
 * with a registry flag, and Load reads that saved file back instead of downloading. Download or
 * Load must set Configure before the channel queries run, since those queries dereference it
 * without a null check.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace weldaVo.Work.Tools {

	public class AutoUpdateBackend : IAutoUpdateBackend {

		/// <summary>
		/// Name of the saved configuration; Persist writes it and Load reads it, both under the
		/// updater downloads folder.
		/// </summary>
		private const string CONFIG_FILE_NAME = "backendcfg.json";

		private string ConfigDownloadFilePath {
			get {
				var folder = WEnvironment.GetFolderPath(WEnvironment.SpecialFolder.UpdaterDownloads);
				return System.IO.Path.Combine(folder, CONFIG_FILE_NAME);
			}
		}

		/// <summary>
		/// Configuration shared by all queries. Download replaces it only on a non-empty response,
		/// while Load assigns whatever the file parses to, even when that has no channels.
		/// </summary>
		protected AutoUpdateResponseData? Configure {
			get;
			set;
		}

		/// <summary>
		/// 
		/// </summary>
		/// <param name="channelSet"></param>
		/// <returns></returns>
		public bool Download(string channelSet) {
			// Whitespace-only names are rejected with the same exception as null.
			if (string.IsNullOrWhiteSpace(channelSet))
				throw new ArgumentNullException("channelSet");

			var configure = new WRestChannelConfigure() { UserRole = WEnvironment.UserRole };
			var rsp = configure.Get(channelSet);
			// False for a null response, null channels or an empty channel list; Configure and the
			// saved file are then left as they were.
			if (true != (rsp?.Channels?.Any()))
				return false;

			// Sorting and rollouts are applied before Persist, so the saved file already holds
			// processed data and Load can use it without running PostDownloadProcess again.
			Configure = rsp;
			PostDownloadProcess();

			Persist();
			return true;
		}

		protected void PostDownloadProcess() {
			// Sorting in place fixes the order that DefaultChannel and the lookups scan; the sort
			// is not stable, so channels with equal DisplayOrder may swap.
			Array.Sort(Configure.Channels, (x, y) => x.DisplayOrder.CompareTo(y.DisplayOrder));
			Array.ForEach(Configure.Channels, c => Array.Sort(c.Products ?? Array.Empty<AutoUpdateResponseProduct>(), (x, y) => x.InstallOrder.CompareTo(y.InstallOrder)));

			// Rollouts run after the sorts, so a channel-level field set by several products'
			// rollouts ends up with the value from the product last in install order.
			if (true == Configure.GraduatedRollouts?.Any())
				Array.ForEach(Configure.Channels, channel => ApplyGraduatedRollouts(channel, Configure.GraduatedRollouts));
		}

		public bool ContainsChannel(string channel) {
			var exist = Configure.Channels.FirstOrDefault(s => s.ChannelID.Equals(channel, StringComparison.OrdinalIgnoreCase));
			return (null != exist);
		}

		public string? DefaultChannel {
			get {
				var c = Configure.Channels.FirstOrDefault(s => s.DefaultChannel);
				return c?.ChannelID;
			}
		}

		/// <exception cref="ArgumentNullException"></exception>
		public LocalUpdateIniProduct[] GetProductsInChannel(string channel) {
			if (string.IsNullOrEmpty(channel))
				throw new ArgumentNullException("channel");

			var conf = Configure.Channels.FirstOrDefault(s => s.ChannelID.Equals(channel, StringComparison.OrdinalIgnoreCase));
			// A missing channel or an empty product list is logged and yields an empty array
			// rather than an exception.
			if (null == conf) {
				Log.Warn($"failed to find channel '{channel}'");
				return Array.Empty<LocalUpdateIniProduct>();
			}

			if (true != conf.Products?.Any()) {
				Log.Warn($"no product defined in channel '{channel}'");
				return Array.Empty<LocalUpdateIniProduct>();
			}

			return Convert(conf.Products);
		}

		/// <exception cref="ArgumentNullException"></exception>
		public LocalUpdateIniProduct GetProductInChannel(string channel, string productId) {
			if (string.IsNullOrEmpty(channel))
				throw new ArgumentNullException("channel");
			if (string.IsNullOrEmpty(productId))
				throw new ArgumentNullException("productId");

			var conf = Configure.Channels.FirstOrDefault(s => s.ChannelID.Equals(channel, StringComparison.OrdinalIgnoreCase));
			// Here the same misses return null instead of an empty array, so callers must check
			// for null.
			if (null == conf) {
				Log.Warn($"failed to find channel '{channel}'");
				return null;
			}

			if (true != conf.Products?.Any()) {
				Log.Warn($"no product defined in channel '{channel}'");
				return null;
			}

			// Products are matched by ProductName ignoring case; a product whose build fails
			// conversion also comes back as null.
			var p = conf.Products.FirstOrDefault(s => s.ProductName.Equals(productId, StringComparison.OrdinalIgnoreCase));
			if (null == p) {
				Log.Warn($"failed to find product '{productId}' in channel '{channel}'");
				return null;
			}
			return Convert(p);
		}

		public AutoUpdateResponseChannel[] Channels {
			get {
				return Configure.Channels;
			}
		}

		private void Persist() {
			try {
				// The registry flag is written first; any failure here or while writing the file
				// is logged and swallowed, so Download still returns true.
				RegHandler.LocalMachine.SetBooleanValue("Software\\weldaVo\\AgentServices\\AutoUpdate", "Default Auto Download and Install", Configure.AutoDownloadAndInstall);

				string s = WRestJsonConvert.ToJsonString(Configure);
				// A non-empty serialization replaces the file; an empty one deletes any earlier
				// file so a later Load cannot pick up stale configuration.
				if (false == string.IsNullOrEmpty(s)) {
					Log.Debug($"update '{ConfigDownloadFilePath}'");
					WorkFile.WriteAllText(ConfigDownloadFilePath, s);
					Log.Verbose(s);
				} else if (true == WorkFile.Exists(ConfigDownloadFilePath)) {
					Log.Debug($"delete existing '{ConfigDownloadFilePath}'");
					WorkFile.TryDelete(ConfigDownloadFilePath);
				}
			} catch (Exception e) {
				Log.PublishException(ExceptionType.Errors, e);
			}
		}

		public bool Load() {
			var rv = false;
			try {
				if (false == WorkFile.Exists(ConfigDownloadFilePath)) {
					Log.Error($"missing downloaded backend configure file, path: {ConfigDownloadFilePath}");
					return false;
				}

				var s = WorkFile.ReadAllText(ConfigDownloadFilePath);
				Configure = WRestJsonConvert.FromJsonString<AutoUpdateResponseData>(s);

				// True only when the file parsed to at least one channel; a missing file or a read
				// or parse exception gives false.
				if (true == Configure?.Channels?.Any())
					rv = true;

			} catch (Exception e) {
				Log.PublishException(ExceptionType.Errors, e);
			}
			return rv;
		}

		/// <param name="channel"></param>
		/// <param name="graduatedRollouts"></param>
		protected static void ApplyGraduatedRollouts(AutoUpdateResponseChannel channel, AutoUpdateResponseGraduatedRollout[] graduatedRollouts) {
			Array.ForEach(channel.Products ?? Array.Empty<AutoUpdateResponseProduct>(), prod => ApplyGraduatedRollouts(channel, prod, graduatedRollouts));
		}

		/// <param name="channel"></param>
		/// <param name="prod"></param>
		/// <param name="graduatedRollouts"></param>
		protected static void ApplyGraduatedRollouts(AutoUpdateResponseChannel channel, AutoUpdateResponseProduct prod, AutoUpdateResponseGraduatedRollout[] graduatedRollouts) {
			AutoUpdateResponseGraduatedRollout? find = null;
			foreach (var s in graduatedRollouts.Where(s => s.SubscriptionID == channel.SubscriptionID && s.ProductName.Equals(prod.ProductName, StringComparison.OrdinalIgnoreCase))) {
				if (null != s.EffectiveDateObject && s.EffectiveDateObject.Value > DateTime.UtcNow) {
					continue;
				}

				if (null == find) {
					find = s;
				} else if (Version.TryParse(find.ProductBuild.RolloutVersion, out Version? prev)
						&& Version.TryParse(s.ProductBuild.RolloutVersion, out Version? curr) && curr > prev) {
					find = s;
				} else if (null == s.EffectiveDateObject && null != find.EffectiveDateObject) {
					find = s;
				} else if (null != s.EffectiveDateObject) {
					if (null != find.EffectiveDateObject && find.EffectiveDateObject.Value > s.EffectiveDateObject.Value) {
						find = s;
					} else {
						Log.Warn($"ignored matched graduated rollout for product '{prod.ProductName}' in channel '{channel.ChannelID}', reason: not the earliest effective date");
					}
				} else {
					// Reached when candidate and pick are both undated and the candidate's version
					// is not higher, so the earlier match is kept.
					Log.Warn($"ignored matched graduated rollout for product '{prod.ProductName}' in channel '{channel.ChannelID}', reason: duplicate");
				}
			}

			if (null == find) {
				Log.Debug($"no matched graduated rollout for product '{prod.ProductName}' in channel '{channel.ChannelID}'");
				return;
			}

			Log.Debug($"apply graduated rollout to product '{prod.ProductName}' in channel '{channel.ChannelID}, enable_rollback: {find.EnableRollback}, installer_params: {find.InstallerParameters}, unattended: {find.Unattended}, rollout_version: {find.ProductBuild.RolloutVersion}, what_is_new: {find.WhatIsNewUrl}");
			// Rollback, unattended flag and build are always overwritten, while installer
			// parameters, the channel's what's-new URL and its due date change only when the
			// rollout supplies them.
			prod.EnableRollback = find.EnableRollback;
			prod.Unattended = find.Unattended;
			prod.ProductBuild = find.ProductBuild;

			if (false == string.IsNullOrEmpty(find.InstallerParameters))
				prod.InstallerParameters = find.InstallerParameters;

			if (false == string.IsNullOrEmpty(find.WhatIsNewUrl))
				channel.WhatIsNewUrl = find.WhatIsNewUrl;

			if (null != find.UpdateDueDateObject) {
				channel.UpdateDueDate = find.UpdateDueDate;
				channel.UpdateDueDateObject = find.UpdateDueDateObject;
			}
		}

		/// <param name="productId"></param>
		/// <returns></returns>
		public RemoteUpdateInfoPrerequisite[] GetPrerequisites(string productId) {
			// Collects prerequisites whose ApplyTo list contains productId by case-sensitive
			// match, unlike the case-insensitive channel and product lookups; a null Configure or
			// no prerequisites gives an empty array.
			var matched = new List<AutoUpdateResponsePrerequisite>();
			if (true == Configure?.Prerequisites?.Any()) {
				foreach (var p in Configure.Prerequisites) {
					var applied = p.ApplyTo?.FirstOrDefault(s => s.Equals(productId, StringComparison.Ordinal));
					if (false == string.IsNullOrEmpty(applied)) {
						matched.Add(p);
					}
				}
			}
			return Convert(matched.ToArray());
		}

		/// <param name="input"></param>
		/// <returns></returns>
		private LocalUpdateIniProduct[] Convert(AutoUpdateResponseProduct[] input) {
			// Each product is converted and any that come back null are left out, so the result
			// may be shorter than the input.
			if (true != input?.Any())
				return Array.Empty<LocalUpdateIniProduct>();

			var output = new List<LocalUpdateIniProduct>();
			foreach (var s in input) {
				var prod = Convert(s);
				if (null != prod) {
					output.Add(prod);
				}
			}
			Log.Debug($"converted AutoUpdateResponseProduct[] count: {output.Count}");
			return output.ToArray();
		}

		/// <param name="input"></param>
		/// <returns></returns>
		private LocalUpdateIniProduct Convert(AutoUpdateResponseProduct input) {
			if (null == input.ProductBuild) {
				Log.Error($"abort converting, reason: null ProductBuild field in AutoUpdateResponseProduct");
				return null;
			}

			var output = new LocalUpdateIniProduct {
				ProductId = input.ProductName,
				BaseDownloadUrl = input.ProductBuild.BaseDownloadUrl,
				ExecutableName = input.ProductBuild.ExecutableName,
				RolloutVersion = input.ProductBuild.RolloutVersion,
				ProductGuid1 = input.ProductBuild.ProductGuid1,
				ProductGuid2 = input.ProductBuild.ProductGuid2,
				EnableRollback = input.EnableRollback,
				InstallerType = input.ProductBuild.InstallerType,
				CommandLineParameters = input.InstallerParameters,
				Bitness = input.ProductBuild.Bitness,
				Checksum = input.ProductBuild.Checksum,
				UnattendedInstall = input.Unattended,
			};

			if (false == output.Validate(out string? problem)) {
				Log.Error($"failed to convert {nameof(AutoUpdateResponseProduct)} {input.ProductName}, reason: {problem}");
				return null;
			}

			return output;
		}

		/// <param name="input"></param>
		/// <returns></returns>
		private RemoteUpdateInfoPrerequisite[] Convert(AutoUpdateResponsePrerequisite[] input) {
			if (true != input?.Any())
				return Array.Empty<RemoteUpdateInfoPrerequisite>();

			var output = new List<RemoteUpdateInfoPrerequisite>();
			foreach (var s in input) {
				var prod = Convert(s);
				if (null != prod) {
					output.Add(prod);
				}
			}
			Log.Debug($"converted AutoUpdateResponsePrerequisite[] count: {output.Count}");
			return output.ToArray();
		}

		/// <param name="input"></param>
		/// <returns></returns>
		private RemoteUpdateInfoPrerequisite Convert(AutoUpdateResponsePrerequisite input) {
			// Checks run in this order: download URL, executable name, installer type present,
			// installer type parsing case-insensitively to something other than Unknown, then
			// checksum. The first failure logs and returns null.
			var output = new RemoteUpdateInfoPrerequisite {
				Id = input.Id,
				BaseDownloadUrl = input.BaseDownloadUrl,
				ExecutableName = input.ExecutableName,
				CommandLineParameters = input.InstallerParameters,
				Checksum = input.Checksum,
				InstalledRegKeyName = input.InstalledRegKeyName,
				InstalledRegValueName = input.InstalledRegValueName,
			};

			if (true == string.IsNullOrEmpty(output.BaseDownloadUrl)) {
				Log.Error($"failed to convert {nameof(AutoUpdateResponsePrerequisite)} {input.Id}, reason: missing base download uri");
				return null;
			}

			if (true == string.IsNullOrEmpty(output.ExecutableName)) {
				Log.Error($"failed to convert {nameof(AutoUpdateResponsePrerequisite)} {input.Id}, reason: missing executable name");
				return null;
			}

			if (string.IsNullOrEmpty(input.InstallerType)) {
				Log.Error($"failed to convert {nameof(AutoUpdateResponsePrerequisite)} {input.Id}, reason: missing install type");
				return null;
			}
			if (false == Enum.TryParse(input.InstallerType, true, out EInstallerType type) || type == EInstallerType.Unknown) {
				Log.Error($"failed to convert {nameof(AutoUpdateResponsePrerequisite)} {input.Id}, reason: not supported installer type '{input.InstallerType}'");
				return null;
			}
			output.InstallerTypeObject = type;

			if (string.IsNullOrEmpty(input.Checksum)) {
				Log.Error($"failed to convert {nameof(AutoUpdateResponsePrerequisite)} {input.Id}, reason: missing checksum");
				return null;
			}

			return output;
		}

		/// <summary>
		/// Replaceable factory; AutoUpdateConfigure obtains its backend through it, so assigning
		/// another delegate substitutes the implementation.
		/// </summary>
		public static Func<IAutoUpdateBackend?> CreateInstance { get; set; } = () => {
			return new AutoUpdateBackend();
		};
	}
}
