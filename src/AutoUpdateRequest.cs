/*
 * Builds the body of an update request through a chain of Add calls on a fresh builder, and
 * declares the data contracts for that request and for the server's product, environment, error
 * and response payloads. Each Add method fills one part of the shared Request object and returns
 * the same builder. The domain and role instance calls throw when no value can be found. Product
 * versions travel as strings on the wire and are mirrored into System.Version through
 * serialization callbacks.
 */
using System;
using System.Runtime.Serialization;

namespace weldaVo.Work.Tools
{
	/// <summary>
	/// Request POST body
	/// </summary>
	public class AutoUpdateRequestBuilder
	{
		public AutoUpdateRequest Request { get; private set; }

		/// <summary>
		/// Every read of this property creates a new builder with an empty request, so a whole
		/// chain must start from a single access.
		/// </summary>
		public static AutoUpdateRequestBuilder Builder => new AutoUpdateRequestBuilder
		{
			Request = new AutoUpdateRequest()
		};

		/// <summary>
		/// Tries the machine's IP domain name first; an exception there is only logged as a
		/// warning. The user's domain is used when that yields nothing, and MissingFieldException
		/// is thrown when both are empty.
		/// </summary>
		public AutoUpdateRequestBuilder AddCustomerDomain()
		{
			try
			{
				// NOTE: This API may raise exceptions, e.g. when network devices are disconnected.
				Request.CustomerDomain = WorkIPGlobalProperties.DomainName();
			}
			catch (System.Exception ex)
			{
				Log.PublishException(ExceptionType.Warnings, ex, $"{nameof(WorkIPGlobalProperties)}.{nameof(WorkIPGlobalProperties.DomainName)}");
			}
			if (string.IsNullOrEmpty(Request.CustomerDomain))
			{
				Request.CustomerDomain = WorkEnvironment.UserDomainName();
				if (string.IsNullOrEmpty(Request.CustomerDomain))
				{
					throw new MissingFieldException("null domain name");
				}
			}
			return this;
		}

		/// <summary>
		/// The role instance comes from the options settings and must be non-empty, matching
		/// IsRequired on the contract.
		/// </summary>
		public AutoUpdateRequestBuilder AddUserRoleInstance()
		{
			Request.UserRoleInstance = WOptionsSettings.UserRoleInstance;
			if (string.IsNullOrEmpty(Request.UserRoleInstance))
			{
				throw new MissingFieldException("null user role instance");
			}
			return this;
		}

		/// AutoUpdateRequest can be used for reporting use.
		public AutoUpdateRequestBuilder AddEnvironment()
		{
			Request.Environment = new AutoUpdateEnvironment
			{
				OperatingSystem = RegHandler.LocalMachine.GetOperationSystem(),
			};
			return this;
		}

		/// AutoUpdateRequest can be used for reporting use.
		public AutoUpdateRequestBuilder AddInstalledProducts()
		{
			// Replaces any list set earlier by the other overload; products are chosen by
			// publisher name.
			Request.InstalledProducts = InstalledProductHandler.GetInstalledProductsByPublisher("weldaVo LLC");
			return this;
		}

		/// <summary>
		/// Reports only entries marked Installed, with their installed version. A null or empty
		/// input gives an empty array rather than null, and any earlier list is replaced.
		/// </summary>
		public AutoUpdateRequestBuilder AddInstalledProducts(LocalUpdateInfoProduct[] prods)
		{
			var list = new System.Collections.Generic.List<AutoUpdateProduct>();
			if (null != prods && prods.Length > 0)
			{
				foreach (var p in prods)
				{
					if (p.Installed)
					{
						list.Add(new AutoUpdateProduct
						{
							Name = p.Id,
							VersionObject = p.InstalledVersionObject,
						});
					}
				}
			}
			Request.InstalledProducts = list.ToArray();
			return this;
		}

		public AutoUpdateRequestBuilder AddBackendEnabled(bool enabled)
		{
			Request.BackendEnabled = enabled;
			return this;
		}

		public AutoUpdateRequestBuilder AddSelectedChannel(string channel)
		{
			Request.SelectedChannel = channel;
			return this;
		}

		public AutoUpdateRequestBuilder AddChannelSet(string channelSet)
		{
			Request.ChannelSet = channelSet;
			return this;
		}
	}

	/// <summary>
	/// Member names map the properties to the snake_case JSON keys the server expects.
	/// </summary>
	[DataContract]
	public class AutoUpdateRequest
    {
		[DataMember(Name = "customer_domain")]
		public string CustomerDomain { get; set; }

		/// <summary>
		/// Applicaton Role Instance (required).
		/// </summary>		
		[DataMember(Name = "user_role_instance", IsRequired = true)]
		public string UserRoleInstance { get; set; }

		/// <summary>
		/// No builder method sets this flag, so it stays false unless assigned directly.
		/// </summary>
		[DataMember(Name = "tracking_only")]
		public bool TrackingOnly { get; set; }

		/// <summary>
		/// application info
		/// </summary>
		[DataMember(Name = "installed_products")]
		public AutoUpdateProduct[] InstalledProducts { get; set; }

		[DataMember(Name = "environment")]
		public AutoUpdateEnvironment Environment { get; set; }

		[DataMember(Name = "backend_enabled")]
		public bool BackendEnabled { get; set; }

		[DataMember(Name = "selected_channel")]
		public string SelectedChannel { get; set; }

		[DataMember(Name = "channel_set")]
		public string ChannelSet { get; set; }
	}

	/// <summary>
	/// Version is the wire string and VersionObject the typed value. Before serializing, Version is
	/// rewritten from VersionObject, so a null object sends a null version. After deserializing,
	/// "1.2.3" becomes Version 1.2.3, and an unparsable string leaves VersionObject unset.
	/// </summary>
	[DataContract]
	public class AutoUpdateProduct
	{
		[DataMember(Name = "name")]
		public string Name { get; set; }

		[DataMember(Name = "version")]
		public string Version { get; set; }

		[IgnoreDataMember]
		public System.Version VersionObject { get; set; }

		[OnSerializing]
		void OnSerializing(StreamingContext ctx)
		{
			Version = VersionObject?.ToString();
		}

		[OnDeserialized]
		void OnDeserialized(StreamingContext ctx)
		{
			if (System.Version.TryParse(Version, out System.Version version))
			{
				VersionObject = version;
			}
		}
	}

	/// <summary>
	/// The MSI product code stays local and is excluded from serialization.
	/// </summary>
	[DataContract]
	public class AutoUpdateMsiProduct : AutoUpdateProduct
	{
		/// <summary>
		/// MSI GUID
		/// </summary>
		[IgnoreDataMember] // not need on server
		public string ProductCode { get; set; }
	}

	/// <summary>
	/// The bundle cache path is local only and is never sent.
	/// </summary>
	[DataContract]
	public class AutoUpdateBundleProduct : AutoUpdateProduct
	{
		[IgnoreDataMember]
		public string BundleCachePath { get; set; }
	}

	/// <summary>
	/// The uninstall, cleanup and repair command lines are kept for local use and excluded from the
	/// payload.
	/// </summary>
	[DataContract]
	public class AutoUpdateSxsProduct : AutoUpdateProduct
	{
		[IgnoreDataMember]
		public string UninstallString { get; set; }

		[IgnoreDataMember]
		public string CleanupString { get; set; }

		[IgnoreDataMember]
		public string RepairString { get; set; }
	}

	[DataContract]
	public class AutoUpdateEnvironment
    {
		[DataMember(Name = "operating_system")]
		public AutoUpdateProduct OperatingSystem { get; set; }

		/// <summary>
		/// integrated apps
		/// </summary>
		[DataMember(Name = "integrated_applications")]
		public AutoUpdateProduct[] IntegratedApplications { get; set; }
	}

	/// <summary>
	/// {
	///     "code": 0,
	///     "error": "Description of error"
	///		"data": {}
	/// }
	/// </summary>
	[DataContract]
	public class AutoUpdateErrorResponse
    {
		/// <summary>
		/// Error payload fields; the data member shown in the sample is not mapped.
		/// </summary>
		[DataMember(Name = "code")]
		public int Code { get; set; }

		[DataMember(Name = "error")]
		public string Error { get; set; }
	}

	/// <summary>
	/// {
	///     "expired": 1525403222845,
	///     "error": "Client timestamp is out of sync with the server. Ensure that the client and server are time synchronised."
	/// }
	/// </summary>
	[DataContract]
	public class AutoUpdateTimeSyncErrorResponse
	{
		/// <summary>
		/// Only the expired value is mapped; the error text from the sample has no member here.
		/// </summary>
		[DataMember(Name = "expired")]
		public long Expired { get; set; }
	}






	[DataContract]
	public class AutoUpdateResponse
	{
		[DataMember(Name = "data")]
		public AutoUpdateResponseData Data { get; set; }
	}
	[DataContract]
	public class AutoUpdateResponseData
	{
		[DataMember(Name = "channels")]
		public AutoUpdateResponseChannel[] Channels { get; set; }

		[DataMember(Name = "graduated_rollouts")]
		public AutoUpdateResponseGraduatedRollout[] GraduatedRollouts { get; set; }

		[DataMember(Name = "prerequisites")]
		public AutoUpdateResponsePrerequisite[] Prerequisites { get; set; }

		/// Auto Update Features
		[DataMember(Name = "auto_download_and_install")]
		public bool AutoDownloadAndInstall { get; set; } = true;
	}
	/// <summary>
	/// Also used by AutoUpdateInfo to parse the embedded default prerequisites. Its string
	/// InstallerType is parsed there into EInstallerType, and InstallerParameters becomes
	/// CommandLineParameters.
	/// </summary>
	[DataContract]
	public class AutoUpdateResponsePrerequisite
	{
		[DataMember(Name = "id", IsRequired = true)]
		public string Id { get; set; }

		/// <summary>
		/// { executable_name }
		/// </summary>
		[DataMember(Name = "base_download_url")]
		public string BaseDownloadUrl { get; set; }

		/// <summary>
		/// Work10.exe, Setup.exe, etc...
		/// </summary>
		[DataMember(Name = "executable_name")]
		public string ExecutableName { get; set; }

		[DataMember(Name = "installer_type")]
		public string InstallerType { get; set; }

		/// <summary>
		/// -silent, etc...
		/// </summary>
		[DataMember(Name = "installer_parameters")]
		public string InstallerParameters { get; set; }

		/// <summary>
		/// Hash format must be sha512:HashString
		/// </summary>
		[DataMember(Name = "checksum")]
		public string Checksum { get; set; }

		/// <summary>
		/// Id, apply_to and the registry key name are marked required, so the serializer treats
		/// their absence as an error.
		/// </summary>
		[DataMember(Name = "apply_to", IsRequired = true)]
		public string[] ApplyTo { get; set; }

		[DataMember(Name = "installed_reg_key_name", IsRequired = true)]
		public string InstalledRegKeyName { get; set; }

		[DataMember(Name = "installed_reg_value_name")]
		public string InstalledRegValueName { get; set; }
	}
}
