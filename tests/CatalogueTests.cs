/*
 * Drives ExtensionsUpdateManager against a TestClient that writes catalogues and files into a
 * store served over HTTP, and holds the params, settings, game state, page cache and analytics the
 * manager reads. The tests cover the timer loop: the first tick, the cool-down and next-check
 * delays, and holding off while a game runs. They also cover the sync and async catalogue updates:
 * unchanged 304 answers across a restart, the plain fallback, a catalogue that does not parse, and
 * refusal while a download runs. The rest cover package lookup. Most checks count served request
 * lines, written as method, path and status.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Ixnevia.ExtensionsUpdate.Helpers;
using IxneVia.BL.Interfaces;
using IxneVia.BL.Interfaces.Games;
using IxneVia.Client.API;
using Newtonsoft.Json;
using Xunit;

namespace Ixnevia.ExtensionsUpdate.Tests
{
    public class CatalogueTests
    {
        /// <summary>
        /// Request line of the gzipped catalogue; tests append a status to count answers, so adding
        /// 304 counts the Not Modified answers.
        /// </summary>
        const string GzipGet = "GET /" + TestClient.GzipPath;

        [Fact]
        public void Run_FirstTickDownloadsCatalogueAndRaisesPackageInfoUpdated()
        {
            using var client = new TestClient();
            client.WriteCatalogue(true, client.App("app.one"), client.App("app.two"));
            // A one-second initial timeout puts the first tick well inside the five-second wait
            // below.
            client.Params.IntParams[eSystemParamTypeInt.UM_InitialTimeoutInSeconds] = 1;
            var manager = client.NewManager();
            // The event may be raised off the test thread; a reset event with a timed Wait turns a
            // missing event into a failed assertion instead of a hang.
            var updated = new ManualResetEventSlim();
            manager.PackageInfoUpdated += (sender, e) => updated.Set();

            manager.Run();

            Assert.True(updated.Wait(5000));
            // The UIDs come back in the order they were written to the catalogue.
            Assert.Equal(new[] { "app.one", "app.two" }, manager.PackagesInfo.Extensions.Select(e => e.UID));
            // Exactly one gzipped fetch, answered 200, served the first tick.
            Assert.Equal(1, client.Served(GzipGet + " 200"));
        }

        [Fact]
        public void Run_RetriesAfterCoolDownThenWaitsNextCheckDelayEachRound()
        {
            // No catalogue is written, so every attempt is answered 404 on both the gzip and the
            // plain URL.
            using var client = new TestClient();
            client.Params.IntParams[eSystemParamTypeInt.UM_InitialTimeoutInSeconds] = 1;
            client.Params.IntParams[eSystemParamTypeInt.UM_CoolDownDelayInSeconds] = 1;
            client.Params.IntParams[eSystemParamTypeInt.UM_NextCheckDelayInSeconds] = 2;
            // Two retries make a round of two attempts: a failed attempt waits the cool-down while
            // retries remain, and the next-check delay once they are used up.
            client.Params.IntParams[eSystemParamTypeInt.EU_NumberOfRetries] = 2;
            // Time since the manager started; starts and ends hold the second at which each
            // attempt's first and last request was seen.
            var clock = Stopwatch.StartNew();
            var starts = new List<double>();
            var ends = new List<double>();

            client.RunManager();
            while (ends.Count < 4 && clock.Elapsed < TimeSpan.FromSeconds(12))
            {
                // An attempt reads its delays, then asks the gzip URL first and the plain fallback (the second plain request) last.
                if (client.Served(GzipGet + " 404") > starts.Count)
                    starts.Add(clock.Elapsed.TotalSeconds);
                // Each attempt asks the plain path twice, so attempt n has ended once 2n plain
                // 404s are served: the first end needs 2, the second 4.
                if (client.Served("GET /" + TestClient.PlainPath + " 404") >= 2 * (ends.Count + 1))
                    ends.Add(clock.Elapsed.TotalSeconds);
                // Once the third attempt has read its delays, long waits again, so that the fourth sets no timer that fires in a later test.
                if (starts.Count == 3)
                {
                    client.Params.IntParams[eSystemParamTypeInt.UM_CoolDownDelayInSeconds] = 3600;
                    client.Params.IntParams[eSystemParamTypeInt.UM_NextCheckDelayInSeconds] = 3600;
                }
                // Polling every 10 ms keeps the timing error well inside the tolerance windows
                // asserted below.
                Thread.Sleep(10);
            }

            // Trace: attempt one fails and waits the 1 s cool-down; attempt two uses up the two
            // retries and waits the 2 s next-check delay; attempt three starts a new round and
            // again waits 1 s before attempt four. Each window allows 0.3 s early and 0.5 s late.
            Assert.Equal(4, starts.Count);
            Assert.InRange(starts[1] - ends[0], 0.7, 1.5); // cool-down
            Assert.InRange(starts[2] - ends[1], 1.7, 2.5); // retries used up: next-check delay
            Assert.InRange(starts[3] - ends[2], 0.7, 1.5); // a new round starts with the cool-down
        }

        [Fact]
        public void Run_WaitsWhileGameRunsAndUpdatesWhenItEnds()
        {
            using var client = new TestClient();
            client.WriteCatalogue(true, client.App("app.one"));
            client.Params.IntParams[eSystemParamTypeInt.UM_InitialTimeoutInSeconds] = 1;
            // A non-null current game counts as running: through the 2 s sleep, past the 1 s
            // initial timeout, no request reaches the server.
            client.Games.CurrentGame = new GameInfo();
            var manager = client.NewManager();
            var updated = new ManualResetEventSlim();
            manager.PackageInfoUpdated += (sender, e) => updated.Set();

            manager.Run();
            Thread.Sleep(2000);
            Assert.Empty(client.Server.Requests);

            // Clearing the game lets the held-back check run, and the update event follows within
            // two seconds.
            client.Games.CurrentGame = null;
            Assert.True(updated.Wait(2000));
            Assert.NotNull(manager.GetPackageInfo("app.one"));
        }

        [Fact]
        public async Task UpdateAsync_ReportsCurrentCatalogue()
        {
            using var client = new TestClient();
            client.WriteCatalogue(true, client.App("app.one"));
            var manager = client.RunManager();
            // Bridges the completion callback to a task; WaitAsync bounds the wait at ten seconds.
            var done = new TaskCompletionSource<bool>();

            manager.UpdateAsync(result => done.SetResult(result));

            // The callback reports true for the fetched catalogue, and the in-flight flag is clear
            // again afterwards.
            Assert.True(await done.Task.WaitAsync(TimeSpan.FromSeconds(10)));
            Assert.Equal("app.one", Assert.Single(manager.PackagesInfo.Extensions).UID);
            Assert.False(manager.IsDownloadingUpdateInfo);
        }

        [Fact]
        public void UpdateSync_UnchangedCatalogueIsCurrentWithoutDownload_AlsoAfterRestart()
        {
            using var client = new TestClient();
            client.WriteCatalogue(true, client.App("app.one"));
            var manager = client.RunManager();
            // The first sync downloads the catalogue, answered 200.
            Assert.True(manager.UpdateSync());

            // The second sync is a conditional request answered 304 and still reports the
            // catalogue as current.
            Assert.True(manager.UpdateSync());
            Assert.Equal(1, client.Served(GzipGet + " 304"));

            // The client starts again with its settings and cache folder: the local copy is used.
            var restarted = client.RunManager();
            // The new manager's first request is also answered 304, and the package still resolves
            // from the cached file: two 304s and one 200 in all.
            Assert.True(restarted.UpdateSync());
            Assert.NotNull(restarted.GetPackageInfo("app.one"));
            Assert.Equal(2, client.Served(GzipGet + " 304"));
            Assert.Equal(1, client.Served(GzipGet + " 200"));
        }

        [Fact]
        public void UpdateSync_FallsBackToPlainCatalogueAndReportsEachFailedUrl()
        {
            using var client = new TestClient();
            // With false as the first argument the gzip URLs fail and the plain catalogue answers.
            client.WriteCatalogue(false, client.App("app.one"));
            var manager = client.RunManager();

            Assert.True(manager.UpdateSync());

            Assert.NotNull(manager.GetPackageInfo("app.one"));
            // One analytics counter per failed URL, in the order tried: the configured gzip URL,
            // then the built-in gzip fallback; the plain URL then succeeds once.
            Assert.Equal(new[] { client.Params.StringParams[eSystemParamTypeString.Update_PackagesGzippedJsonURL], ExtensionsDataFile.kUpdateGizzipedJsonFallbackURL },
                client.Analytics.Counters.Select(c => c.Data["url"]));
            Assert.Equal(1, client.Served("GET /" + TestClient.PlainPath + " 200"));
        }

        [Fact]
        public void UpdateSync_UnparseableCatalogueIsNotCurrentAndDropsLocalCopy()
        {
            using var client = new TestClient();
            client.WriteCatalogue(false, client.App("app.one"));
            var manager = client.RunManager();
            Assert.True(manager.UpdateSync());
            // The parsed catalogue is kept as this file in the cache folder.
            string localCopy = Path.Combine(client.Cache, "ow_store_extensions.json");
            Assert.True(File.Exists(localCopy));

            client.Write(TestClient.PlainPath, "{ not json");
            // A write time a minute ahead keeps the rewrite from looking unchanged even within one
            // clock tick, so the bad content is downloaded.
            File.SetLastWriteTimeUtc(Path.Combine(client.Store, TestClient.PlainPath), DateTime.UtcNow.AddMinutes(1));

            // A failed parse reports false, deletes the local copy and empties the stored
            // last-modified value.
            Assert.False(manager.UpdateSync());
            Assert.False(File.Exists(localCopy));
            Assert.Equal("", client.PageCache.PackageDataFileLastModified.Value);
        }

        [Fact]
        public async Task UpdateSync_IsRefusedWhileADownloadIsInFlight()
        {
            using var client = new TestClient();
            client.WriteCatalogue(true, client.App("app.one"));
            var manager = client.RunManager();
            // An 800 ms server delay holds the async download open long enough to call UpdateSync
            // during it.
            client.Server.Delay = TimeSpan.FromMilliseconds(800);
            var done = new TaskCompletionSource<bool>();

            manager.UpdateAsync(result => done.SetResult(result));
            // WaitFor polls until the flag is set, so the sync call below overlaps the download.
            Assert.True(TestClient.WaitFor(() => manager.IsDownloadingUpdateInfo));

            // The overlapping sync call returns false; the async one still completes with true and
            // clears the flag.
            Assert.False(manager.UpdateSync());
            Assert.True(await done.Task.WaitAsync(TimeSpan.FromSeconds(10)));
            Assert.False(manager.IsDownloadingUpdateInfo);
        }

        [Fact]
        public void GetPackageInfo_FirstLookupSyncsAndGivesPackageWithItsFiles()
        {
            using var client = new TestClient();
            // A non-ASCII title checks that text survives the gzip and JSON path intact.
            client.WriteCatalogue(true, client.App("app.one", "1.2.0", title: "Café Ünïcode"));
            var manager = client.RunManager();

            // No UpdateSync comes first: the lookup itself fetches the catalogue.
            var package = manager.GetPackageInfo("app.one");

            Assert.Equal(new Version(1, 2, 0), package.PackageVersion);
            Assert.Equal("Café Ünïcode", package.Title);
            // The file keys come in this order, and each file points back to its package.
            Assert.Equal(new[] { ePackageFileType.Content, ePackageFileType.MouseOver, ePackageFileType.Regular }, package.Files.Keys);
            Assert.Equal(TestClient.Url("files/app.one/app.opk"), package.Files[ePackageFileType.Content].DownloadUrl);
            Assert.Equal("icon_hover.png", package.Files[ePackageFileType.MouseOver].FileName);
            Assert.Same(package, package.Files[ePackageFileType.Regular].ContainingPackage);
        }

        [Fact]
        public void GetPackageInfo_NullForNullUnknownComponentAndIconlessApp()
        {
            using var client = new TestClient();
            // An Application entry with no icon fields; it is listed but yields no package.
            var iconless = new { UID = "app.iconless", Version = "1.0.0", Type = "Application", DownloadURL = TestClient.Url("files/x/app.opk") };
            client.WriteCatalogue(true, client.App("app.one"), client.App("comp.one", type: "Component"), client.App("pack.one", type: "AppPackage"), iconless);
            var manager = client.RunManager();
            Assert.True(manager.UpdateSync());

            // A null UID, an unknown UID, a Component and the iconless app all give null, while
            // the AppPackage gives a package with just its Content file; all four entries stay in
            // PackagesInfo.
            Assert.Null(manager.GetPackageInfo(null));
            Assert.Null(manager.GetPackageInfo("app.unknown"));
            Assert.Null(manager.GetPackageInfo("comp.one"));
            Assert.Null(manager.GetPackageInfo("app.iconless"));
            Assert.Equal(ePackageFileType.Content, Assert.Single(manager.GetPackageInfo("pack.one").Files.Keys));
            Assert.Equal(4, manager.PackagesInfo.Extensions.Length);
        }

        [Fact]
        public void GetPackageInfo_ForcesAtMostOneSyncIn20Seconds()
        {
            using var client = new TestClient();
            // No catalogue is written, so each lookup misses.
            var manager = client.RunManager();

            // The first miss forces a sync; the second, right after it, falls inside the throttle
            // window, so only one gzip request is served.
            Assert.Null(manager.GetPackageInfo("app.one"));
            Assert.Null(manager.GetPackageInfo("app.one"));

            Assert.Equal(1, client.Served(GzipGet + " 404"));
        }

        [Fact]
        public void GetPackageInfo_GivesChannelPackageAndKeepsItTwoMinutes()
        {
            using var client = new TestClient();
            client.WriteCatalogue(true, client.App("app.one", "1.0.0"));
            // The beta channel file holds its own package entry, served at extensions/uid/channel.
            client.Write("extensions/app.one/beta", JsonConvert.SerializeObject(new { UID = "app.one", Version = "1.1.0.7", Type = "AppPackage", DownloadURL = TestClient.Url("files/app.one/beta.opk") }));
            // Selecting beta for app.one makes lookups read the channel file instead of the
            // catalogue entry.
            client.Settings.Channels["app.one"] = "beta";
            var manager = client.RunManager();
            Assert.True(manager.UpdateSync());

            Assert.Equal(new Version(1, 1, 0, 7), manager.GetPackageInfo("app.one").PackageVersion);
            Assert.Equal(new Version(1, 1, 0, 7), manager.GetPackageInfo("app.one").PackageVersion);
            Assert.Equal(1, client.Served("GET /extensions/app.one/beta 200"));
        }

        [Fact]
        public void ExtensionDataFile_InvalidateFetchesAgain()
        {
            using var client = new TestClient();
            client.Write("extensions/app.one/beta", "first");
            var dataFile = new ExtensionDataFile("app.one", "beta", client.Settings);
            Assert.Equal("first", dataFile.GetLatest());
            // After the store changes, Invalidate makes the next GetLatest fetch the new text.
            client.Write("extensions/app.one/beta", "second");

            dataFile.Invalidate();

            Assert.Equal("second", dataFile.GetLatest());
        }

        [Fact]
        public void GetPackageInfo_MissingChannelIsResetToDefault()
        {
            using var client = new TestClient();
            client.WriteCatalogue(true, client.App("app.one", "1.0.0"));
            // A channel with no file on the server: the lookup gets 404, clears the setting and
            // falls back to the catalogue's 1.0.0.
            client.Settings.Channels["app.one"] = "gone";
            var manager = client.RunManager();
            Assert.True(manager.UpdateSync());

            Assert.Equal(new Version(1, 0, 0), manager.GetPackageInfo("app.one").PackageVersion);
            Assert.Null(client.Settings.GetExtensionChannel("app.one"));
            Assert.Equal(1, client.Served("GET /extensions/app.one/gone 404"));
        }
    }
}
