/*
 * Checks how ExtensionsUpdateManager and its PackageDownloadHelper fetch package files from a
 * catalogue served by TestClient. A whole-package update lands in a fresh folder or gives null.
 * Single files go to a cache laid out as uid/version/file name; they are checked by MD5 or as a
 * zip, reused when cached, shared between concurrent requests, and one failure reaches every
 * subscriber. A newer version can be rebuilt from a diff against the cached older one, falling
 * back to a full download, and the cache can be pruned or seeded from an installed file. Request
 * turns the callbacks into a task, and catalogue and diffUpdate build the served state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Ixnevia.ExtensionsUpdate.Models;
using IxneVia.Client.API;
using IxneVia.Client.CommonUtils;
using IxneVia.Client.CommonUtils.IxneviaAPI.Enums;
using IxneVia.Client.CommonUtils.Utils;
using Xunit;

namespace Ixnevia.ExtensionsUpdate.Tests
{
    public class PackageFileTests
    {
        /// <summary>
        /// What the callbacks of one download request got.
        /// </summary>
        private sealed class Request
        {
            /// <summary>
            /// RunContinuationsAsynchronously keeps code awaiting Done from running inline on the
            /// download's callback thread.
            /// </summary>
            public readonly TaskCompletionSource<string> Done = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
            /// <summary>
            /// Counted with Interlocked because progress callbacks may arrive on threads other than
            /// the test's.
            /// </summary>
            public int Progress;

            public void Ask(ExtensionsUpdateManager manager, PackageFileInfo file)
            {
                // Success completes with the full path of the file the helper reports; TrySet
                // keeps a later or second callback from throwing.
                manager.PackageDownloadHelper.DownloadPackageFileAsync(file, (f, info) => Done.TrySetResult(info.FullName),
                    (f, error) => Done.TrySetException(error), (f, progress) => Interlocked.Increment(ref Progress));
            }

            /// <summary>
            /// Blocks up to ten seconds; GetResult rethrows the download's own exception, and a
            /// callback that never comes ends in a TimeoutException instead.
            /// </summary>
            public string File => Done.Task.WaitAsync(TimeSpan.FromSeconds(10)).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Serves a gzipped catalogue of the given entries, syncs a new manager and gives the
        /// app.one package, or null when it is not listed.
        /// </summary>
        private static (ExtensionsUpdateManager, PackageInfo) catalogue(TestClient client, params object[] extensions)
        {
            client.WriteCatalogue(true, extensions);
            var manager = client.RunManager();
            Assert.True(manager.UpdateSync());
            return (manager, manager.GetPackageInfo("app.one"));
        }

        [Fact]
        public void UpdatePackage_DownloadsEveryFileIntoNewFolder()
        {
            using var client = new TestClient();
            var (manager, package) = catalogue(client, client.App("app.one"));

            string folder = manager.UpdatePackage(package);

            // File order from GetFiles is not fixed, so names are sorted ordinally before
            // comparing.
            Assert.Equal(new[] { "app.opk", "icon.png", "icon_hover.png" }, Directory.GetFiles(folder).Select(Path.GetFileName).Order(StringComparer.Ordinal));
            Assert.Equal("hover app.one", File.ReadAllText(Path.Combine(folder, "icon_hover.png")));
        }

        [Theory]
        [InlineData("wrong md5")]
        [InlineData("unreachable")]
        public void UpdatePackage_WrongMd5OrFailedFileGivesNullAndNoFolder(string failure)
        {
            using var client = new TestClient();
            var (manager, package) = catalogue(client, client.App("app.one"));
            // wrong md5 replaces the package with other bytes so it no longer matches its
            // catalogue checksum; unreachable deletes one icon so its request fails.
            if (failure == "wrong md5")
                client.Write("files/app.one/app.opk", "changed");
            else
                File.Delete(Path.Combine(client.Store, "files/app.one/icon.png"));
            // On Unix, Path.GetTempPath reads TMPDIR, so any temporary folder made through it
            // lands here and must be gone after the failure.
            string temp = Path.Combine(client.Root, "temp");
            Directory.CreateDirectory(temp);
            string oldTemp = Environment.GetEnvironmentVariable("TMPDIR");
            Environment.SetEnvironmentVariable("TMPDIR", temp);
            try
            {
                Assert.Null(manager.UpdatePackage(package));
                Assert.Empty(Directory.GetDirectories(temp));
            }
            finally
            {
                // Environment variables are process-wide, so the old value is restored even when
                // an assertion fails.
                Environment.SetEnvironmentVariable("TMPDIR", oldTemp);
            }
        }

        [Fact]
        public void PackageFiles_LandInCacheAndCachedCopyIsServed()
        {
            using var client = new TestClient();
            var (manager, package) = catalogue(client, client.App("app.one", "1.2.0"));
            var file = package.Files[ePackageFileType.Content];
            var update = new Request();

            // The helper-level call takes per-file callbacks; the error callback is left null
            // here.
            manager.PackageDownloadHelper.UpdatePackage(file, (f, info) => update.Done.TrySetResult(info.FullName), null,
                (f, progress) => Interlocked.Increment(ref update.Progress));

            // The file lands at cache/uid/version/file name, progress is reported at least once,
            // and one OPK_UPDATE_START tracking event names the package.
            Assert.Equal(Path.Combine(client.Cache, "app.one", "1.2.0", "app.opk"), update.File);
            Assert.True(update.Progress > 0);
            Assert.Equal((eIxneviaTracking.OPK_UPDATE_START, 0, "app.one"), Assert.Single(client.Tracking.Events));

            // A second request for the cached file gives the same path without another download:
            // the package is still served once.
            var again = new Request();
            again.Ask(manager, file);
            Assert.Equal(update.File, again.File);
            Assert.Equal(1, client.Served("GET /files/app.one/app.opk 200"));
        }

        [Fact]
        public void PackageFiles_EmptyMd5IsNoChecksum()
        {
            using var client = new TestClient();
            // A real zip, so the content passes the zip test that applies when no checksum is
            // given.
            client.Write("files/app.one/app.zip", TestClient.Zip("package"));
            var (manager, package) = catalogue(client, new { UID = "app.one", Version = "1.0.0", Type = "AppPackage", DownloadURL = TestClient.Url("files/app.one/app.zip"), Md5 = "" });
            var request = new Request();

            // An empty Md5 counts as no checksum: the whole update succeeds and the file is also
            // found cached under 1.0.0.
            Assert.NotNull(manager.UpdatePackage(package));
            request.Ask(manager, package.Files[ePackageFileType.Content]);

            Assert.Equal(Path.Combine(client.Cache, "app.one", "1.0.0", "app.zip"), request.File);
        }

        [Fact]
        public void PackageFiles_FailedMoveIntoCacheIsAnError()
        {
            using var client = new TestClient();
            var (manager, package) = catalogue(client, client.App("app.one"));
            // A folder stands where the file should land.
            Directory.CreateDirectory(Path.Combine(client.Cache, "app.one", "1.0.0", "app.opk"));
            var request = new Request();

            request.Ask(manager, package.Files[ePackageFileType.Content]);

            // The error callback gets an IOException from the failed move, and File rethrows it.
            Assert.IsAssignableFrom<IOException>(Assert.ThrowsAny<Exception>(() => request.File));
        }

        [Fact]
        public void PackageFiles_ConcurrentRequestsShareOneDownload()
        {
            using var client = new TestClient();
            var (manager, package) = catalogue(client, client.App("app.one"));
            // A 500 ms delay keeps the first download in flight while the second request arrives.
            client.Server.Delay = TimeSpan.FromMilliseconds(500);
            var first = new Request();
            var second = new Request();

            first.Ask(manager, package.Files[ePackageFileType.Content]);
            second.Ask(manager, package.Files[ePackageFileType.Content]);

            // Both requests complete with one path from a single server request.
            Assert.Equal(first.File, second.File);
            Assert.Equal(1, client.Served("GET /files/app.one/app.opk 200"));
        }

        [Theory]
        [InlineData("wrong md5")]
        [InlineData("unreachable")]
        public void PackageFiles_FailureReachesEverySubscriberAndLeavesNoCacheFile(string failure)
        {
            using var client = new TestClient();
            var (manager, package) = catalogue(client, client.App("app.one"));
            if (failure == "wrong md5")
                client.Write("files/app.one/app.opk", "changed");
            else
                File.Delete(Path.Combine(client.Store, "files/app.one/app.opk"));
            // The delay makes the second request arrive while the first download runs, so both
            // must hear of the same failure.
            client.Server.Delay = TimeSpan.FromMilliseconds(500);
            var requests = new[] { new Request(), new Request() };

            foreach (var request in requests)
                request.Ask(manager, package.Files[ePackageFileType.Content]);

            foreach (var request in requests)
            {
                // The download's own error, not the timeout of a callback that never came.
                var error = Assert.ThrowsAny<Exception>(() => request.File);
                // An MD5 failure carries this message; a missing file is answered 404, which
                // surfaces as a WebException with ProtocolError status.
                if (failure == "wrong md5")
                    Assert.Equal("MD5 mismatch", error.Message);
                else
                    Assert.Equal(WebExceptionStatus.ProtocolError, Assert.IsType<WebException>(error).Status);
            }
            // No file is left behind: the package has no folder in the cache.
            Assert.False(Directory.Exists(Path.Combine(client.Cache, "app.one")));
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void PackageFiles_CachedCopyThatFailsItsCheckIsDownloadedAgain(bool withMd5)
        {
            using var client = new TestClient();
            // With an MD5 the cached copy fails it; without one, a .zip that is no zip fails the zip test.
            object entry = withMd5 ? client.App("app.one") : new { UID = "app.one", Version = "1.0.0", Type = "AppPackage", DownloadURL = TestClient.Url("files/app.one/app.zip") };
            // The zip is needed by the entry without an MD5, whose content file it is.
            client.Write("files/app.one/app.zip", TestClient.Zip("package"));
            client.WriteCatalogue(true, entry);
            var manager = client.RunManager();
            // The lookup syncs the catalogue on its own; the content file's name decides which
            // cached path is faked.
            var file = manager.GetPackageInfo("app.one").Files[ePackageFileType.Content];
            string cached = Path.Combine(client.Cache, "app.one", "1.0.0", file.FileName);
            Directory.CreateDirectory(Path.GetDirectoryName(cached));
            // Garbage at the exact cache path is found on request, fails its check, and is
            // replaced in place by the stored bytes.
            File.WriteAllText(cached, "not the package");

            var request = new Request();
            request.Ask(manager, file);

            Assert.Equal(cached, request.File);
            Assert.Equal(File.ReadAllBytes(Path.Combine(client.Store, "files/app.one", file.FileName)), File.ReadAllBytes(cached));
        }

        private const string DiffUrlPath = "diffs/app.one/1.0.0_to_2.0.0.diff.zip";

        /// <summary>
        /// Versions 1.0.0 and 2.0.0 of a package, the old one in the cache, the new one in the store with a diff
        /// from the old; the catalogue lists 2.0.0 with that diff.
        /// </summary>
        private static (ExtensionsUpdateManager, PackageFileInfo) diffUpdate(TestClient client, string diffMd5 = null, bool fits = true)
        {
            // The two versions differ in manifest.json and ui/index.html and share ui/logo.svg.
            string oldOpk = pack(client, "old", ("manifest.json", "{\"version\":\"1.0.0\"}"), ("ui/index.html", "<p>one</p>"), ("ui/logo.svg", "<svg/>"));
            string newOpk = pack(client, "new", ("manifest.json", "{\"version\":\"2.0.0\"}"), ("ui/index.html", "<p>two</p>"), ("ui/logo.svg", "<svg/>"));
            // Version 1.0.0 sits in the cache so that a diff from it can be applied.
            string cachedOld = Path.Combine(client.Cache, "app.one", "1.0.0", "app.opk");
            Directory.CreateDirectory(Path.GetDirectoryName(cachedOld));
            File.Copy(oldOpk, cachedOld);

            // The patch runs between compound files built from the unpacked folders. When fits is
            // false its source is the new tree, so the length and MD5 in its header belong to the
            // new tree instead of the old one.
            byte[] patch = makePatch(compound(client, fits ? "old" : "new"), compound(client, "new"));
            string diffFolder = Path.Combine(client.Root, "diff");
            Directory.CreateDirectory(diffFolder);
            // The patch is named for its version pair and packed into the diff zip the catalogue
            // points to.
            File.WriteAllBytes(Path.Combine(diffFolder, "1.0.0_to_2.0.0.diff"), patch);
            string diffZip = Path.Combine(client.Root, "diff.zip");
            FilesHelper.PackZip(diffZip, diffFolder, true);
            // Write returns the MD5 of the bytes it stored, which becomes the checksum of the diff
            // zip and of the full package.
            string zipMd5 = client.Write(DiffUrlPath, File.ReadAllBytes(diffZip));
            string md5 = client.Write("files/app.one/app.opk", File.ReadAllBytes(newOpk));

            // The catalogue lists 2.0.0 with one diff keyed by its source version 1.0.0; diffMd5,
            // when given, replaces the zip's own checksum.
            client.WriteCatalogue(true, new
            {
                UID = "app.one", Version = "2.0.0", Type = "AppPackage", DownloadURL = TestClient.Url("files/app.one/app.opk"), Md5 = md5,
                Diff = new Dictionary<string, object> { ["1.0.0"] = new { Md5 = diffMd5 ?? zipMd5, Url = TestClient.Url(DiffUrlPath) } }
            });
            var manager = client.RunManager();
            return (manager, manager.GetPackageInfo("app.one").Files[ePackageFileType.Content]);
        }

        [Fact]
        public void PackageFiles_NewVersionIsBuiltFromDiffOfCachedOne()
        {
            using var client = new TestClient();
            var (manager, file) = diffUpdate(client);
            var request = new Request();

            request.Ask(manager, file);

            // The built 2.0.0 file matches the catalogue MD5 though only the diff was downloaded,
            // never the full package.
            Assert.Equal(Path.Combine(client.Cache, "app.one", "2.0.0", "app.opk"), request.File);
            Assert.Equal(file.MD5, FilesHelper.GetMD5HashFromFile(request.File));
            Assert.Equal(1, client.Served("GET /" + DiffUrlPath + " 200"));
            Assert.Equal(0, client.Served("GET /files/app.one/app.opk 200"));
        }

        [Theory]
        [InlineData("missing")]
        [InlineData("wrong md5")]
        [InlineData("does not fit")]
        public void PackageFiles_DiffThatFailsFallsBackToFullDownload(string failure)
        {
            using var client = new TestClient();
            // does not fit builds the patch from the new tree; missing removes the diff from the
            // store so its request fails.
            var (manager, file) = diffUpdate(client, failure == "wrong md5" ? "00000000000000000000000000000000" : null, failure != "does not fit");
            if (failure == "missing")
                File.Delete(Path.Combine(client.Store, DiffUrlPath));
            var request = new Request();

            request.Ask(manager, file);

            Assert.Equal(file.MD5, FilesHelper.GetMD5HashFromFile(request.File));
            // Each failure ends with one full download whose result matches the catalogue MD5.
            Assert.Equal(1, client.Served("GET /files/app.one/app.opk 200"));
        }

        [Fact]
        public void DeleteOldCacheVersions_KeepsOnlyNewestVersionFolder()
        {
            using var client = new TestClient();
            var manager = client.NewManager();
            string package = Path.Combine(client.Cache, "app.one");
            // Older folders made before and after the newest, named before and after it, so that by name,
            // by creation or newest first one is listed after it; in any other order, more until one is.
            Directory.CreateDirectory(Path.Combine(package, "9.0"));
            Directory.CreateDirectory(Path.Combine(package, "10.0"));
            // If listed by ordinal name the order is 1.0, 1.1, 10.0, 9.0, so 9.0 follows 10.0 and
            // the loop stops after its two required folders; otherwise it goes on, at most up to
            // 1.19.
            for (int minor = 0; minor < 2 || (minor < 20 && Path.GetFileName(Directory.GetDirectories(package).Last()) == "10.0"); minor++)
                Directory.CreateDirectory(Path.Combine(package, "1." + minor));

            // WaitFor polls because the deletion may finish after the call returns.
            manager.PackageDownloadHelper.DeleteOldCacheVersions();

            Assert.True(TestClient.WaitFor(() => Directory.GetDirectories(package).Length == 1));
            // 10.0 survives over 9.0 and every 1.x, so versions are compared as numbers, not as
            // text.
            Assert.True(Directory.Exists(Path.Combine(package, "10.0")));
        }

        [Fact]
        public void UpdatePackageCacheFolder_CopiesInstalledPackageOnce()
        {
            using var client = new TestClient();
            var (manager, package) = catalogue(client, client.App("app.one", "1.2.0"));
            var helper = manager.PackageDownloadHelper;
            client.Write("installed.opk", "installed");
            string cached = Path.Combine(client.Cache, "app.one", "1.2.0", "app.opk");

            // The installed file is copied into the cache under the given version and the
            // catalogue's file name, app.opk.
            helper.UpdatePackageCacheFolder("app.one", "1.2.0", Path.Combine(client.Store, "installed.opk"));
            Assert.True(TestClient.WaitFor(() => File.Exists(cached) && File.ReadAllText(cached) == "installed"));
            client.Write("installed.opk", "reinstalled");
            // A second call for a version already cached keeps the first copy; the sleep gives any
            // background copy time to show.
            helper.UpdatePackageCacheFolder("app.one", "1.2.0", Path.Combine(client.Store, "installed.opk"));
            Thread.Sleep(300);

            Assert.Equal("installed", File.ReadAllText(cached));
            // Without a version the folder is that of the file's package version; with one, its
            // text names the folder, so 1.0 gives cache/app.one/1.0.
            Assert.Equal(Path.GetDirectoryName(cached), helper.GetPackageChachFolder(package.Files[ePackageFileType.Content]));
            Assert.Equal(Path.Combine(client.Cache, "app.one", "1.0"), helper.GetPackageChachFolder(package.Files[ePackageFileType.Content], new Version(1, 0)));
        }

        private static string pack(TestClient client, string name, params (string Path, string Text)[] files)
        {
            // Writes each path and text under Root/name, then zips that folder to Root/name.opk.
            foreach (var (path, text) in files)
            {
                string file = Path.Combine(client.Root, name, path);
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                File.WriteAllText(file, text);
            }
            string opk = Path.Combine(client.Root, name + ".opk");
            FilesHelper.PackZip(opk, Path.Combine(client.Root, name), true);
            return opk;
        }

        private static byte[] compound(TestClient client, string name)
        {
            // Builds a compound file from the folder pack wrote, so the patch works on those bytes
            // rather than on the zip.
            string file = Path.Combine(client.Root, name + ".cfb");
            OpenMcdf.Utils.CreateCompoundFileForDirectory(Path.Combine(client.Root, name), file, true);
            return File.ReadAllBytes(file);
        }

        /// <summary>
        /// A patch in the stand-in's format: copy the common start, insert the middle, copy the common end.
        /// </summary>
        private static byte[] makePatch(byte[] from, byte[] to)
        {
            // Worked example: from abcXYZdef (9 bytes) to abcQdef (7), the prefix is 3; the suffix
            // check stops at Z against Q, giving 3; so the patch copies 3 bytes from offset 0,
            // inserts the 1 byte Q, then copies 3 bytes from offset 6.
            int start = 0;
            while (start < from.Length && start < to.Length && from[start] == to[start])
                start++;
            // The suffix is bounded by what remains after the prefix, so prefix and suffix never
            // overlap in either array.
            int end = 0;
            while (end < from.Length - start && end < to.Length - start && from[from.Length - 1 - end] == to[to.Length - 1 - end])
                end++;
            var patch = new MemoryStream();
            using (var writer = new BinaryWriter(patch))
            {
                // The header holds the source length and its MD5, which describe the file the
                // patch is built against.
                writer.Write(CourgetteDiffHelper.PatchMark);
                writer.Write((long)from.Length);
                writer.Write(MD5.HashData(from));
                writer.Write((byte)'C'); writer.Write(0L); writer.Write((long)start);
                writer.Write((byte)'I'); writer.Write(to.Length - start - end); writer.Write(to, start, to.Length - start - end);
                writer.Write((byte)'C'); writer.Write((long)(from.Length - end)); writer.Write((long)end);
            }
            // Disposing the writer flushes it and closes the stream; ToArray still works on a
            // closed MemoryStream.
            return patch.ToArray();
        }
    }
}
