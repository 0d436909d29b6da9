/*
 * INI-style local update configuration with a General section, an optional prerequisites section
 * and any number of channel sections of products. ToString builds the whole text from each
 * section's own ToString, with a blank line between sections, since each section ends with a
 * newline before AppendLine adds another. Each product becomes one key=value line whose value is a
 * semicolon-separated field list. Validate checks a product's required fields, parses its
 * installer type, and may clear the unattended flag before the product is used.
 */
namespace weldaVo.Work.Tools
{
    using System;
    using System.Linq;
    using System.Runtime.Serialization;
    using System.Text;

    [DataContract]
    public class LocalUpdateIni
    {
        [DataMember(Name = "general_section")]
        public LocalUpdateIniGeneralSection GeneralSection { get; set; }

        [DataMember(Name = "prerequisites_section")]
        public LocalUpdateIniPrerequisitesSection PrerequisitesSection { get; set; }

        [DataMember(Name = "channel_sections")]
        public LocalUpdateIniChannelSection[] ChannelSections { get; set; }

        public override string ToString()
        {
            var stringBuilder = new StringBuilder();

            // The General section is required and always comes first; a null value here throws.
            stringBuilder.Append(this.GeneralSection.ToString());

            // A null prerequisites section is skipped completely, including its blank separator
            // line.
            if (this.PrerequisitesSection != null)
            {
                stringBuilder
                    .AppendLine()
                    .Append(this.PrerequisitesSection.ToString());
            }

            // Channels are written in array order, each one after a blank line; a null or empty
            // array adds nothing.
            if (this.ChannelSections?.Any() == true)
            {
                foreach(var channelSection in this.ChannelSections)
                {
                    stringBuilder
                        .AppendLine()
                        .Append(channelSection.ToString());
                }
            }

            return stringBuilder.ToString();
        }
    }

    [DataContract]
    public class LocalUpdateIniSection
    {
        [DataMember(Name = "section_name")]
        public string SectionName { get; set; }
    }

    [DataContract]
    public class LocalUpdateIniGeneralSection : LocalUpdateIniSection
    {
        [DataMember(Name = "server")]
        public string Server { get; set; }

        [DataMember(Name = "default")]
        public string Default { get; set; }

        [DataMember(Name = "type")]
        public string Type { get; set; }

        [IgnoreDataMember]
        public EUpdateServerType TypeObject
        {
            get
            {
                // Falls back to Https when Type is null, empty or not an enum name. Matching
                // ignores case, so "HTTPS" gives Https.
                return (string.IsNullOrEmpty(this.Type) || !Enum.TryParse(this.Type, true, out EUpdateServerType result))
                       ? EUpdateServerType.Https
                       : result;
            }
        }

        [DataMember(Name = "rest_backend")]
        public bool RestBackend { get; set; }

        [DataMember(Name = "channel_category")]
        public string ChannelCategory { get; set; }

        public LocalUpdateIniGeneralSection()
        {
            // New instances are named "General", which becomes the "[General]" header line.
            this.SectionName = "General";
        }

        public override string ToString()
        {
            // Writes the raw strings, so a null value leaves an empty "key=" line. type is the
            // Type text, not the TypeObject fallback, and rest_backend is written as 1 or 0.
            return new StringBuilder()
                .AppendLine("[" + this.SectionName + "]")                
                .AppendLine("server=" + this.Server)
                .AppendLine("default=" + this.Default)
                .AppendLine("type=" + this.Type)
                .AppendLine($"rest_backend={(this.RestBackend ? 1 : 0)}")
                .AppendLine("channel_category=" + this.ChannelCategory)
                .ToString();
        }
    }

    [DataContract]
    public class LocalUpdateIniChannelSection : LocalUpdateIniSection
    {
        [DataMember(Name = "products")]
        public LocalUpdateIniProduct[] Products { get; set; }

        public override string ToString()
        {
            var sb = new StringBuilder();
            sb.AppendLine("[" + this.SectionName + "]");
            // Products must be non-null here, because it is enumerated without a check; each
            // product takes one line under the header.
            foreach(var product in this.Products)
            {
                sb.AppendLine(product.ToString());
            }

            return sb.ToString();
        }
    }

    [DataContract]
    public class LocalUpdateIniProduct
    {
        [DataMember(Name = "product_id")]
        public string ProductId { get; set; }

        [DataMember(Name = "base_download_url")]
        public string BaseDownloadUrl { get; set; }

        [DataMember(Name = "executable_name")]
        public string ExecutableName { get; set; }

        [DataMember(Name = "rollout_version")]
        public string RolloutVersion { get; set; }

        [DataMember(Name = "product_guid1")]
        public string ProductGuid1 { get; set; }

        [DataMember(Name = "product_guid2")]
        public string ProductGuid2 { get; set; }

        [DataMember(Name = "enable_rollback")]
        public bool EnableRollback { get; set; }

        [DataMember(Name = "installer_type")]
        public string InstallerType { get; set; }

        [IgnoreDataMember]
        public EInstallerType InstallerTypeObject { get; set; }

        [DataMember(Name = "command_line_parameters")]
        public string CommandLineParameters { get; set; }

        [DataMember(Name = "bitness")]
        public string Bitness { get; set; }

        [DataMember(Name = "checksum")]
        public string Checksum { get; set; }

        [DataMember(Name = "unattended_install")]
        public bool UnattendedInstall { get; set; }

        public override string ToString()
        {
            // Field order is id=url;exe;version;{guid1};{guid2};rollback flag;installer
            // type;parameters;bitness;checksum;unattended. With rollback and unattended both off,
            // the line has norollback in the sixth field and ends with a bare ";". Null fields
            // leave empty slots between the semicolons.
            return new StringBuilder()
                .Append(this.ProductId + "=")
                .Append(this.BaseDownloadUrl ?? "")
                .Append(";" + this.ExecutableName)
                .Append(";" + this.RolloutVersion)
                .Append(";{" + this.ProductGuid1 + "}")
                .Append(";{" + this.ProductGuid2 + "}")
                .Append(";" + (this.EnableRollback ? "rollback" : "norollback"))
                .Append(";" + this.InstallerType)
                .Append(";" + this.CommandLineParameters)
                .Append(";" + this.Bitness)
                .Append(";" + this.Checksum)
                .Append(";" + (this.UnattendedInstall ? "unattended" : ""))
                .ToString();
        }

        /// <summary>
        /// Checks run in a fixed order and report only the first problem. error stays empty when
        /// the product is valid.
        /// </summary>
        public bool Validate(out string error)
        {
            error = string.Empty;
            EInstallerType installerType;

            if (string.IsNullOrEmpty(this.BaseDownloadUrl))
            {
                error = "missing base download uri";

                return false;
            }
            else if (string.IsNullOrEmpty(this.ExecutableName))
            {
                error = "missing executable name";

                return false;
            }
            else if (string.IsNullOrEmpty(this.RolloutVersion))
            {
                error = "missing rollout version";

                return false;
            }
            else if (string.IsNullOrEmpty(this.InstallerType))
            {
                error = "missing install type";

                return false;
            }
            else if (!Enum.TryParse(this.InstallerType, true, out installerType) || installerType == EInstallerType.Unknown)
            {
                error = "not supported installer type '" + this.InstallerType + "'";

                return false;
            }

            // Set before the checksum check, so a product that fails only on its checksum still
            // has its parsed type.
            this.InstallerTypeObject = installerType;

            if (string.IsNullOrEmpty(this.Checksum))
            {
                error = "missing checksum";

                return false;
            }

            // Unattended install is kept only for Sxs, or for Wixexe with rollback off. For
            // example, Wixexe with rollback on clears the flag and logs a warning, but Validate
            // still returns true.
            if (this.UnattendedInstall)
            {
                // unattended supported only for SXS and EXE
                if (this.InstallerTypeObject != EInstallerType.Sxs
                    && (this.InstallerTypeObject != EInstallerType.Wixexe || this.EnableRollback)
                )
                {
                    Log.Warn("ignored 'unattended' flag,  reason: conflict with the other product settings");

                    this.UnattendedInstall = false;
                }
            }

            return true;
        }
    }
}
