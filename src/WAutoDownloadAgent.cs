/*
 * Run chains Reload and DownloadUpdate with short-circuit evaluation, so nothing is downloaded if
 * reloading fails. Each pending product is downloaded into the update downloads folder under its
 * executable name, and its checksum is verified.
 */
using System.IO;

namespace weldaVo.Work.Tools
{
    /// <summary>
    /// Downloads all products that are not up to date, without starting the installer.
    /// </summary>
    public class WAutoDownloadAgent : WUpdateAgent
    {
        public override bool Run()
        {
            return Reload() && DownloadUpdate();
        }

        protected bool DownloadUpdate()
        {
            // A failed product does not stop the loop. The remaining products are still attempted,
            // and the method returns false at the end.
            var failure = false;

            var products = UpdateConfigure.GetProductsInSelectedChannel();
            foreach (var prod in products)
            {
                if (prod.UpdateToDate) continue;
                var iniProd = UpdateConfigure.GetProductInChannel(this.SelectedChannel, prod.Id);

                var destinationFilePath = Path.Combine(WEnvironment.GetFolderPath(WEnvironment.SpecialFolder.UpdateDownloads),
                    iniProd.ExecutableName);
                if (!this.DownloadAndVerify(
                  iniProd.BaseDownloadUrl, iniProd.ExecutableName, destinationFilePath,
                  iniProd.Checksum))
                {
                    Log.Error("failed to download product '" + prod.Id + "'");
                    failure = true;
                }
            }

            return !failure;
        }
    }
}
