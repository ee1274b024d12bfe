// Stand-in for the client's shared utilities (IxneVia.Client.CommonUtils): folders, MD5, zip (DotNetZip) and
// 7z/zip extraction (SharpCompress).
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Ionic.Zip;
using SharpCompress.Archives;
using SharpCompress.Common;

namespace IxneVia.Client.CommonUtils
{
    public static class HelperCommonConfiguration
    {
        public static string PackagesCacheFolder { get; set; } = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Ixnevia", "Packages");

        /// <summary>
        /// A new unique path in the temp folder; nothing is created there.
        /// </summary>
        public static string GenerateTempFileName()
        {
            return Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        }

        /// <summary>
        /// A new folder path under parentFolder (the temp folder when null), its name starting with prefix;
        /// the folder is created when create is true.
        /// </summary>
        public static string GenerateTempFolder(string parentFolder, string prefix, bool create)
        {
            string folder = Path.Combine(parentFolder ?? Path.GetTempPath(), (prefix ?? "") + Guid.NewGuid().ToString("N"));
            if (create)
                Directory.CreateDirectory(folder);
            return folder;
        }
    }

    public static class FilesHelper
    {
        // Entries carry this fixed time and no extra time fields, so packing the same files always gives the
        // same bytes: a package rebuilt from a diff then matches the MD5 of the one on the server.
        private static readonly DateTime s_EntryTime = new DateTime(1980, 1, 1);

        public static string GetMD5HashFromFile(string path)
        {
            using (var stream = File.OpenRead(path))
                return Convert.ToHexStringLower(MD5.HashData(stream));
        }

        public static void ForceDeleteDirectory(string folder, bool recursive, bool throwOnError)
        {
            try
            {
                foreach (var file in Directory.GetFiles(folder, "*", recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly))
                    File.SetAttributes(file, FileAttributes.Normal);
                Directory.Delete(folder, recursive);
            }
            catch when (!throwOnError)
            {
            }
        }

        /// <summary>
        /// Packs every file under folder, in name order, into zipPath.
        /// </summary>
        public static void PackZip(string zipPath, string folder, bool overwrite)
        {
            if (overwrite && File.Exists(zipPath))
                File.Delete(zipPath);
            using (var zip = new ZipFile())
            {
                zip.EmitTimesInWindowsFormatWhenSaving = false;
                zip.EmitTimesInUnixFormatWhenSaving = false;
                foreach (var file in Directory.GetFiles(folder, "*", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal))
                {
                    var entry = zip.AddFile(file, Path.GetDirectoryName(Path.GetRelativePath(folder, file)));
                    entry.LastModified = s_EntryTime;
                }
                zip.Save(zipPath);
            }
        }

        public static void UnpackZip(string zipPath, string folder, bool overwrite)
        {
            using (var zip = ZipFile.Read(zipPath))
                zip.ExtractAll(folder, overwrite ? ExtractExistingFileAction.OverwriteSilently : ExtractExistingFileAction.Throw);
        }

        /// <summary>
        /// True when the file is a zip whose every entry extracts with a good CRC.
        /// </summary>
        public static bool TestZipFile(string path)
        {
            return ZipFile.IsZipFile(path, true);
        }
    }

    public static class Nsis7zRemote
    {
        /// <summary>
        /// Unpacks a .7z or .zip archive into folder, keeping its paths.
        /// </summary>
        public static void Extract(string archivePath, string folder)
        {
            ArchiveFactory.WriteToDirectory(archivePath, folder, new ExtractionOptions { ExtractFullPath = true, Overwrite = true });
        }
    }
}
