/*
 * Installs, patches and uninstalls MSI packages through msiexec.exe. It also serves as the base
 * for the executable and InstallShield agents, which replace only the way the installer is
 * started. Installed products are found by the ini entry's two upgrade codes, using the product id
 * as the expected display name. An install builds an msiexec command line with reboot suppressed
 * and a verbose log for that product. An uninstall looks up the installed product code, runs
 * msiexec /x and waits for the exit code.
 */
using System;
using System.Text;
using weldaVo.Work.Tools.Properties;

namespace weldaVo.Work.Tools
{
    public class MsiInstallerAgent : AutoUpdateInstallerAgent
    {
        private const string MSIEXEC_FILE_NAME = "msiexec.exe";

        public override EInstallerType InstallerType => EInstallerType.Msi;

        public override AutoUpdateProduct GetInstalledProduct(LocalUpdateIniProduct iniProd)
        {
            Log.Debug($"msi installation lookup on product '{iniProd.ProductId}', via upgrade code, '{iniProd.ProductGuid1}' or '{iniProd.ProductGuid2}'");

            // The product id is also the expected installed product name, so a product found by
            // upgrade code under a different name is not returned.
            return InstalledProductHandler.GetInstalledProductByUpgradeCode(iniProd.ProductGuid1, iniProd.ProductGuid2, iniProd.ProductId);
        }
        
        protected override IWorkProcess StartInstallerProcess(LocalUpdateInfoProduct infoProd,
            LocalUpdateIniProduct iniProd, string installPackageFilePath)
        {
            // A run counts as a patch install when the product is already installed and rollback
            // is off. For example, Installed=true with EnableRollback=false adds the reinstall
            // properties, while EnableRollback=true runs a plain /i.
            return StartInstallerProcess(infoProd.Id, iniProd.CommandLineParameters, infoProd.Installed && !iniProd.EnableRollback, installPackageFilePath);
        }

        public override IWorkProcess StartPrerequisteInstaller(RemoteUpdateInfoPrerequisite prerequisite,
            string installPackageFilePath)
        {
            // Prerequisites never get the reinstall properties.
            return StartInstallerProcess(prerequisite.Id, prerequisite.CommandLineParameters, false, installPackageFilePath);
        }

        private IWorkProcess StartInstallerProcess(string prodId, string commandLineParameters, bool isPatchInstall, string installPackageFilePath)
        {
            // Builds arguments such as "PARAMS REBOOT=ReallySuppress /l*v "log" /i "pkg"", with
            // the extra reinstall properties appended only for a patch install.
            var args = new StringBuilder(commandLineParameters)
                .Append(" REBOOT=ReallySuppress /l*v \"")
                .Append(GetLogFilePath(prodId))
                .Append("\" ")
                .Append("/i \"")
                .Append(installPackageFilePath)
                .Append("\"")
                .Append(isPatchInstall? " REINSTALLMODE=vomus REINSTALL=ALL" : "");

            var argsAsStr = args.ToString();

            Log.Debug("run '" + MSIEXEC_FILE_NAME + "' with args '" + argsAsStr + "'");

            return WorkProcess.StartWithArguments(MSIEXEC_FILE_NAME, argsAsStr);
        }

        public override int Uninstall(LocalUpdateInfoProduct infoProd, LocalUpdateIniProduct iniProd, ref bool retryWithCompatibleInstaller)
        {
            if (infoProd == null)
            {
                throw new ArgumentNullException(nameof(infoProd));
            }

            if (iniProd == null)
            {
                throw new ArgumentNullException(nameof(iniProd));
            }

            Log.Debug($"uninstall product '{infoProd.Id}'");

            // default error code if reach catch clause
            var ret = -10000;

            try
            {
                // Only an AutoUpdateMsiProduct carries the product code that msiexec /x needs. Any
                // other result, including null, returns -10001.
                if(!(GetInstalledProduct(iniProd) is AutoUpdateMsiProduct prod))
                {
                    Log.Error($"failed to uninstall product '{infoProd.Id}', reason: cannot find installed product in the registry");
                    return -10001;
                }

                Log.Debug("installed product version: " + prod.Version);

                // /qb runs the uninstall with basic UI. A product code C gives the arguments "/x C
                // /qb".
                var args = new StringBuilder().Append("/x ").Append(prod.ProductCode).Append(" /qb");

                var argsAsStr = args.ToString();
                Log.Debug("run '" + MSIEXEC_FILE_NAME + "' with args '" + argsAsStr + "'");

                var process = WorkProcess.StartWithArguments(MSIEXEC_FILE_NAME, argsAsStr);
                // If no process is returned, ret keeps -10000 and that value is returned.
                if (process != null)
                {
                    if (!process.HasExited)
                    {
                        process.WaitForExit();
                    }

                    ret = process.ExitCode;
                    // Success and success-with-reboot-required both count as uninstalled. The raw
                    // exit code is returned in either case.
                    if (ret == NativeMethods.ERROR_SUCCESS ||
                        ret == NativeMethods.ERROR_SUCCESS_REBOOT_REQUIRED)
                    {
                        Log.Info($"successfully uninstalled product '{infoProd.Id}'");
                    }
                    else
                    {
                        Log.Error($"failed to uninstall product '{infoProd.Id}', error code: {ret}");
                    }
                }
            }
            catch (Exception ex)
            {
                Log.PublishException(ExceptionType.Errors, ex);
                // -10002 marks an exception, which keeps it apart from -10001 (product not found)
                // and -10000 (no process started).
                ret = -10002;
            }

            Log.Debug($"return: {ret}");
            return ret;
        }
    }
}
