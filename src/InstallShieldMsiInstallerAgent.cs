/*
 * Starts an InstallShield setup executable silently for products and prerequisites. The helper
 * puts a verbose log path and the configured parameters inside one quoted /v argument. The log
 * file is picked by the product or prerequisite id.
 */
using System.Text;

namespace weldaVo.Work.Tools
{
    public class InstallShieldMsiInstallerAgent : MsiInstallerAgent
    {
        public override EInstallerType InstallerType => EInstallerType.Isexe;

        protected override IWorkProcess StartInstallerProcess(LocalUpdateInfoProduct infoProd,
            LocalUpdateIniProduct iniProd, string installPackageFilePath)
        {
            return StartInstallerProcess(infoProd.Id, iniProd.CommandLineParameters, installPackageFilePath);            
        }

        public override IWorkProcess StartPrerequisteInstaller(RemoteUpdateInfoPrerequisite prerequisite,
            string installPackageFilePath)
        {
            return StartInstallerProcess(prerequisite.Id, prerequisite.CommandLineParameters, installPackageFilePath);            
        }

        private IWorkProcess StartInstallerProcess(string prodId, string commandLineParameters, string installPackageFilePath)
        {
            // The whole /v value is wrapped in quotes, so the log path inside it needs escaped
            // quotes. For example, parameters P and log path L give: /clone_wait /w /s /v"/l*v
            // \"L\" P".
            var args = new StringBuilder()
                .Append("/clone_wait /w /s /v\"/l*v \\\"")
                .Append(GetLogFilePath(prodId))
                .Append("\\\" ")
                .Append(commandLineParameters)
                .Append("\"");          

            var argsAsStr = args.ToString();

            Log.Debug("run '" + installPackageFilePath + "' with args '" + argsAsStr + "'");

            return WorkProcess.StartWithArguments(installPackageFilePath, argsAsStr);      
        }  
    }
}
