/*
 * Declares local update info. It is downloaded and loaded through an IAutoUpdateIni, updated from
 * an ini or a backend given a channel and products, persisted, and queried for channel, products
 * and prerequisites.
 */
namespace weldaVo.Work.Tools {
    public interface IAutoUpdateInfo {
        bool Download(IAutoUpdateIni updateIni, bool useControlCenterConfigs);

        bool Update(IAutoUpdateIni updateIni, string selectedChannel, LocalUpdateInfoProduct[] updatedProds);

		bool Update(IAutoUpdateBackend backend, string selectedChannel, LocalUpdateInfoProduct[] updatedProds);

		bool Persist();

        LocalUpdateInfoProduct[] GetProductsInSelectedChannel();

        bool Load(IAutoUpdateIni updateIni);

        RemoteUpdateInfoPrerequisite[] GetPrerequisites(string productId);

        LocalUpdateInfoChannel GetSelectedChannel();
    }
}
