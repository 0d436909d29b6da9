using System;
using System.Linq;

namespace weldaVo.Work.Tools
{
    /// <summary>
    /// The prerequisite installer runner class.
    /// </summary>
    public class PrerequisiteInstallerAgent : IAutoUpdatePrerequisiteInstallerAgent
    {
        /// <summary>
        /// The keyword of key hive 'HKEY_LOCAL_MACHINE'.
        /// </summary>
        private const string KEY_HIVE_HKEY_LOCAL_MACHINE = "HKEY_LOCAL_MACHINE";

        /// <summary>
        /// The keyword of key hive 'HKLM'.
        /// </summary>
        private const string KEY_HIVE_HKLM = "HKLM";

        /// <summary>
        /// The keyword of key hive 'HKEY_CURRENT_USER'.
        /// </summary>
        private const string KEY_HIVE_HKEY_CURRENT_USER = "HKEY_CURRENT_USER";

        /// <summary>
        /// The keyword of key hive 'HKCU'.
        /// </summary>
        private const string KEY_HIVE_HKCU = "HKCU";

        /// <summary>
        /// The keyword of key hive 'HKEY_CLASSES_ROOT'.
        /// </summary>
        private const string KEY_HIVE_HKEY_CLASSES_ROOT = "HKEY_CLASSES_ROOT";

        /// <summary>
        /// The keyword of key hive 'HKCR'.
        /// </summary>
        private const string KEY_HIVE_HKCR = "HKCR";

        /// <summary>
        /// The method to install the prerequisite.
        /// </summary>
        /// <param name="prerequisite">The prerequisite.</param>
        /// <param name="installPackageFilePath">The install package file path.</param>
        /// <returns>
        /// The installation process's result code.
        /// -10002: failed to install prereq, reason: an exception occurred!
        /// </returns>
        public int Install(RemoteUpdateInfoPrerequisite prerequisite, string installPackageFilePath)
        {
            if (prerequisite == null)
            {
                throw new ArgumentNullException(nameof(prerequisite));
            }

            // A prerequisite of unknown installer type is rejected before any process starts.
            if (prerequisite.InstallerTypeObject == EInstallerType.Unknown)
            {
                throw new ArgumentOutOfRangeException(nameof(prerequisite), "unkown prerequisite installer type");
            }

            if (string.IsNullOrEmpty(installPackageFilePath))
            {
                throw new ArgumentNullException(nameof(installPackageFilePath));
            }

            Log.Debug($"install prerequisite '{prerequisite.Id}'");

            // -10000 remains when no agent exists for the type or it started no process; -10002
            // marks an exception.
            int returnCode = -10000;

            IWorkProcess installerProcess = null;

            try
            {
                installerProcess = AutoUpdateInstallerAgentFactory.Create(prerequisite.InstallerTypeObject)?.StartPrerequisteInstaller(prerequisite, installPackageFilePath);

                if (installerProcess != null)
                {
                    // WaitForExit has no timeout here, so this call blocks until the installer
                    // ends.
                    if (!installerProcess.HasExited)
                    {
                        installerProcess.WaitForExit();
                    }

                    returnCode = installerProcess.ExitCode;

                    // Success and success-reboot-required both count as installed; the returned
                    // code still lets the caller see that a reboot is needed.
                    if (returnCode == (int)WErrorConstants.ERROR_SUCCESS || returnCode == (int)WErrorConstants.ERROR_SUCCESS_REBOOT_REQUIRED)
                    {
                        Log.Info($"successfully installed prerequisite '{prerequisite.Id}'");
                    }
                    else
                    {
                        Log.Error($"failed to install prerequisite '{prerequisite.Id}, error code: {returnCode}");
                    }
                }
            }
            catch (Exception exception)
            {
                Log.PublishException(ExceptionType.Errors, exception, string.Empty);

                returnCode = -10002;
            }

            Log.Debug($"return: {returnCode}");

            return returnCode;
        }

        /// <summary>
        /// Determines whether the prerequisite is installed.
        /// </summary>
        /// <param name="prerequisite">The prerequisite.</param>
        /// <returns>The indicator of whether prerequisite is installed.</returns>
        public bool IsInstalled(RemoteUpdateInfoPrerequisite prerequisite)
        {
            if (prerequisite == null)
            {
                throw new ArgumentNullException(nameof(prerequisite));
            }

            Log.Debug($"prerequisite id: '{prerequisite.Id}', install reg key name: '{prerequisite.InstalledRegKeyName}', value name: '{prerequisite.InstalledRegValueName}'");

            // Installed state is judged only from the registry, never from files.
            if (string.IsNullOrEmpty(prerequisite.InstalledRegKeyName))
            {
                Log.Debug("assume not installed, reason: missing 'installed reg key name'");

                return false;
            }

            // The indicator of its installed state is its install reg key name
            // Thus parse the reg key name into key hive and sub key
            string[] parts = prerequisite.InstalledRegKeyName.Split(new char[] { '/', '\\' });

            // Example: "HKLM/SOFTWARE\Vendor\App" splits into hive "HKLM" and subkey
            // "SOFTWARE\Vendor\App"; both separator kinds are accepted, and the subkey is rejoined
            // with backslashes.
            if (parts == null || parts.Length < 2)
            {
                Log.Debug("assume not installed, reason: cannot parse 'installed reg key name'");

                return false;
            }

            string keyHive = parts[0];

            // A leading separator leaves the hive empty.
            if (string.IsNullOrEmpty(keyHive))
            {
                Log.Debug("assume not installed, reason: missing key hive in 'installed reg key name'");

                return false;
            }

            string subKey = string.Join("\\", parts, 1, parts.Length - 1);

            // A trailing separator, as in "HKLM\", leaves the subkey empty.
            if (string.IsNullOrEmpty(subKey))
            {
                Log.Debug("assume not installed, reason: missing subkey in 'installed reg key name'");

                return false;
            }

            string value = string.Empty;

            // Hives are matched by prefix and ignoring case, so the full name and the short form
            // are both accepted.
            if (keyHive.StartsWith(KEY_HIVE_HKEY_LOCAL_MACHINE, StringComparison.OrdinalIgnoreCase) ||
                keyHive.StartsWith(KEY_HIVE_HKLM, StringComparison.OrdinalIgnoreCase))
            {
                value = RegHandler.LocalMachine.GetStringValue(subKey, prerequisite.InstalledRegValueName);

                // Check also in WOW6432Node if it is empty in non WOW6432 Node
                if (string.IsNullOrEmpty(value))
                {
                    // The 32-bit registry view is tried only for local machine, and only when the
                    // native view gave nothing.
                    value = RegHandler.LocalMachine.GetStringValue32(subKey, prerequisite.InstalledRegValueName);
                }
            }
            else if (keyHive.StartsWith(KEY_HIVE_HKEY_CURRENT_USER, StringComparison.OrdinalIgnoreCase) ||
                keyHive.StartsWith(KEY_HIVE_HKCU, StringComparison.OrdinalIgnoreCase))
            {
                value = RegHandler.CurrentUser.GetStringValue(subKey, prerequisite.InstalledRegValueName);
            }
            else if (keyHive.StartsWith(KEY_HIVE_HKEY_CLASSES_ROOT, StringComparison.OrdinalIgnoreCase) ||
                keyHive.StartsWith(KEY_HIVE_HKCR, StringComparison.OrdinalIgnoreCase))
            {
                value = RegHandler.ClassesRoot.GetStringValue(subKey, prerequisite.InstalledRegValueName);
            }
            else
            {
                // An unsupported hive leaves the value empty, so the result is not installed.
                Log.Error($"ignored, reason: hive '{keyHive}' in reg key name is not supported");
            }

            // Any non-empty value counts as installed; its content is not compared.
            bool isInstalled = !string.IsNullOrEmpty(value);

            Log.Debug($"return: {isInstalled}, installed reg key value: {value}");

            return isInstalled;
        }
    }
}
