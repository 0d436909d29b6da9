/*
 * Serializes a section that holds an array of prerequisites. As ini text, it renders a bracketed
 * section header followed by one line per prerequisite.
 */
using System.Runtime.Serialization;
using System.Text;

namespace weldaVo.Work.Tools
{
    [DataContract]
    public class LocalUpdateIniPrerequisitesSection : LocalUpdateIniSection
    {
        [DataMember(Name = "prerequisites")]
        public LocalUpdateIniPrerequisite[] Prerequisites { get; set; }

        public override string ToString()
        {
            var ret = new StringBuilder();

            ret.AppendLine("[" + SectionName + "]");
            // Prerequisites must not be null here, or enumerating it throws.
            foreach (var prereq in Prerequisites)
            {
                ret.AppendLine(prereq.ToString());
            }
            
            return ret.ToString();
        }
    }
}
