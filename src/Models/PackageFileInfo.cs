/*
 * Adds the file's role and owning package, both set by ToPackageInfo and left out of JSON.
 */
using Newtonsoft.Json;
using IxneVia.Client.API;
using IxneVia.Client.CommonUtils.Logging;

namespace Ixnevia.ExtensionsUpdate.Models
{
    public class PackageFileInfo : MarketplaceFileInfo
    {
        [JsonIgnore]
        public ePackageFileType PackageFileType { get; internal set; }

        [JsonIgnore]
        public PackageInfo ContainingPackage { get; internal set; }
    }
}
