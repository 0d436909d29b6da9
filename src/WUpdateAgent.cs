/*
 * Base for update agents. It holds the update configuration and the selected channel, which Reload
 * or a subclass must set before any helper that reads them. Office bitness is detected once and
 * cached in lock-guarded static fields, so every agent in the process shares the first answer.
 * Other helpers stop processes by name with retries, download a file and verify its checksum, and
 * run the side-by-side cleanup tool for installed products.
 */
using System;
using System.IO;
using System.Linq;

namespace weldaVo.Work.Tools
{
	public abstract class WUpdateAgent : IWUpdateAgent
	{
		/// <summary>
		/// In the PE layout, the file offset of the PE header sits at 0x3C, and the machine field
		/// follows the 4-byte PE signature.
		/// </summary>
		private const int PE_POINTER_OFFSET = 0x3c;
		private const int MACHINE_OFFSET = 4;
		/// <summary>
		/// 0x8664 is the PE machine value for x64. Any other value is reported as x86.
		/// </summary>
		private const ushort MACHINE_TYPE_X64 = 0x8664;

		private const int MAX_STOP_PROCESS_RETRY = 15;

		public ERunningMode RunningMode { get; set; }

		public IAutoUpdateConfigure UpdateConfigure { get; protected set; }

		public string SelectedChannel { get; protected set; }

		public bool RebootNeeded { get; protected set; }

		public abstract bool Run();

		public virtual bool IsBootstrapNeeded() { return false; }

		public virtual bool IsAutoDownloadNeeded() { return false; }

		public virtual bool IsUnattendedUpdateNeeded() { return false; }

		/// <summary>
		/// Stays null until the first detection finishes; only whether it is null matters.
		/// </summary>
		private static bool? _useCachedOfficeBitness = null;
		private static string _cachedOfficeBitness = string.Empty;
		private static readonly object _lock = new object();

		protected virtual string CheckOfficeBitness()
		{
			if (GetCachedOfficeBitness(out string cachedOfficeBitness))
			{
				Log.Debug("return cached office bitness: " + cachedOfficeBitness);
				return cachedOfficeBitness;
			}

			string officeBitness = RegHandler.LocalMachine.GetOfficeBitness(RegHandler.ClassesRoot.GetOfficeVersion());
			if (string.IsNullOrEmpty(officeBitness))
			{
				Log.Debug("Outlook is not installed, check other office apps");
				string officeAppPath = RegHandler.LocalMachine.GetOfficeAppPath();
				if (WorkFile.Exists(officeAppPath))
				{
					Log.Debug("found office app path: '" + officeAppPath + "'");
					try
					{
						using (var officeApp = WorkFileStream.CreateStream(officeAppPath, FileMode.Open, FileAccess.Read, FileShare.Read))
						{
							// Only the first 4096 bytes are read. A PE header offset beyond them
							// makes the conversion throw, which is caught below and leaves the
							// bitness empty.
							var buffer = new byte[0x1000];
							officeApp.Read(buffer, 0, 0x1000);
							var offset = BitConverter.ToInt32(buffer, PE_POINTER_OFFSET);
							var machineType = BitConverter.ToUInt16(buffer, offset + MACHINE_OFFSET);
							officeBitness = (machineType == MACHINE_TYPE_X64) ? "x64" : "x86";
						}
						Log.Debug("office bitness: " + officeBitness);
					}
					catch (Exception e)
					{
						Log.PublishException(ExceptionType.Errors, e);
					}
				}
				else
				{
					Log.Error("office app path does not exist - '" + officeAppPath + "'");
				}
			}

			// An empty result is cached as well, so later calls return empty without probing
			// again.
			CacheOfficeBitness(officeBitness);

			return officeBitness;
		}

		private static bool GetCachedOfficeBitness(out string v)
		{
			bool useCached = false;
			v = string.Empty;

			lock (_lock)
			{
				if (_useCachedOfficeBitness != null)
				{
					useCached = true;
					v = _cachedOfficeBitness;
				}
			}
			return useCached;
		}

		private static void CacheOfficeBitness(string v)
		{
			lock (_lock)
			{
				_useCachedOfficeBitness = true;
				_cachedOfficeBitness = v;
			}
		}

		protected virtual void StopProcesses(string procName)
		{
			int retry = MAX_STOP_PROCESS_RETRY;
			// The loop ends early once no process with the name remains. An exception is logged
			// and still uses up a pass.
			while (retry > 0)
			{
				retry--;

				try
				{
					var processes = WorkProcess.GetProcessesByName(procName);
					if ((processes == null) || !processes.Any())
						break;

					// The first pass kills at once; every later pass waits 3 seconds first. With
					// 15 passes, that allows up to about 42 seconds of waiting.
					if (retry < (MAX_STOP_PROCESS_RETRY - 1))
						WorkThread.Sleep(3000);

					foreach (var process in processes)
					{
						if (!process.HasExited)
							process.Kill();
					}
				}
				catch (Exception e)
				{
					Log.PublishException(ExceptionType.Errors, e, $"failed to stop {procName}");
				}
			}
		}

		protected bool IsWorkDesktopForWindowsInstalled()
		{
			var wdfw = UpdateConfigure.GetProductsInSelectedChannel()?.FirstOrDefault(prod => prod.Installed && WdwHandler.IsWorkDesktopForWindows(prod.Id));
			return wdfw != null;
		}

		protected virtual bool DownloadAndVerify(string uri, string fileName, string localFilePath, string checksum)
		{
			// An existing local file whose checksum matches (ignoring case) is reused. A
			// mismatching one is deleted before downloading again.
			if (WorkFile.Exists(localFilePath))
			{
				if (checksum.Equals(SignatureHandler.GetChecksum(localFilePath), StringComparison.OrdinalIgnoreCase))
				{
					Log.Debug($"skipped downloading file, reason: local file is up to date");
					return true;
				}

				WorkFile.TryDelete(localFilePath);
			}

			var downloader = AutoUpdateFileDownloader.CreateInstance();
			downloader.InProgressTickEnabled = ShouldNotifyWorkAgentUpdateInProgress();
			// Progress ticks send notifications only when the command line requested a manual
			// update check.
			downloader.InProgressTick += (sender, e) => { WorkAgentNotifierFactory.CreateDownloadNotifier().Invoke(this); };
			WDiagnostics.PauseBeforeFirstProductDownload();
			int result = downloader.Download(uri, fileName, localFilePath);
			// The download's return code is only logged. Success requires the file to exist and to
			// match the checksum, and a mismatching download is removed.
			if (!WorkFile.Exists(localFilePath))
			{
				Log.Error($"failed to download from {uri}, error code: {result}");
				return false;
			}

			if (!checksum.Equals(SignatureHandler.GetChecksum(localFilePath), StringComparison.OrdinalIgnoreCase))
			{
				Log.Error($"remove downloaded file, reason: invalid checksum");
				WorkFile.TryDelete(localFilePath);
				return false;
			}

			return true;
		}

		protected virtual bool ShouldNotifyWorkAgentUpdateInProgress()
		{
			return WEnvironment.CmdLineArgs.CheckUpdateManual;
		}

		public virtual void NotifyWorkAgent()
		{
			WorkAgentNotifierFactory.Create(RunningMode).Invoke(this);
		}

		protected virtual bool Reload()
		{
			Log.Debug($"reload agent to run in mode '{RunningMode}'");

			UpdateConfigure = AutoUpdateConfigure.CreateInstance();

			if (!UpdateConfigure.LocalLoad())
			{
				Log.Error("abort, reason: failed to load update configure");
				return false;
			}

			SelectedChannel = WOptionsSettings.SelectedUpdateChannel;
			if (string.IsNullOrEmpty(SelectedChannel))
			{
				Log.Error("abort, reason: failed to get selected channel");
				return false;
			}

			return true;
		}

		public void SxsCleanup()
		{
			try
			{
				// An exception anywhere ends the loop, so products after the failing one are not
				// cleaned up in this call.
				foreach (var prodInChannel in UpdateConfigure.GetProductsInSelectedChannel())
				{
					if (prodInChannel.Installed && (prodInChannel.InstalledInstallerTypeObject == EInstallerType.Sxs))
					{
						var ec = AutoUpdateInstallerAgentFactory.CreateCleanup()
							.InvokeCleanupTool(prodInChannel, UpdateConfigure.GetProductInChannel(SelectedChannel, prodInChannel.Id));

						if (ec != 0)
							Log.Warn($"post side-by-side installation cleanup failed, error code: {ec}");
					}
				}
			}
			catch (Exception e)
			{
				Log.PublishException(ExceptionType.Warnings, e, "post side-by-side installation cleanup failed");
			}
		}
	}
}
