/*
 * Reads INI files through GetPrivateProfileString and drives installs and uninstalls of WiX bundle
 * or MSI products. WIniFile gives subclasses value, section and key reads against IniFilePath,
 * returning empty text or an empty array instead of null. WixInstallerAgent finds an installed
 * product by bundle display name first and then by two upgrade codes. It appends /norestart to
 * every launch and uninstalls through the cached bundle. WixUnattendedInstallerAgent reuses that
 * launch path with /passive turned into /quiet and does not support uninstall.
 */
using System;
using System.Diagnostics;

namespace weldaVo.Work.Tools
{
    public abstract class WIniFile
    {
        #region protected

        /// <summary>
        /// Subclasses must set this before any read; every native call takes it as the file name.
        /// </summary>
        protected string IniFilePath { get; set; }

        protected WIniFile() { }

        // ini input format
        //      locahost
        // where localhost is section name
        protected string IniReadValue(string section, string key)
        {
            // A null or empty section or key returns empty text; passing null to the API would
            // list names rather than read one value.
            if (string.IsNullOrEmpty(section) || string.IsNullOrEmpty(key))
            {
                return string.Empty;
            }

            // The API copies at most 4096 characters, including the terminator, and truncates
            // longer values.
            int bufferSize = 4096;
            char[] buffer = new char[bufferSize];

            // A zero return covers an empty value and a missing key, section or file, since the
            // default is empty.
            if (NativeMethods.GetPrivateProfileString(section, key, "", buffer, bufferSize, IniFilePath) == 0)
            {
                return string.Empty;
            }

            // The string spans the whole buffer, so trailing NULs are trimmed first and
            // surrounding whitespace second.
            return (new string(buffer)).Trim('\0').Trim();
        }

        // ini input format
        //      locahost
        // where localhost is section name
        protected string[] IniReadSections()
        {
            string[] sections = null;
            try
            {
                int bufferSize = 4096;
                char[] buffer = new char[bufferSize];

                // With a null section the API writes every section name followed by a NUL, plus
                // one final NUL. For A, NUL, B, NUL, NUL the NUL trim leaves A NUL B, and the
                // split gives A and B.
                if (NativeMethods.GetPrivateProfileString(null, null, "", buffer, bufferSize, IniFilePath) != 0) // pass null, null for section name to retrieve section names
                {
                    // sections contains multiple sub-string terminated byte "\0"
                    sections = (new string(buffer)).Trim('\0').Split('\0');
                }
            }
            catch (Exception ex)
            {
                Log.PublishException(ExceptionType.Errors, ex);
            }

            // Never null: on a zero return or a caught exception an empty array is returned.
            return sections ?? new string[0];
        }

        // ini input format
        //      locahost
        // where localhost is section name
        protected string[] IniReadKeys(string section)
        {
            // Unlike IniReadSections this method has no try, so exceptions from the native call
            // reach the caller.
            if (string.IsNullOrEmpty(section))
            {
                return new string[0];
            }

            int bufferSize = 4096;
            char[] buffer = new char[bufferSize];

            // A null key with a real section makes the API list that section's key names in the
            // same NUL-separated form.
            if (NativeMethods.GetPrivateProfileString(section, null, "", buffer, bufferSize, IniFilePath) == 0)
            {
                return new string[0];
            }

            // keys contains multiple sub-string terminated byte "\0"
            return (new string(buffer)).Trim('\0').Split('\0');
        }
        #endregion
    }

    // weldaVo.Work.Desktop.for.Windows_19.2.000.f_suite.x86.17.0.0.108.msi - unattended
    public class WixUnattendedInstallerAgent : WixInstallerAgent
    {
        #region Overrides
        protected override IWorkProcess StartInstallerProcess(string commandLineParameters, string installPackageFilePath)
        {
            // Null or empty parameters skip the rewrite and go straight to the base, which still
            // appends /norestart.
            if (!string.IsNullOrEmpty(commandLineParameters))
            {
                // replace caller-sent /PASSIVE with /QUIET for unattended update via command-line call
                commandLineParameters = System.Text.RegularExpressions.Regex.Replace(commandLineParameters, "/passive", "/quiet", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            }

            // Matching ignores case, so /PASSIVE /log x becomes /quiet /log x, and then /quiet
            // /log x /norestart in the base.
            return base.StartInstallerProcess(commandLineParameters, installPackageFilePath);
        }

        // public
        public override int Uninstall(LocalUpdateInfoProduct infoProd, LocalUpdateIniProduct iniProd, ref bool retryWithCompatibleInstaller)
        {
            // Always throws; nothing here returns a code or sets retryWithCompatibleInstaller.
            throw new NotImplementedException("uninstall is not supported for unattended wix update");
        }
        #endregion
    }

    public class WixInstallerAgent : AutoUpdateInstallerAgent
    {
        #region Public methods

        public override EInstallerType InstallerType
        {
            get
            {
                return EInstallerType.Wixexe;
            }
        }

        public override AutoUpdateProduct GetInstalledProduct(LocalUpdateIniProduct iniProd)
        {
            // DisplayName matching name is Support Tool.AgentServices.19.2.000.f_suite.x86.17.0.0.108_unified_6.1.0.12.msi. This will be deprecated after AgentServices build 19
            string expectedDispName = iniProd.ProductId;
            // The ini ProductId doubles as the expected display name, and Support Tool is first
            // renamed to weldaVo Support Tool.
            if (expectedDispName.Equals("Support Tool", StringComparison.OrdinalIgnoreCase))
            {
                expectedDispName = "weldaVo Support Tool";
            }

            Log.Debug($"bundle installation lookup on product '{expectedDispName}'");
            AutoUpdateProduct installedProd = InstalledProductHandler.GetInstalledBundleProduct(expectedDispName);

            // Fallback when no bundle entry matches: an MSI lookup by either upgrade code that
            // accepts the expected name or its alternative.
            if (installedProd == null)
            {
                string altDisplayName = GetAlternativeProductDisplayName(expectedDispName);
                Log.Debug($"msi installation lookup on product '{expectedDispName}' (alt: {altDisplayName}), via upgrade code, '{iniProd.ProductGuid1}' or '{iniProd.ProductGuid2}'");
                installedProd = InstalledProductHandler.GetInstalledProductByUpgradeCode(iniProd.ProductGuid1, iniProd.ProductGuid2, expectedDispName, altDisplayName);
                if (installedProd != null)
                {
                    Log.Info($"product was installed via msi instead of wix, installed name: {installedProd.Name}");
                }
            }

            return installedProd;
        }

        // return alternative product display name if found
        private string GetAlternativeProductDisplayName(string expectedDispName)
        {
            // agent build 12 upgrade or uninstall across wrapper and msi
            string altProductDisplayName = string.Empty;
            // Both architecture-specific desktop names map to weldaVo Work Desktop for Windows,
            // and weldaVo Support Tool maps to Support Tool; any other name yields empty text. So
            // an ini id of Support Tool is looked up as weldaVo Support Tool, with Support Tool as
            // its alternative.
            if (expectedDispName.Equals("weldaVo Work Desktop for Windows x64", StringComparison.OrdinalIgnoreCase) ||
                expectedDispName.Equals("weldaVo Work Desktop for Windows x86", StringComparison.OrdinalIgnoreCase))
            {
                altProductDisplayName = "weldaVo Work Desktop for Windows";
            }
            else if (expectedDispName.Equals("weldaVo Support Tool", StringComparison.OrdinalIgnoreCase))
            {
                altProductDisplayName = "Support Tool";
            }

            return altProductDisplayName;
        }

        #endregion

        #region Overrides

        protected override IWorkProcess StartInstallerProcess(LocalUpdateInfoProduct infoProd, LocalUpdateIniProduct iniProd, string installPackageFilePath)
        {
            return StartInstallerProcess(iniProd.CommandLineParameters, installPackageFilePath);
        }

        protected virtual IWorkProcess StartInstallerProcess(string commandLineParameters, string installPackageFilePath)
        {
            // wix/msi bundle - always apply '/norestart'
            // /quiet by default in WProduct.ini
            string args = new System.Text.StringBuilder(commandLineParameters).Append(" /norestart").ToString();

            Log.Debug($"run '{installPackageFilePath}' with args '{args}'");
            return WorkProcess.StartWithArguments(installPackageFilePath, args);
        }

        // public
        public override IWorkProcess StartPrerequisteInstaller(RemoteUpdateInfoPrerequisite prerequisite, string installPackageFilePath)
        {
            // Prerequisites share the same launch path, so they also get /norestart and, in the
            // unattended subclass, the /passive rewrite.
            return StartInstallerProcess(prerequisite.CommandLineParameters, installPackageFilePath);
        }

        public override int Uninstall(LocalUpdateInfoProduct infoProd, LocalUpdateIniProduct iniProd, ref bool retryWithCompatibleInstaller)
        {
            if (infoProd == null) { throw new ArgumentNullException("infoProd"); }
            if (iniProd == null) { throw new ArgumentNullException("iniProd"); }

            Log.Debug($"uninstall product '{infoProd.Id}'");

            int ret = -10000;

            try
            {
                // query installed product, resulted product must be a match by expected display name
                AutoUpdateBundleProduct installedProd = GetInstalledProduct(iniProd) as AutoUpdateBundleProduct;
                // The as cast turns any product that is not an AutoUpdateBundleProduct into null,
                // so that case also takes this path and asks the caller to retry.
                if (installedProd == null)
                {
                    Log.Error($"failed to uninstall product '{infoProd.Id}', reason: cannot find installed product in the registry");

                    retryWithCompatibleInstaller = true;

                    return -10001;
                }

                Log.Debug($"installed product version: {installedProd.Version}");

                // 'hardcode':: /uninstall /passive
                string uninstallArgs = "/uninstall /passive";
                // The cached bundle runs with fixed switches; the ini command line is not used for
                // uninstall.
                Log.Debug($"run '{installedProd.BundleCachePath}' with args '{uninstallArgs}'");
                IWorkProcess wp = WorkProcess.StartWithArguments(installedProd.BundleCachePath, uninstallArgs);
                if (wp != null)
                {
                    if (!wp.HasExited)
                    {
                        wp.WaitForExit();
                    }

                    // 0 and 3010 count as success; unlike the Sxs agent, no toast is shown, and
                    // any other exit code is returned as is. If no process started, the result
                    // stays -10000.
                    ret = wp.ExitCode;

                    // 3010 is ERROR_SUCCESS_REBOOT_REQUIRED
                    if (ret == (int)WErrorConstants.ERROR_SUCCESS || ret == (int)WErrorConstants.ERROR_SUCCESS_REBOOT_REQUIRED)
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

                ret = -10002;
            }

            Log.Debug($"return: {ret}");
            return ret;
        }
        #endregion
    }
}
