/*
 * Builds a package from catalogue JSON with a Phasing block and checks when its phased download
 * URL, version, supported games and minimal client version replace the public ones: a full phase
 * applies, a zero phase only for developers, and neither when the phase needs a newer client than
 * CurrentVersion.
 */
using System;
using Ixnevia.ExtensionsUpdate.Models;
using IxneVia.Client.API;
using Newtonsoft.Json;
using Xunit;

namespace Ixnevia.ExtensionsUpdate.Tests
{
    public class PhasingTests
    {
        /// <summary>
        /// A catalogue entry at 1.0.0 with a phase of 2.0.0, made into a package as the manager does.
        /// </summary>
        private static PackageInfo package(int phased, string phaseMinimalVersion = "0.200.0")
        {
            ExtensionsUpdateManager.CurrentVersion = "0.300.0.11";
            string json = $@"{{ ""UID"": ""app.one"", ""Version"": ""1.0.0"", ""Type"": ""AppPackage"",
                ""DownloadURL"": ""https://store-apps.example/v1/app.opk"", ""SupportedGames"": [""10""], ""MinimalOWVersion"": ""0.100.0"",
                ""Phasing"": {{ ""DownloadURL"": ""https://store-apps.example/v2/app.opk"", ""Phased"": {phased}, ""Version"": ""2.0.0"",
                    ""SupportedGames"": [""10"", ""20""], ""MinimalOWVersion"": ""{phaseMinimalVersion}"" }} }}";
            return JsonConvert.DeserializeObject<ExtensionInfo>(json).ToPackageInfo();
        }

        private static bool isPhased(PackageInfo package)
        {
            // Only the phase uses the v2 URL, so the content file's URL shows which set was
            // applied.
            return package.Files[ePackageFileType.Content].DownloadUrl == "https://store-apps.example/v2/app.opk";
        }

        [Fact]
        public void ApplyPhasingIfRelevant_FullPhaseAppliesPhasedFileVersionAndGames()
        {
            var phasedPackage = package(100);

            phasedPackage.ApplyPhasingIfRelevant(new Version(1, 0, 0));

            Assert.True(isPhased(phasedPackage));
            Assert.Equal(new Version(2, 0, 0), phasedPackage.PackageVersion);
            Assert.Equal(new[] { "10", "20" }, phasedPackage.SupportedGames);
            Assert.Equal(new Version(0, 200, 0), phasedPackage.MinimalIxneviaVersion);
            // PublicVersion keeps the catalogue's 1.0.0 after the phase replaced PackageVersion.
            Assert.Equal(new Version(1, 0, 0), phasedPackage.PublicVersion);
        }

        [Fact]
        public void ApplyPhasingIfRelevant_ZeroPhaseOnlyForDevelopersAndNeverAboveClientVersion()
        {
            var zeroPhase = package(0);
            zeroPhase.ApplyPhasingIfRelevant(new Version(1, 0, 0));
            Assert.False(isPhased(zeroPhase));
            Assert.Equal(new Version(1, 0, 0), zeroPhase.PackageVersion);
            Assert.Equal(new[] { "10" }, zeroPhase.SupportedGames);

            // The same package, asked again as a developer, now takes the phase.
            zeroPhase.ApplyPhasingIfRelevant(new Version(1, 0, 0), developer: true);
            Assert.True(isPhased(zeroPhase));

            // A phase minimum of 0.400.0 is above CurrentVersion, so even a developer keeps the
            // public package.
            var needsNewerClient = package(100, "0.400.0");
            needsNewerClient.ApplyPhasingIfRelevant(new Version(1, 0, 0), developer: true);
            Assert.False(isPhased(needsNewerClient));
        }

        [Fact]
        public void CanApplayPhasing_GivesPhasedVersionOnlyWhenNewerThanInstalled()
        {
            var phasedPackage = package(100);

            Assert.True(phasedPackage.CanApplayPhasing(new Version(1, 0, 0), out Version phasedVersion));
            Assert.Equal(new Version(2, 0, 0), phasedVersion);
            // With 2.0.0 installed the phase is not newer, so the call fails and the out value is
            // null.
            Assert.False(phasedPackage.CanApplayPhasing(new Version(2, 0, 0), out phasedVersion, developer: true));
            Assert.Null(phasedVersion);
        }

        [Fact]
        public void IsKnownVersion_KnowsPublicAndPhasedVersions()
        {
            var phasedPackage = package(0);

            // Both catalogue versions are known even though the zero phase was never applied; a
            // version in between is not.
            Assert.True(phasedPackage.IsKnownVersion(new Version(1, 0, 0)));
            Assert.True(phasedPackage.IsKnownVersion(new Version(2, 0, 0)));
            Assert.False(phasedPackage.IsKnownVersion(new Version(1, 5, 0)));
        }
    }
}
