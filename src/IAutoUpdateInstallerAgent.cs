/*
 * Declares an installer driver for one EInstallerType, whose install, uninstall and silent repair
 * calls return int codes. It also reports the installed product and starts prerequisite installers
 * as processes. Uninstall can set its ref flag to ask for a retry with a compatible installer.
 */
namespace weldaVo.Work.Tools {
	public interface IAutoUpdateInstallerAgent {
        EInstallerType InstallerType { get; }
        int Install(LocalUpdateInfoProduct infoProd, LocalUpdateIniProduct iniProd, string installPackageFilePath);
        int Uninstall(LocalUpdateInfoProduct infoProd, LocalUpdateIniProduct iniProd, ref bool retryWithCompatibleInstaller);
        AutoUpdateProduct GetInstalledProduct(LocalUpdateIniProduct iniProd);
        IWorkProcess StartPrerequisteInstaller(RemoteUpdateInfoPrerequisite prerequisite, string installPackageFilePath);
        int SilentRepair(LocalUpdateInfoProduct infoProd, LocalUpdateIniProduct iniProd);
    }
}
