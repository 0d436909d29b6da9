/*
 * Presents one configuration interface over two sources, choosing on each call by
 * UpdateIni.BackendEnabled between update.ini data and the backend channel configuration.
 * Initialize refreshes update.ini, checks its signature where required, then downloads either the
 * backend configuration or updateinfo.json, while LocalLoad reads the files already saved. One of
 * the two must succeed before the channel and product queries are used. Selected-channel state and
 * persistence go through UpdateInfo whichever source is active.
 */
using System;
using System.Linq;

namespace weldaVo.Work.Tools {
	public class AutoUpdateConfigure : IAutoUpdateConfigure {

		protected IAutoUpdateIni? UpdateIni {
			get;
			set;
		}

		protected IAutoUpdateInfo? UpdateInfo {
			get;
			set;
		}

		protected IAutoUpdateBackend? Backend {
			get;
			set;
		}

		/// <summary>
		/// Used by CreateInstance, which fills the three properties through an object initializer.
		/// </summary>
		private AutoUpdateConfigure() {
		}

		/// <param name="ini"></param>
		/// <param name="info"></param>
		/// <exception cref="ArgumentNullException"></exception>
		public AutoUpdateConfigure(IAutoUpdateIni ini, IAutoUpdateInfo info) {
			UpdateIni = ini ?? throw new ArgumentNullException("ini");
			UpdateInfo = info ?? throw new ArgumentNullException("info");
			// The backend is created here whether or not update.ini enables it.
			Backend = AutoUpdateBackend.CreateInstance();
		}

		public bool BackendEnabled {
			get {
				return UpdateIni.BackendEnabled;
			}
		}

		public string? ChannelSet {
			get {
				return UpdateIni.ChannelSet;
			}
		}

		public void Backup() {
			UpdateIni.Backup();
		}

		/// <summary>
		/// Brings update.ini up to date first, since the signature check and the BackendEnabled
		/// choice read it. Customer installs, or the forced option, also require a valid signature
		/// before any download.
		/// </summary>
		public bool Initialize() {
			/// update.ini
			if (false == UpdateIni.EnsureUpToDate(WEnvironment.CmdLineArgs.UseControlCenterConfigs)) {
				Log.Error($"abort, reason: failed to make update.ini up to date");
				return false;
			}

			/// verify signature for customer site
			if (WEnvironment.UserRole == EUserRole.Customer || WOptionsSettings.ForceToVerifySignature == true) {
				if (false == UpdateIni.VerifySignature(WEnvironment.CmdLineArgs.UseControlCenterConfigs)) {
					Log.Error($"abort, reason: update.ini signature is invalid");
					return false;
				}
			}

			/// use configuration from backend
			if (true == UpdateIni.BackendEnabled) {
				if (false == Backend.Download(UpdateIni.ChannelSet)) {
					Log.Error($"abort, reason: failed to download backend channel configuration");
					return false;
				}
			}

			// The flag is tested again with the opposite value, so for a given flag only one of
			// the two downloads runs.
			if (false == UpdateIni.BackendEnabled) {
				if (false == UpdateInfo.Download(UpdateIni, WEnvironment.CmdLineArgs.UseControlCenterConfigs)) {
					Log.Error($"abort, reason: failed to download updateinfo.json");
					return false;
				}
			}
			return true;
		}

		public bool ContainsChannel(string channel) {
			if (false == UpdateIni.BackendEnabled) {
				return UpdateIni.ContainsChannel(channel);
			} else {
				return Backend.ContainsChannel(channel);
			}
		}

		public string? DefaultChannel {
			get {
				if (false == UpdateIni.BackendEnabled) {
					return UpdateIni.DefaultChannel;
				} else {
					return Backend.DefaultChannel;
				}
			}
		}

		public LocalUpdateIniProduct[] GetProductsInChannel(string channel) {
			if (false == UpdateIni.BackendEnabled) {
				return UpdateIni.GetProductsInChannel(channel);
			} else {
				return Backend.GetProductsInChannel(channel);
			}
		}

		/// <summary>
		/// Results are always recorded in UpdateInfo; only the source of product data passed to it
		/// changes.
		/// </summary>
		public bool Update(string selectedChannel, LocalUpdateInfoProduct[] updatedProds) {
			if (false == UpdateIni.BackendEnabled) {
				return UpdateInfo.Update(UpdateIni, selectedChannel, updatedProds);
			} else {
				return UpdateInfo.Update(Backend, selectedChannel, updatedProds);
			}
		}

		/// <summary>
		/// Reads update.ini, then updateinfo.json in both modes, then backendcfg.json only when the
		/// backend is enabled; the first failure stops the rest.
		/// </summary>
		public bool LocalLoad() {
			/// load update.ini if exist
			if (false == UpdateIni.Load()) {
				Log.Error($"abort, reason: failed to load update.ini");
				return false;
			}

			/// load updateinfo.json if exist
			if (false == UpdateInfo.Load(UpdateIni)) {
				Log.Error($"abort, reason: failed to load updateinfo.json");
				return false;
			}

			/// load backendcfg.json
			if (true == UpdateIni.BackendEnabled) {
				if (false == Backend.Load()) {
					Log.Error($"abort, reason: failed to load backendcfg.json");
					return false;
				}
			}

			return true;
		}

		public string GetUpdateServerUri() {
			return UpdateIni.GetUpdateServerUri(WEnvironment.CmdLineArgs.UseControlCenterConfigs);
		}

		/// <summary>
		/// Persistence and the selected-channel queries below use UpdateInfo alone, regardless of
		/// the backend flag.
		/// </summary>
		public bool Persist() {
			return UpdateInfo.Persist();
		}

		public LocalUpdateInfoChannel GetSelectedChannel() {
			return UpdateInfo.GetSelectedChannel();
		}

		public LocalUpdateInfoProduct[] GetProductsInSelectedChannel() {
			return UpdateInfo.GetProductsInSelectedChannel();
		}

		/// <param name="channel"></param>
		/// <param name="productId"></param>
		/// <returns></returns>
		public LocalUpdateIniProduct GetProductInChannel(string channel, string productId) {
			if (false == UpdateIni.BackendEnabled) {
				return UpdateIni.GetProductInChannel(channel, productId);
			} else {
				return Backend.GetProductInChannel(channel, productId);
			}
		}

		/// <param name="productId"></param>
		/// <returns></returns>
		public RemoteUpdateInfoPrerequisite[] GetPrerequisites(string productId) {
			// Without the backend, prerequisites come from UpdateInfo rather than UpdateIni.
			if (false == UpdateIni.BackendEnabled) {
				return UpdateInfo.GetPrerequisites(productId);
			} else {
				return Backend.GetPrerequisites(productId);
			}
		}

		/// <summary>
		/// The default factory builds each dependency from its own replaceable factory instead of
		/// taking them as arguments.
		/// </summary>
		public static Func<IAutoUpdateConfigure> CreateInstance { get; set; } = () => {
			return new AutoUpdateConfigure {
				UpdateIni = AutoUpdateIni.CreateInstance(),
				UpdateInfo = AutoUpdateInfo.CreateInstance(),
				Backend = AutoUpdateBackend.CreateInstance(),
			};
		};
	}
}
