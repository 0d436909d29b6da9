/*
 * Defines enums for user roles, update run modes and toast message ids. Each one starts with
 * Unknown, which is the zero value an unset field holds.
 */
namespace weldaVo.Work.Tools {
    public enum EUserRole {
        Unknown,
        Dev,
        Test,
        Internal,
        Customer,
    }

	public enum ERunningMode {
		Unknown,
		CheckUpdateOnly,
        CheckAndInstallUpdate,
        Bootstrap,
        AutoDownload,
        UnattendedUpdate,
        SelfUpdateOnly
    }

    public enum EToastMessageId {
        Unknown,
        Downloading,
        DownloadFailed,
        Installing,
        Installed,
        InstallFailed,
        Uninstalling,
        Uninstalled,
		ContactAdmin,
	}
}
