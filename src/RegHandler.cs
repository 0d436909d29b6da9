/*
 * Reads and writes Windows registry values in the current-user, local-machine and classes-root
 * hives through three nested static classes, and derives the Windows version, Office version,
 * Office bitness and an Office app path from them. Local-machine readers open the base key with an
 * explicit 64-bit or 32-bit view, and the Office bitness and app-path lookups try 64-bit first,
 * then 32-bit. GetStringValue overloads turn any stored value into text and fall back to a default
 * when the key or value is absent; setters create missing keys and log an error when creation
 * yields null.
 */
using Microsoft.Win32;
using System;
using System.Linq;
using System.Text.RegularExpressions;

namespace weldaVo.Work.Tools {
    public static class RegHandler {
        private const string KEY_WINDOWS_CURRENT_VERSION = "Software\\Microsoft\\Windows NT\\CurrentVersion";
        private const string KEY_WORD_APPLICATION_CURRENT_VERSION = "Word.Application\\CurVer";
        private const string KEY_OFFICE_OUTLOOK = @"Software\Microsoft\Office\{0}\Outlook";
        private const string KEY_APP_PATHS_WORD = @"Software\Microsoft\Windows\CurrentVersion\App Paths\winword.exe";
        private const string KEY_APP_PATHS_EXCEL = @"Software\Microsoft\Windows\CurrentVersion\App Paths\excel.exe";
        private const string KEY_APP_PATHS_POWERPOINT = @"Software\Microsoft\Windows\CurrentVersion\App Paths\powerpnt.exe";

        private const string VALUE_PRODUCT_NAME = "ProductName";
        private const string VALUE_MAJOR_VERSION = "CurrentMajorVersionNumber";
        private const string VALUE_MINOR_VERSION = "CurrentMinorVersionNumber";
        private const string VALUE_BUILD_NUMBER = "CurrentBuildNumber";
        private const string VALUE_UBR = "UBR";
        private const string VALUE_BITNESS = "Bitness";



        public static class CurrentUser {
            /// <summary>
            /// Returns the stored value; when it is missing or empty, calls setValueCallback,
            /// writes the result as a string and returns it. For example, no stored value plus a
            /// callback giving "abc" stores and returns "abc". Returns string.Empty without calling
            /// back if the key cannot be created.
            /// </summary>
            public static string GetOrSetStringValue(string subkey, string name, Func<string> setValueCallback) {
                string value = string.Empty;
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(subkey)) {
                    if (key == null) {
                        Log.Error("Create sub key failed, value: " + subkey);
                        return value;
                    }
                    // The null-conditional keeps a missing value as null, so the empty check below
                    // catches it.
                    value = key.GetValue(name, null)?.ToString();
                    if (string.IsNullOrEmpty(value)) {
                        value = setValueCallback.Invoke();
                        key.SetValue(name, value, RegistryValueKind.String);
                    }
                }

                return value;
            }

            public static string GetStringValue(string subkey, string name) {
                return GetStringValue(subkey, name, null);
            }

            /// <summary>
            /// A missing key or value leaves defaultValue; any other value becomes text through
            /// ToString, so DWORD 1 gives "1".
            /// </summary>
            public static string GetStringValue(string subkey, string name, string defaultValue) {
                string value = defaultValue;
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(subkey, false)) {
                    object regValue = key?.GetValue(name, null);
                    if (regValue != null) {
                        value = regValue.ToString();
                    }
                }
                return value;
            }

            /// <summary>
            /// Creates the key path if needed and overwrites any same-named value as a string.
            /// </summary>
            public static void SetStringValue(string subkey, string name, string value) {
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(subkey)) {
                    if (key == null) {
                        Log.Error("Create sub key failed, value: " + subkey);
                        return;
                    }

                    key.SetValue(name, value, RegistryValueKind.String);
                }
            }
        }

        /// <summary>
        /// Readers ending in 32 use the 32-bit registry view and the other readers the 64-bit view;
        /// setters write through Registry.LocalMachine, which is the process's default view.
        /// </summary>
        public static class LocalMachine {
            /// <summary>
            /// Builds the Windows product name and a four-part version from the CurrentVersion key.
            /// Returns null unless all five values exist and parse; for example, 10, 0, "19045" and
            /// 123 give 10.0.19045.123.
            /// </summary>
            public static AutoUpdateProduct GetOperationSystem() {
                AutoUpdateProduct ret = null;
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(KEY_WINDOWS_CURRENT_VERSION, false)) {
                    object product = key.GetValue(VALUE_PRODUCT_NAME, null);
                    object majorVer = key.GetValue(VALUE_MAJOR_VERSION, null);
                    object minorVer = key.GetValue(VALUE_MINOR_VERSION, null);
                    object buildNum = key.GetValue(VALUE_BUILD_NUMBER, null);
                    object ubr = key.GetValue(VALUE_UBR, null);

                    if (product != null && majorVer != null && minorVer != null && buildNum != null && ubr != null
                        && Version.TryParse($"{majorVer}.{minorVer}.{buildNum}.{ubr}", out Version ver)) {
                        ret = new AutoUpdateProduct() {
                            Name = product.ToString(),
                            VersionObject = ver,
                        };
                    }
                }

                return ret;
            }

            /// <summary>
            /// Reads the Outlook Bitness value for the given Office version, 64-bit view first,
            /// then 32-bit, and returns it lower-cased, so a stored "X64" gives "x64". Returns
            /// string.Empty for a null version or when neither view has the value.
            /// </summary>
            public static string GetOfficeBitness(Version officeVer) {
                if (officeVer == null) {
                    Log.Warn("cannot get office bitness, reason: null office version object");
                    return string.Empty;
                }
                // ToString(2) keeps only major.minor, so Version(16, 0) yields the path segment
                // "16.0".
                string subKey = string.Format(KEY_OFFICE_OUTLOOK, officeVer.ToString(2));
                string bitness = GetStringValue(subKey, VALUE_BITNESS);
                if (string.IsNullOrEmpty(bitness)) {
                    bitness = GetStringValue32(subKey, VALUE_BITNESS);
                }

                Log.Debug($"Outlook ({officeVer.ToString(2)}) bitness: {bitness}");
                return string.IsNullOrEmpty(bitness) ? string.Empty : bitness.ToLowerInvariant();
            }

            /// <summary>
            /// Returns the default value of the first App Paths key that has one, trying Word, then
            /// Excel, then PowerPoint, each in the 64-bit view before the 32-bit view; returns
            /// string.Empty otherwise.
            /// </summary>
            public static string GetOfficeAppPath() {
                string[] keyPaths = new[] { KEY_APP_PATHS_WORD, KEY_APP_PATHS_EXCEL, KEY_APP_PATHS_POWERPOINT };
                foreach (string keyPath in keyPaths) {
                    // An empty value name reads the key's unnamed default value.
                    string valStr = GetStringValue(keyPath, "");
                    if (string.IsNullOrEmpty(valStr)) {
                        valStr = GetStringValue32(keyPath, "");
                    }

                    if (!string.IsNullOrEmpty(valStr)) {
                        return valStr;
                    }
                }

                return string.Empty;
            }

            public static string GetStringValue(string subkey, string name) {
                return GetStringValue(subkey, name, null, RegistryView.Registry64);
            }

            public static string GetStringValue(string subkey, string name, string defaultValue) {
                return GetStringValue(subkey, name, defaultValue, RegistryView.Registry64);
            }

            /// <summary>
            /// An explicit view lets callers pick the 64-bit or 32-bit hive whatever the process
            /// bitness; a missing subkey or value leaves defaultValue.
            /// </summary>
            private static string GetStringValue(string subkey, string name, string defaultValue, RegistryView view) {
                string value = defaultValue;
                using (RegistryKey root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
                using (RegistryKey key = root?.OpenSubKey(subkey, false)) {
                    object regValue = key?.GetValue(name, null);
                    if (regValue != null) {
                        value = regValue.ToString();
                    }
                }
                return value;
            }

            public static string GetStringValue32(string subkey, string name) {
                return GetStringValue(subkey, name, null, RegistryView.Registry32);
            }

            public static string GetStringValue32(string subkey, string name, string defaultValue) {
                return GetStringValue(subkey, name, defaultValue, RegistryView.Registry32);
            }

            /// <summary>
            /// Returns the full path of the first direct subkey of keyPath for which predicate is
            /// true, in GetSubKeyNames order. Returns string.Empty when the key is missing, has no
            /// subkeys, or nothing matches.
            /// </summary>
            public static string Find(string keyPath, Func<RegistryKey, bool> predicate) {
                return Find(keyPath, predicate, RegistryView.Registry64);
            }

            public static string Find32(string keyPath, Func<RegistryKey, bool> predicate) {
                return Find(keyPath, predicate, RegistryView.Registry32);
            }

            private static string Find(string keyPath, Func<RegistryKey, bool> predicate, RegistryView view) {
                string ret = string.Empty;
                using (RegistryKey root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
                using (RegistryKey queryKey = root?.OpenSubKey(keyPath, false)) {
                    string[] subKeys = queryKey?.GetSubKeyNames();
                    if (subKeys == null || !subKeys.Any()) {
                        return string.Empty;
                    }

                    foreach (string subKey in queryKey.GetSubKeyNames()) {
                        // Each subkey is opened read-only and disposed once predicate returns, so
                        // predicate must not keep the key; it receives null if the subkey cannot
                        // be found.
                        using (RegistryKey keyNode = queryKey.OpenSubKey(subKey, false)) {
                            if (predicate.Invoke(keyNode)) {
                                // TrimEnd avoids a doubled separator: keyPath Software\Foo\ with
                                // subkey Bar gives Software\Foo\Bar.
                                ret = keyPath.TrimEnd('\\') + "\\" + subKey;
                                break;
                            }
                        }
                    }
                }

                return ret;
            }

            /// <summary>
            /// Calls parser once for each direct subkey of parentKeyName in the 64-bit view; does
            /// nothing when the key is missing or has no subkeys.
            /// </summary>
            public static void EnumSubkeys(string parentKeyName, Action<RegistryKey> parser) {
                EnumSubkeys(parentKeyName, parser, RegistryView.Registry64);
            }

            public static void EnumSubkeys32(string parentKeyName, Action<RegistryKey> parser) {
                EnumSubkeys(parentKeyName, parser, RegistryView.Registry32);
            }

            private static void EnumSubkeys(string parentKeyName, Action<RegistryKey> parser, RegistryView view) {
                using (RegistryKey root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
                using (RegistryKey parentKey = root?.OpenSubKey(parentKeyName, false)) {
                    string[] subKeys = parentKey?.GetSubKeyNames();
                    if (subKeys == null || !subKeys.Any()) {
                        return;
                    }

                    foreach (string subKey in parentKey.GetSubKeyNames()) {
                        // The handle is disposed once parser returns, so parser must read what it
                        // needs during the call.
                        using (RegistryKey keyNode = parentKey.OpenSubKey(subKey, false)) {
                            parser.Invoke(keyNode);
                        }
                    }
                }
            }

            /// <summary>
            /// Stores true as DWORD 1 and false as DWORD 0.
            /// </summary>
            public static void SetBooleanValue(string subkey, string name, bool value) {
                SetValue(subkey, name, value ? 1 : 0, RegistryValueKind.DWord);
            }

            public static void SetStringValue(string subkey, string name, string value) {
                SetValue(subkey, name, value, RegistryValueKind.String);
            }

            /// <summary>
            /// Creates the key path if absent and overwrites any same-named value; logs and skips
            /// the write when creation returns null.
            /// </summary>
            private static void SetValue(string subkey, string name, object value, RegistryValueKind kind) {
                using (RegistryKey key = Registry.LocalMachine.CreateSubKey(subkey)) {
                    if (key == null) {
                        Log.Error("Create sub key failed, value: " + subkey);
                        return;
                    }

                    key.SetValue(name, value, kind);
                }
            }
        }

        /// <summary>
        /// HKEY_CLASSES_ROOT helpers with the same read and write pattern as CurrentUser.
        /// </summary>
        public static class ClassesRoot {
            /// <summary>
            /// Takes the major Office version from the default value of Word.Application\CurVer, so
            /// "Word.Application.16" gives Version 16.0. Returns null when the key is missing or
            /// the text does not end in that pattern.
            /// </summary>
            public static Version GetOfficeVersion() {
                // The string.Empty default hands Regex.Match an empty string for a missing key,
                // since a null input would throw.
                Match verNum = Regex.Match(GetStringValue(KEY_WORD_APPLICATION_CURRENT_VERSION, "", string.Empty), @"Word\.Application\.(?<ver>\d+)$", RegexOptions.IgnoreCase);
                if (!verNum.Success) {
                    return null;
                }

                // The minor part is 0, so ToString(2) on the result gives "16.0", the form
                // GetOfficeBitness builds its key path from.
                return new Version(int.Parse(verNum.Groups["ver"].ToString()), 0);
            }

            public static string GetStringValue(string subkey, string name) {
                return GetStringValue(subkey, name, null);
            }

            public static string GetStringValue(string subkey, string name, string defaultValue) {
                string value = defaultValue;
                using (RegistryKey key = Registry.ClassesRoot.OpenSubKey(subkey, false)) {
                    object regValue = key?.GetValue(name, null);
                    if (regValue != null) {
                        value = regValue.ToString();
                    }
                }
                return value;
            }

            public static void SetBooleanValue(string subkey, string name, bool value) {
                SetValue(subkey, name, value ? 1 : 0, RegistryValueKind.DWord);
            }

            public static void SetStringValue(string subkey, string name, string value) {
                SetValue(subkey, name, value, RegistryValueKind.String);
            }

            private static void SetValue(string subkey, string name, object value, RegistryValueKind kind) {
                using (RegistryKey key = Registry.ClassesRoot.CreateSubKey(subkey)) {
                    if (key == null) {
                        Log.Error("Create sub key failed, value: " + subkey);
                        return;
                    }

                    key.SetValue(name, value, kind);
                }
            }
        }

    }
}
