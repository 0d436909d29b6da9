/*
 * Data contracts for an auto-update response: a graduated rollout record and a channel record,
 * which carry products whose build tells where and how to get an installer. Each date travels as a
 * string under its DataMember name and has a nullable DateTime twin that is not serialized. The
 * serialization callbacks fill the string from the DateTime just before writing, and fill the
 * DateTime from the string right after reading. Callers should therefore use the DateTime
 * properties. After reading, a build's two product GUID strings get braces added where they lack
 * them.
 */
namespace weldaVo.Work.Tools
{
    using System;
    using System.Runtime.Serialization;

    // ReSharper disable once IdentifierTypo
    [DataContract]
    public class AutoUpdateResponseGraduatedRollout
    {
        [DataMember(Name = "subscription_id")]
        public int SubscriptionID { get; set; }

        [DataMember(Name = "group_name")]
        public string GroupName { get; set; }

        [DataMember(Name = "effective_date")]
        public string EffectiveDate { get; set; }

        /// <summary>
        /// Not serialized. It is filled from EffectiveDate after reading and converted back into it
        /// before writing, so a value set only on the string is replaced on the next serialization.
        /// </summary>
        [IgnoreDataMember]
        public DateTime? EffectiveDateObject { get; set; }

        [DataMember(Name = "update_due_date")]
        public string UpdateDueDate { get; set; }

        [IgnoreDataMember]
        public DateTime? UpdateDueDateObject { get; set; }

        [DataMember(Name = "product_name")]
        public string ProductName { get; set; }

        [DataMember(Name = "enable_rollback")]
        public bool EnableRollback { get; set; }

        [DataMember(Name = "installer_parameters")]
        public string InstallerParameters { get; set; }

        [DataMember(Name = "what_is_new_url")]
        public string WhatIsNewUrl { get; set; }

        [DataMember(Name = "unattended")]
        public bool Unattended { get; set; }

        [DataMember(Name = "product_build")]
        public AutoUpdateResponseProductBuild ProductBuild { get; set; }

        /// <summary>
        /// implicit on serilalization callback
        /// </summary>
        /// <param name="ctx"></param>
#pragma warning disable IDE0060 // Remove unused parameter
        [OnSerializing]
        private void OnSerializing(StreamingContext ctx)
#pragma warning restore IDE0060 // Remove unused parameter
        {
            // Runs before any member is written, so both string fields carry the current DateTime
            // values in the output.
            this.EffectiveDate = WRestJsonConvert.SerializeDateTime(this.EffectiveDateObject);
            this.UpdateDueDate = WRestJsonConvert.SerializeDateTime(this.UpdateDueDateObject);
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
            // Runs after all members are read, so both strings hold their wire values when they
            // are converted.
            this.EffectiveDateObject = WRestJsonConvert.DeserializeDateTime(this.EffectiveDate);
            this.UpdateDueDateObject = WRestJsonConvert.DeserializeDateTime(this.UpdateDueDate);
        }
    }

    /// <summary>
    /// Channel record: a bundle with its channel metadata, a due date, and the products the channel
    /// installs.
    /// </summary>
    [DataContract]
    public class AutoUpdateResponseChannel
    {
        [DataMember(Name = "bundle_id")]
        public int BundleID { get; set; }

        [DataMember(Name = "subscription_id")]
        public int SubscriptionID { get; set; }

        [DataMember(Name = "channel_description")]
        public string ChannelDescription { get; set; }

        [DataMember(Name = "legacy_channel_id")]
        public string LegacyChannelID { get; set; }

        /// <summary>
        /// Not serialized, so no separate key is written for it. It is a read-only alias that
        /// returns LegacyChannelID unchanged.
        /// </summary>
        [IgnoreDataMember]
        public string ChannelID
        {
            get => this.LegacyChannelID;
        }

        [DataMember(Name = "display_order")]
        public int DisplayOrder { get; set; }

        [DataMember(Name = "default_channel")]
        public bool DefaultChannel { get; set; }

        [DataMember(Name = "what_is_new_url")]
        public string WhatIsNewUrl { get; set; }

        [DataMember(Name = "update_due_date")]
        public string UpdateDueDate { get; set; }

        /// <summary>
        /// Not serialized. It is kept in step with UpdateDueDate by the two callbacks below, in the
        /// same way as the rollout record.
        /// </summary>
        [IgnoreDataMember]
        public DateTime? UpdateDueDateObject { get; set; }

        /// <summary>
        /// Stays null if the response has no products member, so callers must check it before they
        /// enumerate.
        /// </summary>
        [DataMember(Name = "products")]
        public AutoUpdateResponseProduct[] Products { get; set; }

        /// <summary>
        /// implicit on serilalization callback
        /// </summary>
        /// <param name="ctx"></param>
#pragma warning disable IDE0060 // Remove unused parameter
        [OnSerializing]
        private void OnSerializing(StreamingContext ctx)
#pragma warning restore IDE0060 // Remove unused parameter
        {
            this.UpdateDueDate = WRestJsonConvert.SerializeDateTime(this.UpdateDueDateObject);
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
            this.UpdateDueDateObject = WRestJsonConvert.DeserializeDateTime(this.UpdateDueDate);
        }
    }

    /// <summary>
    /// Product entry inside a channel. It has no callbacks, so nothing is converted when it is read
    /// or written.
    /// </summary>
    [DataContract]
    public class AutoUpdateResponseProduct
    {
        [DataMember(Name = "product_name")]
        public string ProductName { get; set; }

        [DataMember(Name = "enable_rollback")]
        public bool EnableRollback { get; set; }

        [DataMember(Name = "installer_parameters")]
        public string InstallerParameters { get; set; }

        [DataMember(Name = "unattended")]
        public bool Unattended { get; set; }

        [DataMember(Name = "install_order")]
        public int InstallOrder { get; set; }

        [DataMember(Name = "product_build")]
        public AutoUpdateResponseProductBuild ProductBuild { get; set; }
    }

    /// <summary>
    /// Describes the downloadable installer for a product; the rollout record and each channel
    /// product both point to one.
    /// </summary>
    [DataContract]
    public class AutoUpdateResponseProductBuild
    {
        [DataMember(Name = "rollout_version")]
        public string RolloutVersion { get; set; }

        [DataMember(Name = "base_download_url")]
        public string BaseDownloadUrl { get; set; }

        [DataMember(Name = "executable_name")]
        public string ExecutableName { get; set; }

        [DataMember(Name = "installer_type")]
        public string InstallerType { get; set; }

        [DataMember(Name = "checksum")]
        public string Checksum { get; set; }

        [DataMember(Name = "bitness")]
        public string Bitness { get; set; }

        /// <summary>
        /// Normalised after reading so that each non-empty value is wrapped in exactly one pair of
        /// outer braces.
        /// </summary>
        [DataMember(Name = "product_guid1")]
        public string ProductGuid1 { get; set; }

        [DataMember(Name = "product_guid2")]
        public string ProductGuid2 { get; set; }

        /// <summary>
        /// implicit on serilalization callback
        /// </summary>
        /// <param name="ctx"></param>
#pragma warning disable IDE0060 // Remove unused parameter
        [OnSerializing]
        private void OnSerializing(StreamingContext ctx)
#pragma warning restore IDE0060 // Remove unused parameter
        {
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
            // Null or empty stays as is. Otherwise each brace is added only if it is missing, so
            // "1234" and "1234}" both become "{1234}" and "{1234}" stays unchanged.
            if (!string.IsNullOrEmpty(this.ProductGuid1))
            {
                if (!this.ProductGuid1.StartsWith("{"))
                {
                    this.ProductGuid1 = "{" + this.ProductGuid1;
                }

                if (!this.ProductGuid1.EndsWith("}"))
                {
                    this.ProductGuid1 += "}";
                }
            }

            // Same normalisation for the second GUID, done on its own so that one empty GUID does
            // not stop the other being fixed.
            if (!string.IsNullOrEmpty(this.ProductGuid2))
            {
                if (!this.ProductGuid2.StartsWith("{"))
                {
                    this.ProductGuid2 = "{" + this.ProductGuid2;
                }

                if (!this.ProductGuid2.EndsWith("}"))
                {
                    this.ProductGuid2 += "}";
                }
            }
        }
    }
}
