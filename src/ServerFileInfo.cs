/*
 * Data-contract model for a server file's checksum, size and last-modified time. The time is sent
 * as a string, and serialization callbacks keep that string in step with the nullable DateTime
 * used in code by converting through WRestJsonConvert.
 */
using System;
using System.Runtime.Serialization;

namespace weldaVo.Work.Tools
{
    [DataContract]
    public class ServerFileInfo
    {
        [DataMember(Name = "md5_checksum")]
        public string Checksum { get; set; }

        [DataMember(Name = "content_length")]
        public long ContentLength { get; set; }

        [DataMember(Name = "last_modified_time")]
        public string LastModifiedTime { get; set; }

        [IgnoreDataMember]
        public DateTime? LastModifiedTimeObject { get; set; }

        /// <summary>
        /// Runs before serialization, so LastModifiedTime is overwritten from
        /// LastModifiedTimeObject. A value set only on the string is lost.
        /// </summary>
        [OnSerializing]
        private void OnSerializing(StreamingContext ctx)
        {
            LastModifiedTime = WRestJsonConvert.SerializeDateTime(LastModifiedTimeObject);
        }

        /// <summary>
        /// Runs after deserialization to fill LastModifiedTimeObject from the string that was read.
        /// </summary>
        [OnDeserialized]
        private void OnDeserialized(StreamingContext ctx)
        {
            LastModifiedTimeObject = WRestJsonConvert.DeserializeDateTime(LastModifiedTime);
        }
    }
}
