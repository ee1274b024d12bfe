/*
 * Holds package metadata read from JSON with Newtonsoft, where every version field goes through
 * MyVersionJsonConverter, and decides phased rollout. FixReferences links each file entry back to
 * its dictionary key and owning package. A PhaseInfo offers a newer version to part of the users:
 * the private CanApplayPhasing checks the user's percent against Phased, the minimum host version
 * and the presence of a Content file. The public overload adds a version comparison and reports
 * the phased version, while ApplyPhasingIfRelevant rewrites the download URL and version fields of
 * the package in place.
 */
#region

using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Ixnevia.Extensions;
using IxneVia.Client.API;
using IxneVia.Client.CommonUtils;
using IxneVia.Client.CommonUtils.Logging;
using IxneVia.Client.CommonUtils.Utils;

#endregion

namespace Ixnevia.ExtensionsUpdate
{
    namespace Models
    {
        public class PackageInfo
        {
            public string Name { get; set; }
            public string PackageID { get; set; }
            public string FullTitle { get; set; }
            public string Title { get; set; }
            public string ShortTitle { get; set; }

            public ExtensionType Type { get; set; }

            public string[] SupportedGames { get; set; }

            public bool IsDisabled { get; set; }

            public PhaseInfo PhaseInfo { get; set; }

            [JsonConverter(typeof(MyVersionJsonConverter))]
            public Version MinimalIxneviaVersion { get; set; }

            [JsonConverter(typeof(MyVersionJsonConverter))]
            public Version MaximumIxneviaVersion { get; set; }

            [JsonConverter(typeof(MyVersionJsonConverter))]
            public Version MinimalGEPVersion { get; set; }

            [JsonConverter(typeof(MyVersionJsonConverter))]
            public Version PackageVersion { get; set; }

            [JsonConverter(typeof(MyVersionJsonConverter))]
            public Version PublicVersion { get; set; }

            public Dictionary<ePackageFileType, PackageFileInfo> Files { get; set; }
            /// <summary>
            /// JsonIgnore keeps caller-attached state out of serialization.
            /// </summary>
            [JsonIgnore]
            public object UserData { get; set; }

            internal void FixReferences()
            {
                // Run after deserialization, before PackageFileType or ContainingPackage are read;
                // a null Files throws NullReferenceException.
                foreach (var pair in Files)
                {
                    pair.Value.PackageFileType = pair.Key;
                    pair.Value.ContainingPackage = this;
                }
            }

            public bool IsKnownVersion(Version localVersion)
            {
                // Example: PublicVersion 1.2 and phased 1.3 make both 1.2 and 1.3 known; with no
                // PhaseInfo only PublicVersion counts.
                return PublicVersion == localVersion || PhaseInfo?.Version == localVersion;
            }

            static readonly ILogger s_Logger = LogHelper.GetLogger();
            /// <summary>
            /// Static, so the developer message is logged once per process across all packages.
            /// </summary>
            private static bool didLogDevPhasing = false;
            public void ApplyPhasingIfRelevant(Version localInstalledVersion, bool developer = false)
            {
                if (PhaseInfo == null)
                {
                    return;
                }

                try
                {
                    PackageFileInfo file = null;
                    if (!CanApplayPhasing(localInstalledVersion, out file, developer) || file == null)
                    {
                        return;
                    }

                    // Unlike the public overload, no check that the phased version is newer runs
                    // here; later percent checks use the replaced PackageVersion, and the empty
                    // catch keeps assignments made before a throw.
                    file.DownloadUrl = PhaseInfo.DownloadURL.ToString();
                    PackageVersion = PhaseInfo.Version;
                    SupportedGames = PhaseInfo.SupportedGames;
                    MinimalIxneviaVersion = PhaseInfo.MinimalOWVersion;
                }
                catch
                {
                }
            }

            public bool CanApplayPhasing(Version localInstalledVersion, out Version phasedVersion, bool developer = false)
            {

                PackageFileInfo packageFile = null;
                phasedVersion = null;
                if (!CanApplayPhasing(localInstalledVersion, out packageFile, developer) || packageFile == null)
                {
                    return false;
                }

                if (PhaseInfo == null)
                {
                    return false;
                }

                // Example: local 1.0.5 and phased 1.1.0 give true with 1.1.0; phased 1.0.5 gives
                // false, for developers too, through the else branch.
                if (developer && PhaseInfo.Version > localInstalledVersion)
                {
                    phasedVersion = PhaseInfo.Version;
                    return true;
                }
                else if (PhaseInfo.Version <= localInstalledVersion)
                {
                    return false;
                }

                phasedVersion = PhaseInfo.Version;
                return true;
            }

            private bool CanApplayPhasing(Version localInstalledVersion, out PackageFileInfo file, bool developer)
            {
                file = null;
                try
                {
                    if (PhaseInfo == null)
                    {
                        return false;
                    }

                    // The percent comes from PackageVersion, or the local version when it is null;
                    // example: Phased 20 and percent 35 blocks a non-developer, while developers
                    // skip this check.
                    var percentAsNumber = PartnersHelper.CalculatePhasedPercent(PackageVersion ?? localInstalledVersion);
                    if (!developer && percentAsNumber > PhaseInfo.Phased)
                    {
                        return false;
                    }

                    if (developer && !didLogDevPhasing)
                    {
                        s_Logger.LogInfo("PackageInfo - user is developer, Applying phasing automatically");
                        didLogDevPhasing = true;
                    }

                    // An unparsable CurrentVersion makes the Version constructor throw, which the
                    // catch turns into false.
                    if (PhaseInfo.MinimalOWVersion != null && PhaseInfo.MinimalOWVersion > new Version(ExtensionsUpdateManager.CurrentVersion))
                    {
                        return false;
                    }

                    // With no Content entry FirstOrDefault yields a default pair whose Value is
                    // null, so the result is false.
                    file = this.Files.FirstOrDefault(x => x.Key == ePackageFileType.Content).Value;
                    return file != null;
                }
                catch
                {
                    return false;
                }
            }

            public override string ToString()
            {
                return Name;
            }
        }

        public class PackagesInfo
        {
            public ExtensionInfo[] Extensions { get; set; }

            public PackagesInfo()
            {
            }

            public PackagesInfo(ExtensionInfo[] i_ExtensionsInfo)
            {
                Extensions = i_ExtensionsInfo;
            }
        }

        public class PhaseInfo
        {
            public System.Uri DownloadURL { get; set; }

            /// <summary>
            /// Upper bound compared with the calculated percent; a value of 20 admits users whose
            /// percent is 20 or less.
            /// </summary>
            public int Phased { get; set; }

            public string[] SupportedGames { get; set; }

            [JsonConverter(typeof(MyVersionJsonConverter))]
            public Version Version { get; set; }

            [JsonConverter(typeof(MyVersionJsonConverter))]
            public Version MinimalOWVersion { get; set; }

            [JsonConverter(typeof(MyVersionJsonConverter))]
            public Version MinimalGEPVersion { get; set; }

            [JsonConverter(typeof(MyVersionJsonConverter))]
            public Version MinimalGSVersion { get; set; }

            public PackageVersionsDiffInfo Diff { get; set; }
        }
    }
}
