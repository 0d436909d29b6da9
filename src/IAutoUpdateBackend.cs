/*
 * Declares an update channel source: a default channel, a channel list, download and load methods,
 * and lookups of products per channel and prerequisites per product.
 */
namespace weldaVo.Work.Tools {
	public interface IAutoUpdateBackend {
        string DefaultChannel { get; }
        AutoUpdateResponseChannel[] Channels { get; }

        bool Download(string channelSet);
        bool ContainsChannel(string channel);

        LocalUpdateIniProduct[] GetProductsInChannel(string channel);
        LocalUpdateIniProduct GetProductInChannel(string channel, string productId);

        bool Load();

        RemoteUpdateInfoPrerequisite[] GetPrerequisites(string productId);
    }
}
