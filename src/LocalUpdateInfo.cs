/*
 * Local update-information document, holding the channels, their products and each product's
 * install state. Besides the DataContract members, every level has a ToJsonString that writes
 * tab-indented JSON by hand. The parent passes indentLevel and writes the braces and commas around
 * each child, while the child writes its own keys at that depth in a fixed order. Strings go
 * through WRestJsonConvert.ToJsonString with null turned into empty, and booleans through
 * ToLowerString. Version, installer type and due date are held in typed properties, and
 * serialization callbacks keep these in step with the string members.
 */
namespace weldaVo.Work.Tools
{
    using System;
    using System.Linq;
    using System.Runtime.Serialization;
    using System.Text;

    [DataContract]
    public class LocalUpdateInfo
    {
        /// <summary>
        /// ToJsonString dereferences this without a null check, so it must be set before the
        /// document is rendered.
        /// </summary>
        [DataMember(Name = "update_channels", IsRequired = true)]
        public LocalUpdateInfoChannels UpdateChannels { get; set; }

        /// <summary>
        /// Returns the flattened json string of the LocalUpdateInfo object
        /// </summary>
        /// <returns></returns>
        public string ToJsonString()
        {
            // This JSON is hand-built with tab indentation and is not the DataContract output.
            // String values are escaped by the DataContract serializer.
            return new StringBuilder()
                .AppendLine("{")
                .Append('\t', 1).AppendLine("\"update_channels\": {")
                .Append(this.UpdateChannels.ToJsonString(2))
                .Append('\t', 1).AppendLine("}")
                .Append("}")
                .ToString();
        }
    }

    [DataContract]
    public class LocalUpdateInfoChannels
    {
        /// <summary>
        /// New instances start with autodownload on; it is written by both the DataContract and the
        /// hand-written output.
        /// </summary>
        [DataMember(Name = "autodownload")]
        public bool AutoDownload { get; set; } = true;

        [DataMember(Name = "selected_channel", IsRequired = true)]
        public string SelectedChannel { get; set; }

        [DataMember(Name = "disable_channel_selection")]
        public bool DisableChannelSelection { get; set; }

        [DataMember(Name = "channels", IsRequired = true)]
        public LocalUpdateInfoChannel[] Channels { get; set; }

        /// <summary>
        /// Returns the flattened json string from the LocalUpdateInfoChannels object
        /// </summary>
        /// <param name="indentLevel">json string keys indentaion level</param>
        /// <returns></returns>
        public string ToJsonString(int indentLevel)
        {
            // With indentLevel 2 the first line is two tabs, then "autodownload": true, followed
            // by a comma and a newline.
            var stringBuilder = new StringBuilder();

            stringBuilder
                .Append('\t', indentLevel).Append("\"autodownload\": ").AppendLine(this.AutoDownload.ToLowerString() + ",")
                .Append('\t', indentLevel).AppendLine("\"channels\": [");

            // A null or empty array gives an opening and closing bracket on consecutive lines with
            // nothing between them.
            if (this.Channels?.Any() == true)
            {
                var first = true;
                foreach(var channel in this.Channels)
                {
                    // The separator comes before every element except the first, so the last
                    // element has no trailing comma. AppendLine(",") also ends the previous
                    // element's closing-brace line.
                    if (first)
                    {
                        first = false;
                    }
                    else
                    {
                        stringBuilder.AppendLine(",");
                    }

                    // Each element's closing brace is written without a newline, so the next
                    // separator or the final AppendLine decides how its line ends.
                    stringBuilder
                        .Append('\t', indentLevel + 1).AppendLine("{")
                        .Append(channel.ToJsonString(indentLevel + 2))
                        .Append('\t', indentLevel + 1).Append("}");
                }

                stringBuilder.AppendLine();
            }

            // selected_channel is the last key, so it gets no trailing comma. A null selection is
            // written as an empty JSON string.
            stringBuilder
                .Append('\t', indentLevel).AppendLine("],")
                .Append('\t', indentLevel).Append("\"disable_channel_selection\": ").AppendLine(this.DisableChannelSelection.ToLowerString() + ",")
                .Append('\t', indentLevel).Append("\"selected_channel\": ").AppendLine(WRestJsonConvert.ToJsonString(this.SelectedChannel ?? string.Empty));

            return stringBuilder.ToString();
        }
    }

    [DataContract]
    public class LocalUpdateInfoChannel
    {
        [DataMember(Name = "id", IsRequired = true)]
        public string Id { get; set; }

        [DataMember(Name = "description", IsRequired = true)]
        public string Description { get; set; }

        [DataMember(Name = "what_is_new", IsRequired = true)]
        public string WhatIsNew { get; set; }

        [DataMember(Name = "products", IsRequired = true)]
        public LocalUpdateInfoProduct[] Products { get; set; }

        /// <summary>
        /// EmitDefaultValue is false, so a null string is left out of the DataContract output
        /// instead of being written as null.
        /// </summary>
        [DataMember(Name = "utc_update_due_date", EmitDefaultValue = false)]
        public string UtcUpdateDueDate { get; set; }

        [IgnoreDataMember]
        public DateTime? UtcUpdateDueDateObject { get; set; }

        /// <summary>
        /// implicit on serilalization callback
        /// </summary>
        /// <param name="ctx"></param>
#pragma warning disable IDE0060 // Remove unused parameter
        [OnSerializing]
        private void OnSerializing(StreamingContext ctx)
#pragma warning restore IDE0060 // Remove unused parameter
        {
            // Runs before writing. When the conversion of a null date yields null, the key is
            // dropped because of EmitDefaultValue.
            this.UtcUpdateDueDate = WRestJsonConvert.SerializeDateTime(this.UtcUpdateDueDateObject);
        }

        /// <summary>
        /// implicit on deserilalization callback
        /// </summary>
        /// <param name="ctx"></param>
#pragma warning disable IDE0060 // Remove unused parameter
        [OnDeserialized]
        private void OnDeserialized(StreamingContext ctx)
#pragma warning restore IDE0060 // Remove unused parameter
        {
            this.UtcUpdateDueDateObject = WRestJsonConvert.DeserializeDateTime(this.UtcUpdateDueDate);
        }

        /// <summary>
        /// Returns a json string representation of the LocalUpdateChannel object
        /// </summary>
        /// <param name="indentLevel">json string keys indentation level</param>
        /// <returns></returns>
        public string ToJsonString(int indentLevel)
        {
            // Writes one channel's keys at indentLevel; product objects go one level deeper and
            // their keys two levels deeper.
            var stringBuilder = new StringBuilder();

            stringBuilder
                .Append('\t', indentLevel).Append("\"description\": ").AppendLine(WRestJsonConvert.ToJsonString(this.Description ?? string.Empty) + ",")
                .Append('\t', indentLevel).Append("\"id\": ").AppendLine(WRestJsonConvert.ToJsonString(this.Id ?? string.Empty) + ",")
                .Append('\t', indentLevel).AppendLine("\"products\": [");

            // Same first-element comma logic as the channel list, so products are separated by
            // commas with none after the last one.
            if (this.Products?.Any() == true)
            {
                var first = true;
                foreach (var product in this.Products)
                {
                    if (first)
                    {
                        first = false;
                    }
                    else
                    {
                        stringBuilder.AppendLine(",");
                    }

                    stringBuilder
                        .Append('\t', indentLevel + 1).AppendLine("{")
                        .Append(product.ToJsonString(indentLevel + 2))
                        .Append('\t', indentLevel + 1).Append("}");
                }

                stringBuilder.AppendLine();
            }

            // what_is_new uses Append instead of AppendLine, so the optional due-date key can add
            // its comma on the same line first.
            stringBuilder
                .Append('\t', indentLevel).AppendLine("]," )
                .Append('\t', indentLevel).Append("\"what_is_new\": ").Append(WRestJsonConvert.ToJsonString(this.WhatIsNew ?? string.Empty));

            // Uses the DateTime property, not the UtcUpdateDueDate string. The key is written only
            // when the conversion gives a non-empty string, and that string is wrapped in quotes
            // directly instead of going through ToJsonString.
            var dueDate = WRestJsonConvert.SerializeDateTime(this.UtcUpdateDueDateObject);
            if (!string.IsNullOrEmpty(dueDate))
            {
                stringBuilder.AppendLine(",")
                             .Append('\t', indentLevel).Append("\"utc_update_due_date\": ").Append("\"" + dueDate + "\"");
            }

            // The final newline ends whichever key came last: what_is_new, or the due date when it
            // is present.
            return stringBuilder.AppendLine().ToString();
        }
    }

    [DataContract]
    public class LocalUpdateInfoProduct
    {
        [DataMember(Name = "id", IsRequired = true)]
        public string Id { get; set; }

        [DataMember(Name = "description", IsRequired = true)]
        public string Description { get; set; }

        [DataMember(Name = "installed")]
        public bool Installed { get; set; }

        [DataMember(Name = "updated")]
        public bool Updated { get; set; }

        /// <summary>
        /// New instances start as up to date.
        /// </summary>
        [DataMember(Name = "up_to_date")]
        public bool UpdateToDate { get; set; } = true;

        [DataMember(Name = "installed_version")]
        public string InstalledVersion { get; set; }

        /// <summary>
        /// Not serialized. It is filled from InstalledVersion after reading and written back to it
        /// before writing.
        /// </summary>
        [IgnoreDataMember]
        public Version InstalledVersionObject { get; set; }

        [DataMember(Name = "installed_installer_type")]
        public string InstalledInstallerType { get; set; }

        /// <summary>
        /// Not serialized. It mirrors InstalledInstallerType through the callbacks below.
        /// </summary>
        [IgnoreDataMember]
        public EInstallerType InstalledInstallerTypeObject { get; set; }

        [DataMember(Name = "rollout_version")]
        public string RolloutVersion { get; set; }

        [IgnoreDataMember]
        public Version RolloutVersionObject { get; set; }

        [DataMember(Name = "rollout_installer_type")]
        public string RolloutInstallerType { get; set; }

        [IgnoreDataMember]
        public EInstallerType RolloutInstallerTypeObject { get; set; }

        [OnSerializing]
#pragma warning disable IDE0060 // Remove unused parameter
        private void OnSerializing(StreamingContext ctx)
#pragma warning restore IDE0060 // Remove unused parameter
        {
            // A null Version gives a null string, so the key then carries null in the DataContract
            // output.
            this.InstalledVersion = this.InstalledVersionObject?.ToString();
            this.RolloutVersion = this.RolloutVersionObject?.ToString();

            // An enum value always renders. An unset type writes the text of the enum's default
            // value, never null.
            this.InstalledInstallerType = this.InstalledInstallerTypeObject.ToString();
            this.RolloutInstallerType = this.RolloutInstallerTypeObject.ToString();
        }

        [OnDeserialized]
#pragma warning disable IDE0060 // Remove unused parameter
        private void OnDeserialized(StreamingContext ctx)
#pragma warning restore IDE0060 // Remove unused parameter
        {
            // Version.TryParse needs at least major.minor, so "2.1" parses but "2" or an empty
            // string fails and leaves the property unchanged.
            if (System.Version.TryParse(this.InstalledVersion, out var installedVersion))
            {
                this.InstalledVersionObject = installedVersion;
            }

            if (System.Version.TryParse(this.RolloutVersion, out var rolloutVersion))
            {
                this.RolloutVersionObject = rolloutVersion;
            }

            // Parsing ignores case, and on failure the typed property keeps whatever value it
            // already had.
            if (Enum.TryParse(this.InstalledInstallerType, true, out EInstallerType installedInstallerType))
            {
                this.InstalledInstallerTypeObject = installedInstallerType;
            }

            if (Enum.TryParse(this.RolloutInstallerType, true, out EInstallerType rolloutInstallerType))
            {
                this.RolloutInstallerTypeObject = rolloutInstallerType;
            }
        }

        /// <summary>
        /// Returns a json string representation of the LocalUpdateProduct object
        /// </summary>
        /// <param name="indentLevel">json string keys indentation level</param>
        /// <returns></returns>
        public string ToJsonString(int indentLevel)
        {
            // Versions and types come from the typed properties and are always quoted without
            // escaping. A null Version is interpolated as an empty string, giving "".
            // rollout_installer_type is last, so it has no trailing comma.
            return new StringBuilder()
                   .Append('\t', indentLevel).Append("\"description\": ").AppendLine(WRestJsonConvert.ToJsonString(this.Description ?? string.Empty) + ",")
                   .Append('\t', indentLevel).Append("\"id\": ").AppendLine(WRestJsonConvert.ToJsonString(this.Id ?? string.Empty) + ",")
                   .Append('\t', indentLevel).Append("\"installed\": ").AppendLine(this.Installed.ToLowerString() + ",")
                   .Append('\t', indentLevel).Append("\"up_to_date\": ").AppendLine(this.UpdateToDate.ToLowerString() + ",")
                   .Append('\t', indentLevel).Append("\"updated\": ").AppendLine(this.Updated.ToLowerString() + ",")
                   .Append('\t', indentLevel).Append("\"installed_version\": ").AppendLine($"\"{this.InstalledVersionObject}\",")
                   .Append('\t', indentLevel).Append("\"installed_installer_type\": ").AppendLine($"\"{this.InstalledInstallerTypeObject}\",")
                   .Append('\t', indentLevel).Append("\"rollout_version\": ").AppendLine($"\"{this.RolloutVersionObject}\",")
                   .Append('\t', indentLevel).Append("\"rollout_installer_type\": ").AppendLine($"\"{this.RolloutInstallerTypeObject}\"")
                   .ToString();
        }
    }
}
