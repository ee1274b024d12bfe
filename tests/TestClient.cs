using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Ixnevia.ExtensionsUpdate;
using IxneVia.BL.Interfaces;
using IxneVia.BL.Interfaces.Framework.Settings;
using IxneVia.BL.Interfaces.Games;
using IxneVia.Client.CommonUtils;
using IxneVia.Client.CommonUtils.IxneviaAPI;
using Newtonsoft.Json;
using Stubs;
using Xunit;

// The cache folder, the routed store hosts and the current version are process-wide.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Ixnevia.ExtensionsUpdate.Tests
{
    /// <summary>
    /// The client's side of a test: a store folder served on 127.0.0.1, a packages cache folder and the
    /// stand-in services, handed to the manager as the client does.
    /// </summary>
    internal sealed class TestClient : IDisposable
    {
        public const string GzipPath = "gz/StoreExtentions.json.gz";
        public const string PlainPath = "prod/StoreExtentions.json";

        public readonly string Root = Path.Combine(Path.GetTempPath(), "eu-tests-" + Guid.NewGuid().ToString("N"));
        public readonly StoreServer Server;
        public readonly SystemParamManager Params = new SystemParamManager();
        public readonly GamesManagerService Games = new GamesManagerService();
        public readonly TrackingService Tracking = new TrackingService();
        public readonly NewSettingManager Settings = new NewSettingManager();
        public readonly SettingsPageCache PageCache = new SettingsPageCache();
        public readonly IxneviaServerService Analytics = new IxneviaServerService();

        static TestClient()
        {
            // The store server shares this process's thread pool with the downloads that block on it.
            ThreadPool.SetMinThreads(32, 32);
        }

        public TestClient()
        {
            Directory.CreateDirectory(Store);
            HelperCommonConfiguration.PackagesCacheFolder = Cache;
            Server = new StoreServer(Store);
            Params.StringParams[eSystemParamTypeString.Update_PackagesGzippedJsonURL] = new Uri(Server.BaseUri, GzipPath).ToString();
            // Long waits, so that no timer of this client fires during a later test.
            foreach (var param in new[] { eSystemParamTypeInt.UM_InitialTimeoutInSeconds, eSystemParamTypeInt.UM_CoolDownDelayInSeconds, eSystemParamTypeInt.UM_NextCheckDelayInSeconds })
                Params.IntParams[param] = 3600;
        }

        public string Store => Path.Combine(Root, "store");
        public string Cache => Path.Combine(Root, "cache");

        public ExtensionsUpdateManager NewManager()
        {
            return new ExtensionsUpdateManager(Params, Games, Tracking, Settings, PageCache, Analytics, false, "0.300.0.11");
        }

        public ExtensionsUpdateManager RunManager()
        {
            var manager = NewManager();
            manager.Run();
            return manager;
        }

        /// <summary>
        /// The routed store address of a path in the store folder.
        /// </summary>
        public static string Url(string path) => "https://store-apps.example/" + path;

        /// <summary>
        /// Writes a file into the store folder and gives its MD5.
        /// </summary>
        public string Write(string path, byte[] data)
        {
            string file = Path.Combine(Store, path);
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllBytes(file, data);
            return Convert.ToHexStringLower(MD5.HashData(data));
        }

        public string Write(string path, string text) => Write(path, Encoding.UTF8.GetBytes(text));

        /// <summary>
        /// A package: a zip holding one manifest with this text.
        /// </summary>
        public static byte[] Zip(string manifest)
        {
            var packed = new MemoryStream();
            using (var zip = new ZipArchive(packed, ZipArchiveMode.Create))
            using (var writer = new StreamWriter(zip.CreateEntry("manifest.json").Open()))
                writer.Write(manifest);
            return packed.ToArray();
        }

        public void WriteCatalogue(bool gzipped, params object[] extensions)
        {
            string json = JsonConvert.SerializeObject(new { Extensions = extensions });
            Write(PlainPath, json);
            if (gzipped)
            {
                var packed = new MemoryStream();
                using (var gzip = new GZipStream(packed, CompressionMode.Compress))
                    gzip.Write(Encoding.UTF8.GetBytes(json));
                Write(GzipPath, packed.ToArray());
            }
        }

        /// <summary>
        /// A catalogue entry, an Application by default, with its package file and icons in the store.
        /// </summary>
        public object App(string uid, string version = "1.0.0", string type = "Application", string title = null)
        {
            Write($"files/{uid}/icon.png", "regular " + uid);
            Write($"files/{uid}/icon_hover.png", "hover " + uid);
            return new
            {
                UID = uid, Version = version, Type = type, DockButtonTitle = title ?? uid,
                DownloadURL = Url($"files/{uid}/app.opk"), Md5 = Write($"files/{uid}/app.opk", Zip("package " + uid + " " + version)),
                IconRegularURL = Url($"files/{uid}/icon.png"), IconMouseOverURL = Url($"files/{uid}/icon_hover.png"),
            };
        }

        public int Served(string request) => Server.Requests.Count(line => line == request);

        public static bool WaitFor(Func<bool> condition, int milliseconds = 5000)
        {
            var deadline = DateTime.UtcNow.AddMilliseconds(milliseconds);
            while (!condition())
            {
                if (DateTime.UtcNow > deadline)
                    return false;
                Thread.Sleep(20);
            }
            return true;
        }

        public void Dispose()
        {
            Server.Dispose();
            try { Directory.Delete(Root, true); } catch (IOException) { }
        }
    }
}
