using System;

namespace weldaVo.Work.Tools
{
    public static class WEnvironment
    {
        #region const
        // load from file - singleton member
        public static IWCmdLineArgs CmdLineArgs { get; set; }

        // app working user role
        public static EUserRole UserRole { get; set; }

        /// <summary>
        /// Each folder is fixed under ProgramData or Program Files; the paths are not read from
        /// settings.
        /// </summary>
        public enum SpecialFolder { CentralizedConfigs, Configs, Logs, UpdateDownloads, UpdaterBits, UpdaterDownloads, AgentServicesBits, weldaVoInstallerBits }

        // WFileSystem
        public static string GetFolderPath(SpecialFolder eFolder)
        {
            switch (eFolder)
            {
                // config files that belongs to 'AgentServices' or 2nd class citizen
                case SpecialFolder.CentralizedConfigs: return System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "weldaVo\\AgentServices\\CentralizedConfigs");
                // 4.2.3.2 => the config channel must be in %ProgramData%\weldaVo\AgentServices\Configs\AUC Channel
                case SpecialFolder.Configs: return System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "weldaVo\\AgentServices\\Configs");
                // used by self-update (AR-10065)
                case SpecialFolder.UpdaterBits: return System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "weldaVo\\Installer");
                // for debug
                case SpecialFolder.Logs: return System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "weldaVo\\AgentServices\\Logs");
                // default download folder for all Work-component updates, if a product fails to honor the download folder, use this instead
                case SpecialFolder.UpdateDownloads: return System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "weldaVo\\AgentServices\\Updates");
                // is using the download folder
                case SpecialFolder.UpdaterDownloads: return System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "weldaVo\\AgentServices\\Updates\\weldaVoUpdater");

                // Agent installation folder, e.g. C:\Program Files\weldaVo\AgentServices
                // can be referenced to by WorkApp, if exists
                case SpecialFolder.AgentServicesBits: return System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "weldaVo\\AgentServices");
                // temporary install 3rd party dependency package before installing product package, e.g. 'ProductPrerequisites'
                case SpecialFolder.weldaVoInstallerBits: return System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "weldaVo\\Installer");

                // A new enum member without a case here fails at runtime, not at compile time.
                default: throw new NotImplementedException(string.Format("{0} is not supported", eFolder));
            }
        }

        /// <summary>
        /// Uses the network domain when it can be read, and otherwise falls back to the user's
        /// domain. Failures are logged as warnings only.
        /// </summary>
        public static string GetDomainName()
        {
            string domainName = string.Empty;
            try
            {
                domainName = WorkIPGlobalProperties.DomainName();
            }
            catch (Exception ex)
            {
                Log.PublishException(ExceptionType.Warnings, ex, "WorkIPGlobalProperties.DomainName");
            }

            if (string.IsNullOrEmpty(domainName))
            {
                domainName = WorkEnvironment.UserDomainName();
            }

            return domainName;
        }
        #endregion
    }
}
