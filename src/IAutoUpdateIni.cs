/*
 * Declares the update ini: its server address, default channel, backend switch and channel set. It
 * also covers loading, signature and up-to-date checks that take a control-center flag, backup,
 * and lookups of channels, products and prerequisites.
 */
namespace weldaVo.Work.Tools {
	public interface IAutoUpdateIni {

		string UpdateServerUri { get;  }

		string DefaultChannel { get; }

		bool BackendEnabled { get; }

		string ChannelSet { get; }

		bool Load();
		bool VerifySignature(bool useControlCenterConfigs);

		LocalUpdateIniProduct GetProductInChannel(string channel, string productId);
		LocalUpdateIniProduct[] GetProductsInChannel(string channel);
		LocalUpdateIniPrerequisite GetPrerequisite(string prerequisiteId);


		bool ContainsChannel(string channel);


		void Backup();


		bool EnsureUpToDate(bool useControlCenterConfigs);

		string GetUpdateServerUri(bool useControlCenterConfigs);
	}
}
