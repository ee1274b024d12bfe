/*
 * Configures the DataFileDownloader base for the store extensions data file. The constructor sets
 * four download URLs, a gzip primary and fallback and a plain primary and fallback. The overrides
 * supply the local cache path inside the packages cache folder, keep the last-modified value in
 * the settings page cache, and send an analytics counter when a download fails.
 */
#region

using System;
using System.Collections.Generic;
using System.IO;
using IxneVia.BL.Interfaces.Framework.Settings;
using IxneVia.BL.Interfaces.Services;
using IxneVia.Client.CommonUtils;
using IxneVia.Client.CommonUtils.IxneviaAPI.Enums;
using IxneVia.Client.CommonUtils.SharedFramework;
using IxneVia.Client.CommonUtils.Utils;

#endregion

namespace Ixnevia.ExtensionsUpdate.Helpers
{
    public class ExtensionsDataFile : DataFileDownloader
    {
        private const string kPackageDataLocalFilename         = "ow_store_extensions.json";
        public const string kUpdateGizzipedJsonURL = "https://apps.vendor.example/prod/StoreExtentions.json.gz";
        public const string kUpdateGizzipedJsonFallbackURL     = "https://apps.vendor-cdn.example/prod/StoreExtentions.json.gz";
        public const string kUpdateJsonUnzippedURL             = "https://apps.vendor.example/prod/StoreExtentions.json";
        public const string kUpdateJsonUnzippedFallbackURLL    = "https://apps.vendor-cdn.example/prod/StoreExtentions.json";

        private readonly ISettingsPageCache             _settingsPageCache;
        private readonly IIxneviaServerService _ixneviaServerService;

        public override string FileDescription => "Store";

        public ExtensionsDataFile(
            ISettingsPageCache settingsPageCache,
            IIxneviaServerService ixneviaServerService)
        {
            _settingsPageCache = settingsPageCache;
            _ixneviaServerService = ixneviaServerService;

            GzipUrl            = kUpdateGizzipedJsonURL;
            GzipFallbackUrl    = kUpdateGizzipedJsonFallbackURL;
            PlainUrl           = kUpdateJsonUnzippedURL;
            PlainFallbackUrl   = kUpdateJsonUnzippedFallbackURLL;
        }

        protected override void ReportDownloadFailure(string url)
        {
            // When no server service was given, no report is sent; otherwise a count of 1 tagged
            // with the failing URL is sent without awaiting.
            _ixneviaServerService?.SendAnalyticsCounterAsync(
                eIxneviaAnalytics.UpdatesClientSide_DownloadDataFileFullFail,
                1,
                new Dictionary<string, string>
                {
                    {"url", url},
                });
        }

        protected override string GetCacheLastModified()
        {
            // The cast throws InvalidCastException if the setting is not a
            // SettingsProperty<string>.
            return ((SettingsProperty<string>)_settingsPageCache.PackageDataFileLastModified).Value;
        }

        protected override FileInfo GetLocalCachedFile()
        {
            string filePath = Path.Combine(
                HelperCommonConfiguration.PackagesCacheFolder,
                kPackageDataLocalFilename);
            try
            {
                // FileInfo's constructor throws on a malformed or too-long path; that is logged
                // and null is returned.
                return new FileInfo(filePath);
            }
            catch (Exception exc)
            {
                s_Logger.LogErrorEx(
                    "Failed to instantiate FileInfo",
                    exc);
            }

            return null;
        }

        /// <summary>
        /// The default empty string clears the stored date; SaveAsync is not awaited, so saving may
        /// finish after this method returns.
        /// </summary>
        protected override void SetLastModified(string date = "")
        {
            ((SettingsProperty<string>)_settingsPageCache.PackageDataFileLastModified).Value = date;
            _settingsPageCache.SaveAsync();
        }
    }
}
