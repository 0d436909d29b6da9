/*
 * Starts an installer package as an executable for both products and prerequisites, passing only
 * the configured command-line parameters. Both overrides feed one private helper, which logs the
 * call and starts the process. Unlike the msiexec path in the base class, this path adds no
 * log-file, reboot or patch arguments.
 */
using System.Text;

namespace weldaVo.Work.Tools
{
    public class ExecutableMsiInstallerAgent : MsiInstallerAgent
    {
        public override EInstallerType InstallerType => EInstallerType.Exe;

        protected override IWorkProcess StartInstallerProcess(LocalUpdateInfoProduct infoProd,
            LocalUpdateIniProduct iniProd, string installPackageFilePath)
        {
            return StartInstallerProcess(iniProd.CommandLineParameters, installPackageFilePath);            
        }

        public override IWorkProcess StartPrerequisteInstaller(RemoteUpdateInfoPrerequisite prerequisite,
            string installPackageFilePath)
        {
            return StartInstallerProcess(prerequisite.CommandLineParameters, installPackageFilePath);            
        }

        private IWorkProcess StartInstallerProcess(string commandLineParameters, string installPackageFilePath)
        {
            // The StringBuilder adds nothing to the parameter string. A null parameter string
            // gives an empty argument string, because the StringBuilder(string) constructor treats
            // null as empty.
            var args = new StringBuilder(commandLineParameters);

            var argsAsStr = args.ToString();

            Log.Debug("run '" + installPackageFilePath + "' with args '" + argsAsStr + "'");

            return WorkProcess.StartWithArguments(installPackageFilePath, argsAsStr);      
        }  
    }
}
