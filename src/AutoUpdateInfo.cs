/*
 * Downloads, parses and merges the update description file and turns it into a per-machine channel
 * and product list. There are two in-memory states. RemoteInfo is filled by Download, or by Load
 * when the backend is off. LocalInfo is rebuilt by either Update overload from the remote channels
 * (or the backend), the ini product lists and the caller's product states; Persist writes it to
 * the configs folder and Load reads it back. The ini overload of Update needs RemoteInfo to be
 * loaded first, and Persist and the channel getters need LocalInfo. GetPrerequisites answers from
 * RemoteInfo only.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace weldaVo.Work.Tools
{
	/// <summary>
	/// AutoUpdate info mode
	/// 
	/// updateinfo.json will be handled but not loaded at the implementation.
	/// </summary>
	public class AutoUpdateInfo : IAutoUpdateInfo
	{
		/// <summary>
		/// Replaceable factory: assigning a different delegate changes which IAutoUpdateInfo
		/// callers of CreateInstance receive; by default each call builds a new AutoUpdateInfo with
		/// empty state.
		/// </summary>
		public static Func<IAutoUpdateInfo> CreateInstance { get; set; } = () => new AutoUpdateInfo();

		private const string INFO_FILE_NAME = "updateinfo.json";

		/// <summary>
		/// downloaded updateinfo.json loaded from remote
		/// </summary>
		private RemoteUpdateInfo RemoteInfo { get; set; } = null;
		/// <summary>
		/// last updateinfo.json created by the parameters set by \"selected method\".
		/// </summary>
		private LocalUpdateInfo LocalInfo { get; set; } = null;


		/// <summary>
		/// local updateinfo.json path.
		/// </summary>
		private string LocalInfoFilePath => Path.Combine(WEnvironment.GetFolderPath(WEnvironment.SpecialFolder.Configs), INFO_FILE_NAME);

		/// <summary>
		/// updateinfo.json path store downloaded json file, will not be stored at LocalInfo.
		/// </summary>
		private string RemoteInfoFilePath => Path.Combine(WEnvironment.GetFolderPath(WEnvironment.SpecialFolder.UpdaterDownloads), INFO_FILE_NAME);

		/// <summary>
		/// Returns true only when the parsed file yields at least one channel; on success it also
		/// stores the server's auto download flag in the registry.
		/// </summary>
		public bool Download(IAutoUpdateIni updateIni, bool useControlCenterConfigs)
		{
			if (updateIni == null) throw new ArgumentNullException(nameof(updateIni));

			/////////////////////////////////////
			// Download updateinfo.json
			string downloadFilePath = RemoteInfoFilePath;
			// A copy placed in the centralized configs folder is preferred over the update server,
			// but only when the caller asks for it and the file is present.
			var centralizedConfigPath = Path.Combine(WEnvironment.GetFolderPath(WEnvironment.SpecialFolder.CentralizedConfigs), INFO_FILE_NAME);
			if (useControlCenterConfigs && WorkFile.Exists(centralizedConfigPath))
			{
				Log.Debug("use copy downloaded from control center");
				// Overwrites any file left in the downloads folder by an earlier run.
				WorkFile.Copy(centralizedConfigPath, downloadFilePath, true);
			}
			else
			{
				Log.Debug("download from update server");
				AutoUpdateFileDownloader.CreateInstance().Download(updateIni.UpdateServerUri, INFO_FILE_NAME, downloadFilePath);
			}

			// Either branch can leave no file behind, for example when the server download did not
			// produce one.
			if (!WorkFile.Exists(downloadFilePath))
			{
				Log.Error("downloaded file does not exist, path: " + downloadFilePath);
				return false;
			}
			// LoadRemoteInfo logs its own failures and does not throw, so RemoteInfo can stay null
			// or keep an earlier value; the channel check below is what detects a failed parse.
			LoadRemoteInfo(downloadFilePath, updateIni);
			// A null at any level, or an empty channel array, makes the comparison with true fail,
			// so all of these count as failure.
			if (true != RemoteInfo?.UpdateChannels?.Channels?.Any())
			{
				return false;
			}
			// When the file omits the flag, the registry value is written as true.
			RegHandler.LocalMachine.SetBooleanValue(
				"Software\\weldaVo\\AgentServices\\AutoUpdate",
				"Default Auto Download and Install",
				RemoteInfo.UpdateChannels.AutoDownloadAndInstall ?? true);
			return true;
		}

		/// <summary>
		/// Reads and parses the downloaded file into RemoteInfo, then fills in prerequisites. When
		/// the file lists prerequisites, their install details come from the ini. When it lists
		/// none, a built-in default list is used. Any read or parse error is logged and swallowed,
		/// so callers must inspect RemoteInfo.
		/// </summary>
		protected void LoadRemoteInfo(string downloadFilePath, IAutoUpdateIni updateIni)
		{
			// {
			//   "update_channels": {
			//     "default_channel": "",
			//     "channels": [
			//       {
			//         "id": "",
			//         "description": "",
			//         "what_is_new" : "",
			//         "update_due_date": "2019-05-15 00:43:23",
			//         "products": [
			//           {
			//             "id": "WorkDesktopApp",
			//             "description": "initial description",
			//             "installed": true,
			//             "installed_version": "1.2.3",
			//             "installed_installer_type": "INSTALLER_TYPE_SETUPEXE",
			//             "rollout_version": "9.9.9",
			//             "rollout_installer_type": "INSTALLER_TYPE_BUNDLE_EXE"
			//           }
			//         ]
			//       }
			//     ],
			//     "prerequisites": [
			//       {
			//         "id": "",
			//         "base_download_url": "",
			//         "executable_name": "",
			//         "installer_type": "",
			//         "installer_parameters": "",
			//         "apply_to": [ "WorkDesktopApp" ],
			//         "installed_reg_key_name": "",
			//         "installed_reg_value_name": ""
			//       }
			//     ]
			//   }
			// }

			string updateinfo = string.Empty;
			try
			{
				updateinfo = WorkFile.ReadAllText(downloadFilePath);
				// Whitespace-only content is treated as empty and leaves RemoteInfo untouched.
				if (string.IsNullOrWhiteSpace(updateinfo))
				{
					Log.Error("downloaded updateinfo.json is empty");
					return;
				}
			}
			catch (Exception ex)
			{
				Log.PublishException(ExceptionType.Errors, ex, $"failed to read from '{downloadFilePath}'");
				return;
			}

			try
			{
				Log.Debug("parse downloaded updateinfo.json");
				// RemoteInfo is assigned here, so a failure further down still leaves this partly
				// processed object in place.
				RemoteInfo = WRestJsonConvert.FromJsonString<RemoteUpdateInfo>(updateinfo);
				Log.Verbose(WRestJsonConvert.ToJsonString(RemoteInfo));
				if (true == RemoteInfo.UpdateChannels?.Prerequisites?.Any()) // PREFERED (BACKWARD COMPITABILITY) TO SERVER INFO.
				{
					// inject
					foreach (var remotePre in RemoteInfo.UpdateChannels.Prerequisites)
					{
						// Each prerequisite id the server lists is looked up in the ini. The ini
						// values replace the five install fields, while the id, apply_to and
						// registry names stay as downloaded.
						var localPre = updateIni.GetPrerequisite(remotePre.Id);
						remotePre.BaseDownloadUrl = localPre.BaseDownloadUrl;
						remotePre.ExecutableName = localPre.ExecutableName;
						remotePre.InstallerTypeObject = localPre.InstallerTypeObject;
						remotePre.CommandLineParameters = localPre.CommandLineParameters;
						remotePre.Checksum = localPre.Checksum;
					}
				}
				else if (null != RemoteInfo.UpdateChannels) // add default prerequisites when it's not defined
				{
					// The default list comes from an embedded JSON resource; an empty or
					// unparsable resource is reported as corrupt rather than leaving no
					// prerequisites.
					var jsonPrerequisites = WRestJsonConvert.FromJsonString<AutoUpdateResponsePrerequisite[]>(weldaVo.Work.Tools.Properties.Resources.IDS_DEFAULT_PREREQUISITES);
					if (true != jsonPrerequisites?.Any())
					{
						throw new InvalidDataException("currupted default prerequisites resource");
					}
					var prerequisites = new List<RemoteUpdateInfoPrerequisite>();
					foreach (var p in jsonPrerequisites)
					{
						// The installer type is parsed case-insensitively into EInstallerType; an
						// unknown value throws inside the initializer, which aborts the whole
						// default list.
						prerequisites.Add(new RemoteUpdateInfoPrerequisite
						{
							Id = p.Id,
							ApplyTo = p.ApplyTo,
							InstalledRegKeyName = p.InstalledRegKeyName,
							InstalledRegValueName = p.InstalledRegValueName,
							BaseDownloadUrl = p.BaseDownloadUrl,
							ExecutableName = p.ExecutableName,
							CommandLineParameters = p.InstallerParameters,
							InstallerTypeObject = Enum.TryParse(p.InstallerType, true, out EInstallerType installerType) ? installerType : throw new InvalidDataException("corrupted installer type value in default prerequisites resource"),
							Checksum = p.Checksum
						});
					}
					// Replaced only after every default entry converts, so prerequisites are never
					// left half-filled from this branch.
					RemoteInfo.UpdateChannels.Prerequisites = prerequisites.ToArray();
				}
				else
				{
					// A file without an update_channels object is treated as corrupt.
					throw new InvalidDataException("corrupted remote updateinfo.json");
				}
			}
			catch (Exception ex)
			{
				Log.PublishException(ExceptionType.Errors, ex, "failed to parse downloaded updateinfo.json");
				// The raw file text is logged to help diagnose the parse failure.
				Log.Error(updateinfo);
			}
		}

		/// <summary>
		/// Rebuilds LocalInfo from scratch using RemoteInfo; Download or Load must have filled
		/// RemoteInfo with channels. Only remote channels for which the ini defines products are
		/// kept, and their product lists come from the ini rather than from the file. Products in
		/// the selected channel then take their installed and rollout state from updatedProds.
		/// </summary>
		public bool Update(IAutoUpdateIni updateIni, string selectedChannel, LocalUpdateInfoProduct[] updatedProds)
		{
			if (updateIni == null) throw new ArgumentNullException(nameof(updateIni));
			if (string.IsNullOrEmpty(selectedChannel)) throw new ArgumentNullException(nameof(selectedChannel));
			if (updatedProds == null || false == updatedProds.Any()) throw new ArgumentNullException(nameof(updatedProds));

			if (true != RemoteInfo?.UpdateChannels?.Channels?.Any())
			{
				throw new InvalidDataException("updateinfo.json not downloaded");
			}
			// The previous LocalInfo is discarded here, before validation; a later exception
			// leaves this partial object in place.
			LocalInfo = new LocalUpdateInfo
			{
				UpdateChannels = new LocalUpdateInfoChannels
				{
					SelectedChannel = selectedChannel,
					AutoDownload = WOptionsSettings.AutoDownloadAndInstall,
					DisableChannelSelection = RemoteInfo.UpdateChannels.DisableChannelSelection
				}
			};

			LocalUpdateInfoChannel selectedLocalChannel = null;
			var t_channels = new List<LocalUpdateInfoChannel>();
			foreach (var remote_channel in RemoteInfo.UpdateChannels.Channels) // channel id is not case sensitive
			{

				// Channel ids not known to the ini are dropped with a warning, so the local list
				// can be shorter than the remote one.
				var localIniProducts = updateIni.GetProductsInChannel(remote_channel.Id);
				if (true != localIniProducts?.Any())
				{
					Log.Warn($"ignored channel '{remote_channel.Id}' in updateinfo.json, reason: not defined in update.ini");
					continue;
				}
				var t_channel = new LocalUpdateInfoChannel
				{
					Id = remote_channel.Id,
					Description = remote_channel.Description,
					WhatIsNew = remote_channel.WhatIsNew,
					UtcUpdateDueDateObject = remote_channel.UtcUpdateDueDate?.ToDateTime(),
				};

				var t_products = new List<LocalUpdateInfoProduct>();
				foreach (var prod in localIniProducts)
				{
					// Initial description is id plus rollout version, e.g. "WorkDesktopApp 9.9.9".
					t_products.Add(new LocalUpdateInfoProduct
					{
						Id = prod.ProductId,
						Description = $"{prod.ProductId} {prod.RolloutVersion}" // initial
					});
				}
				t_channel.Products = t_products.ToArray();
				t_channels.Add(t_channel);
				// Ids are compared without case, so "Beta" selects channel "beta".
				if (remote_channel.Id.Equals(selectedChannel, StringComparison.OrdinalIgnoreCase))
				{
					selectedLocalChannel = t_channel;
				}
			}
			LocalInfo.UpdateChannels.Channels = t_channels.ToArray();

			//////////////////////////////////////////////////
			// update "installed" property of local class
			// exit by "selected_channel" not found in "channels"
			if (null == selectedLocalChannel)
			{
				// Also raised when the selected channel exists remotely but was dropped above for
				// lacking ini products.
				throw new InvalidDataException("selected channel not defined in downloaded updateinfo.json");
			}
			foreach (var prod in selectedLocalChannel.Products)
			{
				// Every product in the selected channel must have a matching entry in
				// updatedProds; First throws when one is missing.
				var p = updatedProds.First(s => s.Id.Equals(prod.Id, StringComparison.OrdinalIgnoreCase));

				// NOTE: Installed = true, Todate = false(default)
				prod.Installed = p.Installed;
				prod.InstalledVersionObject = p.InstalledVersionObject;
				prod.InstalledInstallerTypeObject = p.InstalledInstallerTypeObject;
				prod.RolloutVersionObject = p.RolloutVersionObject;
				prod.RolloutInstallerTypeObject = p.RolloutInstallerTypeObject;
				if (p.Installed)
				{
					// An installed, up-to-date product shows its installed version instead, e.g.
					// "WorkDesktopApp 1.2.3" instead of the rollout version.
					if (p.UpdateToDate)
					{
						prod.Description = $"{p.Id} {p.InstalledVersionObject}";
					}
					else
					{
						prod.UpdateToDate = false; // product is outdated
					}
				}
			}
			Log.Verbose(WRestJsonConvert.ToJsonString(LocalInfo));
			return true;
		}

		/// <summary>
		/// Same construction as the ini overload, but channels and products come from the backend,
		/// and RemoteInfo is neither needed nor read. DisableChannelSelection is not set here, and
		/// the due date is taken from the backend as a ready object instead of being converted.
		/// </summary>
		public bool Update(IAutoUpdateBackend backend, string selectedChannel, LocalUpdateInfoProduct[] updatedProds)
		{
			if (backend == null) throw new ArgumentNullException(nameof(backend));
			if (string.IsNullOrEmpty(selectedChannel)) throw new ArgumentNullException(nameof(selectedChannel));
			if (updatedProds == null || false == updatedProds.Any()) throw new ArgumentNullException(nameof(updatedProds));

			if (true != backend?.Channels?.Any())
			{
				throw new InvalidDataException("backend configuration not downloaded");
			}
			LocalInfo = new LocalUpdateInfo
			{
				UpdateChannels = new LocalUpdateInfoChannels
				{
					SelectedChannel = selectedChannel,
					AutoDownload = WOptionsSettings.AutoDownloadAndInstall,
				}
			};

			LocalUpdateInfoChannel selectedLocalChannel = null;
			var t_channels = new List<LocalUpdateInfoChannel>();
			foreach (var remote_channel in backend.Channels) // channel id is not case sensitive
			{

				var localIniProducts = backend.GetProductsInChannel(remote_channel.ChannelID);
				if (true != localIniProducts?.Any())
				{
					Log.Warn($"ignored channel '{remote_channel.ChannelID}' in updateinfo.json, reason: not defined in update.ini");
					continue;
				}
				var t_channel = new LocalUpdateInfoChannel
				{
					Id = remote_channel.ChannelID,
					Description = remote_channel.ChannelDescription,
					WhatIsNew = remote_channel.WhatIsNewUrl,
					UtcUpdateDueDateObject = remote_channel.UpdateDueDateObject,
				};

				var t_products = new List<LocalUpdateInfoProduct>();
				foreach (var prod in localIniProducts)
				{
					t_products.Add(new LocalUpdateInfoProduct
					{
						Id = prod.ProductId,
						Description = $"{prod.ProductId} {prod.RolloutVersion}" // initial
					});
				}
				t_channel.Products = t_products.ToArray();
				t_channels.Add(t_channel);
				if (remote_channel.ChannelID.Equals(selectedChannel, StringComparison.OrdinalIgnoreCase))
				{
					selectedLocalChannel = t_channel;
				}
			}
			LocalInfo.UpdateChannels.Channels = t_channels.ToArray();

			//////////////////////////////////////////////////
			// update "installed" property of local class
			// exit by "selected_channel" not found in "channels"
			if (null == selectedLocalChannel)
			{
				throw new InvalidDataException("selected channel not defined in downloaded updateinfo.json");
			}
			foreach (var prod in selectedLocalChannel.Products)
			{
				var p = updatedProds.First(s => s.Id.Equals(prod.Id, StringComparison.OrdinalIgnoreCase));

				// NOTE: Installed = true, Todate = false(default)
				prod.Installed = p.Installed;
				prod.InstalledVersionObject = p.InstalledVersionObject;
				prod.InstalledInstallerTypeObject = p.InstalledInstallerTypeObject;
				prod.RolloutVersionObject = p.RolloutVersionObject;
				prod.RolloutInstallerTypeObject = p.RolloutInstallerTypeObject;
				if (p.Installed)
				{
					if (p.UpdateToDate)
					{
						prod.Description = $"{p.Id} {p.InstalledVersionObject}";
					}
					else
					{
						prod.UpdateToDate = false; // product is outdated
					}
				}
			}
			Log.Verbose(WRestJsonConvert.ToJsonString(LocalInfo));
			return true;
		}

		/// <summary>
		/// Writes LocalInfo to the configs folder and returns whether anything was written. Any
		/// exception, including a missing selected channel from GetSelectedChannel, is logged and
		/// yields false with no write.
		/// </summary>
		public bool Persist()
		{
			bool result = false;
			try
			{
				// fix description is ONLY for Work Desktop
				var selectedChannel = GetSelectedChannel();
				// WdwHandler decides which product qualifies, and only the first match has its
				// description adjusted before the JSON is written.
				var p = selectedChannel?.Products?.FirstOrDefault(s => WdwHandler.IsInstalledWorkDesktopForWindowsPriorTo109(s));
				if (null != p)
				{
					WdwHandler.FixProductDescriptionPriorTo109(p);
				}

				string jsonString = LocalInfo?.ToJsonString();
				// A null LocalInfo gives a null string, so nothing is written and false is
				// returned.
				if (false == string.IsNullOrEmpty(jsonString))
				{
					Log.Debug($"update '{LocalInfoFilePath}'");
					WorkFile.WriteAllText(LocalInfoFilePath, jsonString);
					Log.Verbose(WRestJsonConvert.ToJsonString(LocalInfo));
					result = true;
				}
			}
			catch (Exception ex)
			{
				Log.PublishException(ExceptionType.Errors, ex, "");
			}
			return result;
		}

		/// <summary>
		/// Falls back to an empty array when the selected id matches no channel, but still throws
		/// when no channel is selected at all.
		/// </summary>
		public LocalUpdateInfoProduct[] GetProductsInSelectedChannel()
		{
			return GetSelectedChannel()?.Products ?? new LocalUpdateInfoProduct[0];
		}

		/// <summary>
		/// Throws when LocalInfo or its selected id is missing; returns null when the id is set but
		/// matches no channel, compared without case.
		/// </summary>
		public LocalUpdateInfoChannel GetSelectedChannel()
		{
			string selectedId = LocalInfo?.UpdateChannels?.SelectedChannel;
			if (string.IsNullOrEmpty(selectedId))
			{
				throw new InvalidDataException("missing selected channel in updateinfo.json");
			}
			return LocalInfo?.UpdateChannels?.Channels?.FirstOrDefault(s => s.Id.Equals(selectedId, StringComparison.OrdinalIgnoreCase));
		}

		/// <summary>
		/// Loads the persisted local file, and the downloaded remote file only when the ini has the
		/// backend disabled. Success depends on LocalInfo alone, so remote parse problems do not
		/// change the result.
		/// </summary>
		public bool Load(IAutoUpdateIni updateIni)
		{
			Log.Debug("load local updateinfo.json, path: '" + LocalInfoFilePath + "'");
			LoadLocalInfo(LocalInfoFilePath);
			if (false == updateIni.BackendEnabled)
			{
				Log.Debug("load downloaded updateinfo.json, path: '" + RemoteInfoFilePath);
				LoadRemoteInfo(RemoteInfoFilePath, updateIni);
			}
			return null != LocalInfo;
		}

		protected void LoadLocalInfo(string localFilePath)
		{
			// Unlike LoadRemoteInfo, this has no exception handling, so read or parse errors reach
			// the caller of Load.
			LocalInfo = WRestJsonConvert.FromJsonString<LocalUpdateInfo>(WorkFile.ReadAllText(localFilePath));
			Log.Verbose(WRestJsonConvert.ToJsonString(LocalInfo));
		}

		/// <summary>
		/// Collects the remote prerequisites whose apply_to contains productId; returns an empty
		/// array when there are none or RemoteInfo is not loaded.
		/// </summary>
		public RemoteUpdateInfoPrerequisite[] GetPrerequisites(string productId)
		{
			var list = new List<RemoteUpdateInfoPrerequisite>();
			if (null != RemoteInfo?.UpdateChannels?.Prerequisites && RemoteInfo.UpdateChannels.Prerequisites.Any())
			{
				foreach (var p in RemoteInfo.UpdateChannels.Prerequisites)
				{
					// Ordinal comparison makes this match case-sensitive, unlike channel ids.
					var applied = p.ApplyTo?.FirstOrDefault(s => s.Equals(productId, StringComparison.Ordinal));
					if (false == string.IsNullOrEmpty(applied))
					{
						list.Add(p);
					}
				}
			}
			return list.ToArray();
		}
	}
}
