/*
 * Exposes the updater's settings as static properties over registry string values, all under one
 * AutoUpdate key path. Configuration flags and limits are read from the local-machine hive. The
 * selected channel record, timestamps and role-instance GUID use the current-user hive. Booleans
 * are parsed with ToBoolean and integers with ToInteger, with a built-in default when a value is
 * absent or unusable. Every access goes to the registry, and nothing is cached between calls.
 */
using System;

namespace weldaVo.Work.Tools
{
    public static class WOptionsSettings
    {
        #region Settings values

#region User-specific GUID for user role instances

        public static string UserRoleInstance
        {
            get
            {
                // The delegate supplies a fresh GUID string for GetOrSetStringValue to use when no
                // value is stored yet.
                return RegHandler.CurrentUser.GetOrSetStringValue("Software\\weldaVo\\AgentServices\\AutoUpdate", "UserRoleInstance", () => Guid.NewGuid().ToString());
            }
        }
#endregion
        public static bool DebugLogEnabled
        {
            get
            {
                var path = "Software\\weldaVo\\AgentServices\\AutoUpdate";
                var key = "DebugLog";
                // The default "1" turns debug logging on when the value is absent. A stored value
                // that ToBoolean cannot parse gives false, because both the parse result and the
                // parsed value must be true.
                return RegHandler.LocalMachine.GetStringValue(path, key, "1").ToBoolean(out var enabled) && enabled;
            }
        }

        public static bool VerboseLogEnabled
        {
            get
            {
                var path = "Software\\weldaVo\\AgentServices\\AutoUpdate";
                var key = "VerboseLog";
                // Same rule with default "0": only a stored value that parses to true enables it.
                // The flags down to RouteToStagingEnabled follow this form.
                return RegHandler.LocalMachine.GetStringValue(path, key, "0").ToBoolean(out var enabled) && enabled;
            }
        }

        public static bool ForceToVerifySignature
        {
            get
            {
                var path = "Software\\weldaVo\\AgentServices\\AutoUpdate";
                var key = "Force to verify signature";
                return RegHandler.LocalMachine.GetStringValue(path, key, "0").ToBoolean(out var enabled) && enabled;
            }
        }

        public static bool PauseOnStartup
        {
            get
            {
                var path = "Software\\weldaVo\\AgentServices\\AutoUpdate";
                var key = "Pause on startup";
                return RegHandler.LocalMachine.GetStringValue(path, key, "0").ToBoolean(out var enabled) && enabled;
            }
        }

        public static bool PauseBeforeFirstUnattendedInstall
        {
            get
            {
                var path = "Software\\weldaVo\\AgentServices\\AutoUpdate";
                var key = "Pause before first unattended install";
                return RegHandler.LocalMachine.GetStringValue(path, key, "0").ToBoolean(out var enabled) && enabled;
            }
        }

        public static bool PauseBeforeFirstProductDownload
        {
            get
            {
                var path = "Software\\weldaVo\\AgentServices\\AutoUpdate";
                var key = "Pause before first product download";
                return RegHandler.LocalMachine.GetStringValue(path, key, "0").ToBoolean(out var enabled) && enabled;
            }
        }

        public static bool RouteToStagingEnabled
        {
            get
            {
                var path = "Software\\weldaVo\\AgentServices\\AutoUpdate";
                var key = "Route to Staging Slot";
                return RegHandler.LocalMachine.GetStringValue(path, key, "0").ToBoolean(out var enabled) && enabled;
            }
        }

        public static bool UseDefaultCredentialsForAuthenticatedProxy
        {
            get
            {
                var path = "Software\\weldaVo\\AgentServices\\AutoUpdate";
                var key = "UseDefaultCredentialsForAuthenticatedProxy";
                // Defaults to "1", so this stays on unless the stored value parses to false or
                // fails to parse.
                return RegHandler.LocalMachine.GetStringValue(path, key, "1").ToBoolean(out var value) && value;
            }
        }

        public static bool AutoDownloadAndInstall
        {
            get
            {
                var path = "Software\\weldaVo\\AgentServices\\AutoUpdate";
                var key = "Auto Download Update";
                // Three lookups run in order: GetStringValue32 for this name, GetStringValue for
                // it, then the "Default Auto Download and Install" name. The first non-empty value
                // wins.
                var value = RegHandler.LocalMachine.GetStringValue32(path, key, "");
                if (string.IsNullOrEmpty(value))
                {
                    value = RegHandler.LocalMachine.GetStringValue(path, key, "");
                    if (string.IsNullOrEmpty(value))
                    {
                        value = RegHandler.LocalMachine.GetStringValue(path, "Default Auto Download and Install", "");
                    }

                }
                // Unlike the other flags, this one defaults to on. Empty means true, and only a
                // value that ToBoolean parses as false turns it off. An unparsable string such as
                // "maybe" gives true.
                return value switch
                {
                    null or "" => true,
                    _ => value.ToBoolean(out var autoDownload) && autoDownload == false ? false : true
                };
            }
        }

        public static string UserSelectedUpdateChannel
        {
            get
            {
                var path = "Software\\weldaVo\\AgentServices\\AutoUpdate";
                var key = "Selected Update Channel";
                // The machine-level channel choice, read with GetStringValue32 first and
                // GetStringValue as fallback. WCheckUpdateAgent.CheckUpdate reads it and falls
                // back to the server's default channel when it is empty or unknown.
                var value = RegHandler.LocalMachine.GetStringValue32(path, key, null);
                if (string.IsNullOrEmpty(value))
                {
                    value = RegHandler.LocalMachine.GetStringValue(path, key, null);
                }
                return value;
            }
        }

        /// <summary>
        /// A per-user record of the channel actually in use, which CheckUpdate writes after
        /// resolving it. It uses the same value name as UserSelectedUpdateChannel, but in the
        /// current-user hive.
        /// </summary>
        public static string SelectedUpdateChannel
        {
            get
            {
                return RegHandler.CurrentUser.GetStringValue("Software\\weldaVo\\AgentServices\\AutoUpdate", "Selected Update Channel");
            }
            set
            {
                RegHandler.CurrentUser.SetStringValue("Software\\weldaVo\\AgentServices\\AutoUpdate", "Selected Update Channel", value);
            }
        }

        public static string Locale
        {
            get
            {
                var path = "Software\\weldaVo\\AgentServices\\AutoUpdate";
                var key = "Locale";
                // No default is passed, so a missing value yields whatever GetStringValue returns
                // by default.
                return RegHandler.LocalMachine.GetStringValue(path, key);
            }
        }

        public static DateTime LastCleanupTime
        {
            get
            {
                var path = "Software\\weldaVo\\AgentServices\\AutoUpdate";
                var key = "Last Cleanup Time";
                var value = RegHandler.CurrentUser.GetStringValue(path, key, "");
                // Stored as a JSON date string through WRestJsonConvert. A missing or unreadable
                // value deserializes to null and reads back as DateTime.MinValue.
                var time = WRestJsonConvert.DeserializeDateTime(value);
                return time == null ? DateTime.MinValue : time.Value;
            }
            set
            {
                var path = "Software\\weldaVo\\AgentServices\\AutoUpdate";
                var key = "Last Cleanup Time";
                var jsonStr = WRestJsonConvert.SerializeDateTime(value);
                RegHandler.CurrentUser.SetStringValue(path, key, jsonStr);
            }
        }

        public static int CleanupThresholdInSeconds
        {
            get
            {
                int defaultThreshold = 86400;

                var path = "Software\\weldaVo\\AgentServices\\AutoUpdate";
                var key = "Cleanup Threshold in Seconds";
                var threshold = RegHandler.LocalMachine.GetStringValue(path, key, "");
                // The stored value must parse as an integer above zero. "0", "-5" or "" all give
                // the 86400-second default, while "3600" gives 3600.
                return threshold.ToInteger(out var userSettingThreshold) && userSettingThreshold > 0 ? userSettingThreshold : defaultThreshold;
            }
        }

        public static bool AllowSilentRepair
        {
            get
            {
                var path = "Software\\weldaVo\\AgentServices\\AutoUpdate";
                var key = "Allow Silent Repair";
                // Defaults to "1", so silent repair is allowed unless the stored value parses to
                // false or fails to parse.
                return RegHandler.LocalMachine.GetStringValue(path, key, "1").ToBoolean(out var allowSilentRepair) && allowSilentRepair;
            }
        }

        public static int MaxSilentRepairTimeInSeconds
        {
            get
            {
                int defaultMaxSilentRepairTimeInSeconds = 300;

                var path = "Software\\weldaVo\\AgentServices\\AutoUpdate";
                var key = "Max Silent Repair Time in Seconds";
                var value = RegHandler.LocalMachine.GetStringValue(path, key, "");
                // Same rule as CleanupThresholdInSeconds, with a 300-second default.
                return value.ToInteger(out var userSettingValue) && userSettingValue > 0 ? userSettingValue : defaultMaxSilentRepairTimeInSeconds;
            }
        }

        public static string LastKnownGoodServerPath
        {
            get
            {
                var path = "Software\\weldaVo\\AgentServices\\AutoUpdate";
                var key = "LastKnownGoodServerPath";
                return RegHandler.LocalMachine.GetStringValue(path, key);
            }
            set
            {
                var path = "Software\\weldaVo\\AgentServices\\AutoUpdate";
                var key = "LastKnownGoodServerPath";
                // Both LastKnownGood values are written to the local-machine hive, whereas the
                // timestamp and channel setters write to the current user.
                RegHandler.LocalMachine.SetStringValue(path, key, value);
            }
        }

        public static string LastKnownGoodServerType
        {
            get
            {
                var path = "Software\\weldaVo\\AgentServices\\AutoUpdate";
                var key = "LastKnownGoodServerType";
                return RegHandler.LocalMachine.GetStringValue(path, key);
            }
            set
            {
                var path = "Software\\weldaVo\\AgentServices\\AutoUpdate";
                var key = "LastKnownGoodServerType";
                RegHandler.LocalMachine.SetStringValue(path, key, value);
            }
        }

        public static DateTime LastPhoneHomeTime
        {
            get
            {
                var path = "Software\\weldaVo\\AgentServices\\AutoUpdate";
                var key = "Last Phone Home Time";
                var value = RegHandler.CurrentUser.GetStringValue(path, key, "");
                // Same JSON date storage as LastCleanupTime, returning DateTime.MinValue when
                // nothing usable is stored.
                var time = WRestJsonConvert.DeserializeDateTime(value);
                return time == null ? DateTime.MinValue : time.Value;
            }
            set
            {
                var path = "Software\\weldaVo\\AgentServices\\AutoUpdate";
                var key = "Last Phone Home Time";
                var jsonStr = WRestJsonConvert.SerializeDateTime(value);
                RegHandler.CurrentUser.SetStringValue(path, key, jsonStr);
            }
        }

#endregion
    }
}
