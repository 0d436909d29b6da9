/*
 * Data contracts for remote update information: channel-selection flags, channels whose due date
 * arrives as separate numeric parts, and prerequisites found by a registry key. ToDateTime turns
 * the parts into a UTC DateTime and returns null with a warning when year, month or day is missing
 * or out of range. It clamps a day past the month's end and uses the end of the day when hour or
 * minute is missing.
 */
namespace weldaVo.Work.Tools
{
    using System;
    using System.Runtime.Serialization;

    [DataContract]
    public class RemoteUpdateInfo
    {
        [DataMember(Name = "update_channels", IsRequired = true)]
        public RemoteUpdateInfoChannels UpdateChannels { get; set; }
    }

    [DataContract]
    public class RemoteUpdateInfoChannels
    {
        [DataMember(Name = "disable_channel_selection")]
        public bool DisableChannelSelection { get; set; }

        [DataMember(Name = "channels")]
        public RemoteUpdateInfoChannel[] Channels { get; set; }

        [DataMember(Name = "prerequisites")]
        public RemoteUpdateInfoPrerequisite[] Prerequisites { get; set; }

        /// <summary>
        /// Nullable, so an absent value stays null and can be told apart from an explicit false.
        /// </summary>
        [DataMember(Name = "auto_download_and_install")]
        public bool? AutoDownloadAndInstall { get; set; } = null;
    }

    [DataContract]
    public class RemoteUpdateInfoChannel
    {
        [DataMember(Name = "id", IsRequired = true)]
        public string Id { get; set; }

        [DataMember(Name = "description", IsRequired = true)]
        public string Description { get; set; }

        [DataMember(Name = "what_is_new", IsRequired = true)]
        public string WhatIsNew { get; set; }

        [DataMember(Name = "utc_update_due_date")]
        public RemoteUpdateInfoUpdateDueDate UtcUpdateDueDate { get; set; }
    }

    [DataContract]
    public class RemoteUpdateInfoUpdateDueDate
    {
        /// <summary>
        /// Each part is nullable and left out of the output when null; ToDateTime decides which
        /// missing parts are fatal.
        /// </summary>
        [DataMember(Name = "year", EmitDefaultValue = false)]
        public int? Year { get; set; }

        [DataMember(Name = "month", EmitDefaultValue = false)]
        public int? Month { get; set; }

        [DataMember(Name = "day", EmitDefaultValue = false)]
        public int? Day { get; set; }

        [DataMember(Name = "hour", EmitDefaultValue = false)]
        public int? Hour { get; set; }

        [DataMember(Name = "minute", EmitDefaultValue = false)]
        public int? Minute { get; set; }

        /// <summary>
        /// Converts the update due date to its equivalent UTC DateTime
        /// </summary>
        /// <returns></returns>
        public DateTime? ToDateTime()
        {
            // DateTime.DaysInMonth throws for years below 1.
            if (!this.Year.HasValue || this.Year < 1)
            {
                Log.Warn("ignore update due date, reason: missing or invalid year value");
                return null;
            }

            var dueYear = (int)this.Year;

            // Month must be between 1 and 12, because DaysInMonth and the DateTime constructor
            // throw outside that range.
            if (!this.Month.HasValue || this.Month < 1 || this.Month > 12)
            {
                Log.Warn("ignore update due date, reason: missing or invalid month value");
                return null;
            }

            var dueMonth = (int)this.Month;

            // Only the lower bound is rejected here; a day that is too large is clamped below
            // instead of failing.
            if (!this.Day.HasValue || this.Day < 1)
            {
                Log.Warn("ignore update due date, reason: missing or invalid day value");
                return null;
            }

            var dueDay = (int)this.Day;
            // An overlong day is clamped to the month's last day: day 31 in April gives 30.
            if (dueDay > DateTime.DaysInMonth(dueYear, dueMonth))
            {
                dueDay = DateTime.DaysInMonth(dueYear, dueMonth);
            }

            // A missing or out-of-range hour becomes 23 and a minute becomes 59. For example, hour
            // 24 with no minute gives 23:59, the last minute of that day.
            var dueHour = this.Hour.HasValue && this.Hour >= 0 && this.Hour <= 23 ? this.Hour.Value : 23;
            var dueMinute = this.Minute.HasValue && this.Minute >= 0 && this.Minute <= 59 ? this.Minute.Value : 59;

            // Seconds are always 0, and the parts are marked Utc as they stand, with no time-zone
            // conversion.
            return new DateTime(dueYear, dueMonth, dueDay, dueHour, dueMinute, 0, DateTimeKind.Utc);
        }
    }

    [DataContract]
    public class RemoteUpdateInfoPrerequisite
    {
        [DataMember(Name = "id", IsRequired = true)]
        public string Id { get; set; }

        [DataMember(Name = "apply_to", IsRequired = true)]
        public string[] ApplyTo { get; set; }

        [DataMember(Name = "installed_reg_key_name", IsRequired = true)]
        public string InstalledRegKeyName { get; set; }

        [DataMember(Name = "installed_reg_value_name")]
        public string InstalledRegValueName { get; set; }

        /// <summary>
        /// This and the fields below are not serialized, so deserialization never fills them; they
        /// stay null or default until code sets them.
        /// </summary>
        [IgnoreDataMember]
        public string BaseDownloadUrl { get; set; }

        [IgnoreDataMember]
        public string ExecutableName { get; set; }

        [IgnoreDataMember]
        public EInstallerType InstallerTypeObject { get; set; }

        [IgnoreDataMember]
        public string CommandLineParameters { get; set; }

        [IgnoreDataMember]
        public string Checksum { get; set; }
    }
}
