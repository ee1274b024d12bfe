/*
 * Maps a version string, such as "1.2.3", to that version's diffs.
 */
using System.Collections.Generic;

namespace Ixnevia.ExtensionsUpdate.Models
{
    public sealed class VersionsDiffs : Dictionary<string, PackageVersionsDiffInfo>
    {
    }
}
