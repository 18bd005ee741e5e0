using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using log4net;
using log4net.Appender;

namespace AldaNex.Enterprise.Connector
{
    public partial class ForestConnectorController
    {
        /// <summary>
        /// Zips the log folder (only files written within the timespan, unless it is "all") and
        /// the config files, then hands the zip to every enabled log provider under the upload
        /// file name, with the URL the request gave.
        /// </summary>
        private void Uploadlogs(Dictionary<string, string> parameters)
        {
            string url, timespan;
            parameters.TryGetValue("url", out url);
            if (!parameters.TryGetValue("timespan", out timespan) || string.IsNullOrEmpty(timespan))
                timespan = "all";

            var folder = Helpers.Folders.CurrentVersoinFolder;
            var loggerDirName = LogManager.GetRepository().GetAppenders().OfType<FileAppender>()
                .Select(a => Path.GetDirectoryName(a.File)).FirstOrDefault() ?? folder;
            var zipFilePath = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".zip");

            if (timespan == "all")
                HandleNoFilter(folder, zipFilePath, loggerDirName);
            else
                HandleTimespanFilter(folder, zipFilePath, timespan, loggerDirName);
            ZipConfigFiles(Helpers.Folders.ConfigFolder, zipFilePath);

            try
            {
                foreach (var provider in _config.ForestService.LogProviders.Where(p => p != null && p.Enabled))
                {
                    // A provider deletes the file it uploaded, so each one gets its own copy.
                    var providerCopy = zipFilePath + "." + provider.Name;
                    File.Copy(zipFilePath, providerCopy, true);
                    _logger.InfoFormat("Uploading logs [{0}] through [{1}]: {2}", parameters["uploadFileName"], provider.Name,
                        provider.Upload(providerCopy, parameters["uploadFileName"], url));
                }
            }
            finally
            {
                File.Delete(zipFilePath);
            }
        }
    }
}
