// Stand-in for the client's compound-file helpers (OpenMcdf.Utils), on top of the OpenMcdf package: a folder's
// files become streams, its subfolders storages.
using System;
using System.IO;
using System.Linq;

namespace OpenMcdf
{
    public static class Utils
    {
        public static void CreateCompoundFileForDirectory(string folder, string compoundFile, bool recursive)
        {
            using (var root = RootStorage.Create(compoundFile))
                addFolder(root, folder, recursive);
        }

        private static void addFolder(Storage storage, string folder, bool recursive)
        {
            foreach (var file in Directory.GetFiles(folder).OrderBy(f => f, StringComparer.Ordinal))
            {
                using (var source = File.OpenRead(file))
                using (var stream = storage.CreateStream(Path.GetFileName(file)))
                    source.CopyTo(stream);
            }
            if (recursive)
            {
                foreach (var subFolder in Directory.GetDirectories(folder).OrderBy(f => f, StringComparer.Ordinal))
                    addFolder(storage.CreateStorage(Path.GetFileName(subFolder)), subFolder, true);
            }
            // Storages keep no times, so the same folder always gives the same compound file.
            storage.CreationFileTime = storage.ModifiedFileTime = 0;
        }

        public static void ExtractCompoundFileToDirectory(string compoundFile, string folder, bool overwrite)
        {
            using (var root = RootStorage.OpenRead(compoundFile))
                extractStorage(root, folder, overwrite);
        }

        private static void extractStorage(Storage storage, string folder, bool overwrite)
        {
            Directory.CreateDirectory(folder);
            foreach (var entry in storage.EnumerateEntries())
            {
                string path = Path.Combine(folder, entry.Name);
                if (entry.Type == EntryType.Storage)
                {
                    extractStorage(storage.OpenStorage(entry.Name), path, overwrite);
                    continue;
                }
                using (var stream = storage.OpenStream(entry.Name))
                using (var target = new FileStream(path, overwrite ? FileMode.Create : FileMode.CreateNew))
                    stream.CopyTo(target);
            }
        }
    }
}
