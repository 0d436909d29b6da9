/*
 * Declares the update configuration surface. It covers the default channel, the channel set and
 * the backend switch; the selected channel and its products; prerequisites per product; local
 * load, backup, update, initialize and persist steps; and the update server address.
 */
namespace weldaVo.Work.Tools {
	public interface IAutoUpdateConfigure {
        string DefaultChannel { get; }
        bool BackendEnabled { get; }
        string ChannelSet { get; }

        LocalUpdateInfoProduct[] GetProductsInSelectedChannel();
        LocalUpdateInfoChannel GetSelectedChannel();
        RemoteUpdateInfoPrerequisite[] GetPrerequisites(string productId);

        void Backup();
        bool Update(string selectedChannel, LocalUpdateInfoProduct[] updatedProds);
        bool Initialize();


        bool ContainsChannel(string channel);
        LocalUpdateIniProduct[] GetProductsInChannel(string channel);

        bool LocalLoad();
        string GetUpdateServerUri();
        bool Persist();
        LocalUpdateIniProduct GetProductInChannel(string channel, string productId);
    }
}
