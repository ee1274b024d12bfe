/*
 * Describes one downloadable file: its name, expected MD5, download URL and optional per-version
 * diffs.
 */
using Newtonsoft.Json;
using IxneVia.Client.API;
using IxneVia.Client.CommonUtils.Logging;

namespace Ixnevia.ExtensionsUpdate.Models
{
    public class MarketplaceFileInfo
    {
        public string FileName { get; set; }
        public string MD5 { get; set; }
        public string DownloadUrl { get; set; }

        public VersionsDiffs VersionsDiffs { get; set; }
    }
}
