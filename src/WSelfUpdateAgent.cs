/*
 * Refreshes two updater executables from the update server named in the update configuration,
 * saving each into the updater downloads folder with a "SelfUpdated" prefix. A failure on
 * weldaVoUpdaterToast is only logged; the result of Run comes from evdaRio.
 */
using System.IO;

namespace weldaVo.Work.Tools
{
	public class WSelfUpdateAgent : WUpdateAgent
	{
		private string UpdateServerUri { get; set; }

		public override bool Run()
		{
			UpdateConfigure = AutoUpdateConfigure.CreateInstance();

			UpdateServerUri = UpdateConfigure.GetUpdateServerUri();
			if (string.IsNullOrEmpty(UpdateServerUri))
			{
				Log.Error("abort, reason: failed to get update server uri from update.ini");
				return false;
			}

			if (!DoSelfUpdate("weldaVoUpdaterToast"))
				Log.Warn("self updating 'weldaVoUpdaterToast' failed, error ignored");
 
			return DoSelfUpdate("evdaRio");
		}

		private bool DoSelfUpdate(string appName)
		{
			string fileName = appName + ".exe";
			string saveAsFileName = "SelfUpdated" + fileName;
			string localFilePath = Path.Combine(WEnvironment.GetFolderPath(WEnvironment.SpecialFolder.UpdaterDownloads), saveAsFileName);

			Log.Debug("ensure that local '" + saveAsFileName + "' is up to date");
			AutoUpdateFileDownloader
				.CreateInstance()
				.Download(UpdateServerUri, fileName, localFilePath);
			// Success is judged by the file being present afterwards, not by the downloader's
			// return code.
			return WorkFile.Exists(localFilePath);
		}
	}
}
