/*
 * Models one extension entry of the catalog JSON and converts it to a PackageInfo with its
 * downloadable files. The content file is required, and Application-type extensions also need both
 * icon files. If building any of them throws, ToPackageInfo logs the error and returns null, and
 * callers then skip the extension. Version fields are read through a custom converter, and Type is
 * read from enum names.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using IxneVia.Client.API;
using IxneVia.Client.CommonUtils;
using IxneVia.Client.CommonUtils.Logging;
using IxneVia.Client.CommonUtils.Utils;
using Ixnevia.Extensions;

namespace Ixnevia.ExtensionsUpdate.Models
{
    public class ExtensionInfo
    {
        private static readonly ILogger s_Logger = LogHelper.GetLogger();

        public string UID { get; set; }
        [JsonConverter(typeof(MyVersionJsonConverter))]
        public Version Version { get; set; }
        public Uri DownloadURL { get; set; }
        public string Md5 { get; set; }
        /// <summary>
        /// Diff data for reaching Version; ToPackageInfo stores it under Version's string in the
        /// content file's VersionsDiffs.
        /// </summary>
        public PackageVersionsDiffInfo Diff { get; set; }

        [JsonConverter(typeof(StringEnumConverter))]// support e.g. "Type":"AppPackage"
        public ExtensionType Type { get; set; }
        public Uri IconRegularURL { get; set; }
        public Uri IconMouseOverURL { get; set; }
        public string DockButtonTitle { get; set; }

        [JsonConverter(typeof(MyVersionJsonConverter))]
        public Version MinimalOWVersion { get; set; }
        [JsonConverter(typeof(MyVersionJsonConverter))]
        public Version MaximumOWVersion { get; set; }
        [JsonConverter(typeof(MyVersionJsonConverter))]
        public Version MinimalGEPVersion { get; set; }
        public string[] SupportedGames { get; set; } // supported games for this version, by game Id
        /// <summary>
        /// Read from the JSON key "Phasing"; its Version and Diff add a second entry to the content
        /// file's diffs.
        /// </summary>
        [JsonProperty("Phasing")]
        public PhaseInfo PhaseInfo { get; set; }

        public override string ToString()
        {
            // e.g. Type Application, no DockButtonTitle and UID "abc" give "Application - abc".
            return string.Format("{0} - {1}", this.Type, DockButtonTitle ?? UID);
        }

        /// <summary>
        /// DockButtonTitle fills Name, ShortTitle and Title; Version fills both PublicVersion and
        /// PackageVersion.
        /// </summary>
        public PackageInfo ToPackageInfo()
        {
            // App will be converted to package here.
            PackageInfo package = new PackageInfo()
            {
                PackageID = UID,
                PublicVersion = Version,
                Name = DockButtonTitle,
                ShortTitle = DockButtonTitle,
                Title = DockButtonTitle,
                PackageVersion = Version,
                MinimalIxneviaVersion = MinimalOWVersion,
                MaximumIxneviaVersion = MaximumOWVersion,
                MinimalGEPVersion = MinimalGEPVersion,
                Type = Type,
                SupportedGames = SupportedGames,
                PhaseInfo = PhaseInfo,

                Files = new System.Collections.Generic.Dictionary<ePackageFileType, PackageFileInfo>()
            };

            try // app content package is must
            {
                // The file name is the last URL segment: for a path /a/pkg.zip the segments are
                // "/", "a/" and "pkg.zip", giving "pkg.zip". A null DownloadURL throws and reaches
                // the catch.
                var contentFileName = DownloadURL.Segments[DownloadURL.Segments.Length - 1];

                var diffs = new VersionsDiffs();
                // Keys are version strings, e.g. Version 1.2.3 stores Diff under "1.2.3". Adding a
                // key that is already present throws, and the catch below then drops the
                // extension.
                if (Diff != null)
                {
                    // main version
                    diffs.Add(package.PackageVersion.ToString(), Diff);
                }
                if (package.PhaseInfo?.Version != null)
                {
                    // if test phase, also add diffs of it, so update between test to test wont download the whole game

                    if (package.PhaseInfo?.Diff != null)
                        diffs.Add(package.PhaseInfo.Version.ToString(), package.PhaseInfo.Diff);
                }

                package.Files.Add(ePackageFileType.Content,
                    new PackageFileInfo()
                    {
                        DownloadUrl = DownloadURL.ToString(),
                        ContainingPackage = package,
                        PackageFileType = ePackageFileType.Content,
                        FileName = contentFileName,
                        MD5 = Md5,
                        VersionsDiffs = diffs.Count > 0 ? diffs : null
                    });
            }
            catch (Exception ex)
            {
                s_Logger.LogError($"Couldn't create PackageInfo for extension {UID}: No content file name found - {ex}");
                return null;// without content file package is useless
            }

            // Only Application-type extensions need icons; other types keep just the content file.
            if (Type == ExtensionType.Application)
            {
                try
                {
                    // A missing icon URL throws here, so the whole extension converts to null.
                    var mouseOverFileName = IconMouseOverURL.Segments[IconMouseOverURL.Segments.Length - 1];
                    package.Files.Add(ePackageFileType.MouseOver,
                        new PackageFileInfo()
                        {
                            DownloadUrl = IconMouseOverURL.ToString(),
                            ContainingPackage = package,
                            PackageFileType = ePackageFileType.MouseOver,
                            FileName = mouseOverFileName
                        });

                    var regularFileName = IconRegularURL.Segments[IconRegularURL.Segments.Length - 1];
                    package.Files.Add(ePackageFileType.Regular,
                        new PackageFileInfo()
                        {
                            DownloadUrl = IconRegularURL.ToString(),
                            ContainingPackage = package,
                            PackageFileType = ePackageFileType.Regular,
                            FileName = regularFileName
                        });
                }
                catch (Exception ex)
                {
                    s_Logger.LogError($"Couldn't create PackageInfo for extension {UID}: No regular over icon found - {ex}");
                    return null;
                }
            }

            return package;
        }
    }
}
