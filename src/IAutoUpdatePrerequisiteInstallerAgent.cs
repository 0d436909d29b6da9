/*
 * Declares a check for whether a prerequisite is installed, and an install call that returns an
 * int code.
 */
namespace weldaVo.Work.Tools {
    public interface IAutoUpdatePrerequisiteInstallerAgent {
        bool IsInstalled(RemoteUpdateInfoPrerequisite prerequisite);
        int Install(RemoteUpdateInfoPrerequisite prerequisite, string installPackageFilePath);
    }
}
