using System;

namespace weldaVo.Work.Tools {

    /// <summary>
    /// Downloads update packages and reports progress through ticks.
    /// </summary>
    public interface IAutoUpdateFileDownloader {
        /// <summary>
        /// download file to local
        /// </summary>
        /// <param name="fileName">the file name including extension</param>
        /// <param name="uri">url of the package, end with directory</param>
        /// <param name="localFilePath">store the file on this local</param>
        /// <returns>http status</returns>
        int Download(string uri, string fileName, string localFilePath);

        ServerFileInfo GetFileInfo(string uri, string fileName);

        /// <summary>
        /// The tick event is raised only while this is enabled.
        /// </summary>
        bool InProgressTickEnabled { get; set; }

        event EventHandler InProgressTick;
   }
}
