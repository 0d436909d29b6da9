/*
 * Data-contract model for one prerequisite entry, serialized under snake_case member names.
 * InstallerTypeObject is left out of serialization and is not filled by this class. ToString
 * renders the entry as one ini-style line keyed by its id.
 */
using System.Runtime.Serialization;
using System.Text;

namespace weldaVo.Work.Tools
{
    [DataContract]
    public class LocalUpdateIniPrerequisite
    {
        [DataMember(Name = "prerequisite_id")]
        public string PrerequisiteId { get; set; }

        [DataMember(Name = "base_download_url")]
        public string BaseDownloadUrl { get; set; }

        [DataMember(Name = "executable_name")]
        public string ExecutableName { get; set; }

        [DataMember(Name = "installer_type")]
        public string InstallerType { get; set; }

        [IgnoreDataMember]
        public EInstallerType InstallerTypeObject { get; set; }

        [DataMember(Name = "command_line_parameters")]
        public string CommandLineParameters { get; set; }

        [DataMember(Name = "checksum")]
        public string Checksum { get; set; }

        public override string ToString()
        {
            var ret = new StringBuilder();

            // The line format is id=url;exe;type;params;checksum. Null fields become empty because
            // string concatenation treats null as empty. For example, id vc, url u, exe setup.exe
            // and type exe with no parameters or checksum give "vc=u;setup.exe;exe;;".
            ret.Append(PrerequisiteId + '=');
            ret.Append(BaseDownloadUrl ?? "");
            ret.Append(";" + ExecutableName);
            ret.Append(";" + InstallerType);
            ret.Append(";" + CommandLineParameters);
            ret.Append(";" + Checksum);
            
            return ret.ToString();
        }
    }
}
