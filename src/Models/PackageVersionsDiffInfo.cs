/*
 * Maps a string key to one diff download.
 */
using System.Collections.Generic;

namespace Ixnevia.ExtensionsUpdate.Models
{
    public sealed class PackageVersionsDiffInfo : Dictionary<string, PackageDiffInfo>
    {
    }
}
