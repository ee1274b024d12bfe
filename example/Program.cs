// Plays the client's part: serves a store folder on 127.0.0.1, hands the stand-in services to the manager,
// updates the catalogue and downloads one package.
// Usage: dotnet run --project example/Example.csproj -- [store folder] [package id]
using System;
using System.IO;
using System.Threading.Tasks;
using Ixnevia.ExtensionsUpdate;
using IxneVia.BL.Interfaces;
using IxneVia.BL.Interfaces.Framework.Settings;
using IxneVia.BL.Interfaces.Games;
using IxneVia.Client.API;
using IxneVia.Client.CommonUtils;
using IxneVia.Client.CommonUtils.IxneviaAPI;
using Stubs;

string storeFolder = args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "store");
string packageId = args.Length > 1 ? args[1] : "sample.notes";
// Downloads are cached under the temp folder instead of the default cache folder.
HelperCommonConfiguration.PackagesCacheFolder = Path.Combine(Path.GetTempPath(), "ixnevia-example-cache");

using var server = new StoreServer(storeFolder);
var systemParams = new SystemParamManager();
// The catalogue is fetched from the local server, with the relative path resolved against
// server.BaseUri.
systemParams.StringParams[eSystemParamTypeString.Update_PackagesGzippedJsonURL] = new Uri(server.BaseUri, "prod/StoreExtentions.json.gz").ToString();
var manager = new ExtensionsUpdateManager(systemParams, new GamesManagerService(), new TrackingService(), new NewSettingManager(),
    new SettingsPageCache(), new IxneviaServerService(), false, "0.300.0.11");
manager.Run();

Console.WriteLine("Catalogue current: " + manager.UpdateSync());
foreach (var extension in manager.PackagesInfo.Extensions)
    Console.WriteLine("  " + extension + " " + extension.Version);

var package = manager.GetPackageInfo(packageId);
if (package == null)
{
    Console.WriteLine("No package " + packageId);
    // The returned value becomes the process exit code: 1 when the package is not in the
    // catalogue.
    return 1;
}
Console.WriteLine($"Package {package.PackageID} {package.PackageVersion} ({package.Type}), files: {string.Join(", ", package.Files.Keys)}");

string folder = manager.UpdatePackage(package);
Console.WriteLine("Downloaded into " + folder);
foreach (string file in Directory.GetFiles(folder))
    Console.WriteLine($"  {Path.GetFileName(file)} {new FileInfo(file).Length} bytes");

// Lets the callback API be awaited; TrySet keeps a second callback from throwing.
var cached = new TaskCompletionSource<string>();
// Throws KeyNotFoundException when the package lists no Content file.
manager.PackageDownloadHelper.DownloadPackageFileAsync(package.Files[ePackageFileType.Content],
    (file, info) => cached.TrySetResult(info.FullName), (file, error) => cached.TrySetException(error));
Console.WriteLine("Main file in the cache: " + await cached.Task);
return 0;
