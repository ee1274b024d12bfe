/*
 * Downloads package files into an on-disk cache laid out as cache root, then package ID, then
 * version, then file name, and reuses a cached copy when its MD5 matches and, for .zip and .opk
 * files, when it passes a zip test. Concurrent requests for the same download URL are merged:
 * m_CurrentlyDownloadingUrls maps each in-flight URL to every waiting request's callbacks, only
 * the first request starts a transfer, and later ones just add their callbacks. A transfer tries a
 * diff download first when version diffs are listed, and otherwise or on failure downloads the
 * full file with WebClient into a temp file. onDownloadFileComplete then checks the MD5, moves the
 * temp file into the cache, removes the URL entry and notifies every waiting request. Separate
 * background tasks prune older version folders and seed the cache from an existing file.
 */
using IxneVia.Client.CommonUtils;
using Ixnevia.ExtensionsUpdate.Models;
using IxneVia.BL.Interfaces;
using IxneVia.Client.CommonUtils.Logging;
using IxneVia.Client.CommonUtils.IxneviaAPI.Enums;
using IxneVia.Client.CommonUtils.SharedFramework;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Net;
using System.Threading.Tasks;

namespace Ixnevia.ExtensionsUpdate.Helpers
{
    public class PackageDownloadHelper
    {
        /// <summary>
        /// Holds the three callbacks of one request so that a single transfer can notify every
        /// request that joined it; OnError and OnProgress are null when the caller omitted them.
        /// </summary>
        struct FileDownloadEvents
        {
            public Action<PackageFileInfo, FileInfo> FileReady;
            public Action<PackageFileInfo, Exception> OnError;
            public Action<PackageFileInfo, ProgressChangedEventArgs> OnProgress;
        }

        private static readonly ILogger _logger = LogHelper.GetLogger(false);
        private IIxneviaTrackingService _trackingService;

        /// <summary>
        /// Root of every cached file; findFileInCache, UpdatePackageCacheFolder and
        /// EnsureInsideCacheFolder all resolve paths against it.
        /// </summary>
        private string m_CachePath = HelperCommonConfiguration.PackagesCacheFolder;

        /// <summary>
        /// Keyed by DownloadUrl, an entry exists only while a transfer is in flight: the first
        /// request adds it and onDownloadFileComplete removes it. Every access locks the dictionary
        /// itself.
        /// </summary>
        Dictionary<string, List<FileDownloadEvents>> m_CurrentlyDownloadingUrls = new Dictionary<string, List<FileDownloadEvents>>();

        public PackageDownloadHelper(IIxneviaTrackingService trackingService)
        {
            _trackingService = trackingService;

            // A failure to create the folder is swallowed here, so it only shows up later as an
            // error from a file operation.
            try
            {
                if (!Directory.Exists(m_CachePath))
                {
                    Directory.CreateDirectory(m_CachePath);
                }
            }
            catch
            {
                //ignored
            }
        }
        public void DeleteOldCacheVersions()
        {
            // Fire-and-forget: the caller gets no task, and DeleteOldVersionsFromCache catches and
            // logs its own exceptions.
            Task.Run(() =>
            {
                DeleteOldVersionsFromCache();
            });
        }

        /// <summary>
        /// Keeps only the highest version subfolder of each package folder. Example: if subfolders
        /// enumerate as 1.0, 2.0, 1.5, then 1.0 becomes localMax, 2.0 deletes 1.0 and becomes
        /// localMax, and 1.5 is deleted as lower, leaving 2.0.
        /// </summary>
        private void DeleteOldVersionsFromCache()
        {
            try
            {
                foreach (string packagesSubfolder in Directory.GetDirectories(m_CachePath))
                {
                    var packageDirInfo = new DirectoryInfo(packagesSubfolder);

                    Version localMax = null;

                    foreach (string dir in Directory.GetDirectories(packageDirInfo.FullName))
                    {
                        try
                        {
                            var dirInfo = new DirectoryInfo(dir);
                            // A folder name that is not a dotted version string makes this throw;
                            // the general catch below logs it and moves to the next folder. IO
                            // errors, such as files still in use, are skipped silently.
                            var ver = new Version(dirInfo.Name);

                            if (localMax == null)
                                localMax = ver;

                            // A newer version deletes the folder of the current maximum rather
                            // than the folder just read, because the current maximum was kept when
                            // it was first seen.
                            if (ver > localMax)
                            {
                                //delete
                                Directory.Delete(Path.Combine(packageDirInfo.FullName, localMax.ToString()), true);
                                localMax = ver;
                            }
                            else if (ver < localMax)
                                Directory.Delete(dir, true);
                        }
                        catch (IOException)
                        {
                            //some new files/folders in cache??
                            continue;
                        }
                        catch (Exception ex)
                        {
                            _logger.LogWarningEx("error process folder " + dir, ex);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogErrorEx("Delete old cache version's error", ex);
            }
        }

        /// <summary>
        /// Same as the two-flag download without the flag, except that isUpdate is true, which only
        /// makes the full-download path send the OPK_UPDATE_START tracking event.
        /// </summary>
        public void UpdatePackage(PackageFileInfo info, Action<PackageFileInfo, FileInfo> fileReadyCallback, Action<PackageFileInfo, Exception> fileErrorCallback = null, Action<PackageFileInfo, ProgressChangedEventArgs> fileProgressCallback = null)
        {
            DownloadPackageFileAsync(info, true, fileReadyCallback, fileErrorCallback, fileProgressCallback);
        }

        public void DownloadPackageFileAsync(PackageFileInfo info, Action<PackageFileInfo, FileInfo> fileReadyCallback, Action<PackageFileInfo, Exception> fileErrorCallback = null, Action<PackageFileInfo, ProgressChangedEventArgs> fileProgressCallback = null)
        {
            DownloadPackageFileAsync(info, false, fileReadyCallback, fileErrorCallback, fileProgressCallback);
        }

        /// <summary>
        /// Returns at once. Anything DownloadPackageFileAsyncImpl throws, such as a cache path
        /// outside the cache root, is logged and passed only to this caller's error callback, not
        /// to other requests for the same URL.
        /// </summary>
        public void DownloadPackageFileAsync(PackageFileInfo info, bool isUpdate, Action<PackageFileInfo, FileInfo> fileReadyCallback, Action<PackageFileInfo, Exception> fileErrorCallback = null, Action<PackageFileInfo, ProgressChangedEventArgs> fileProgressCallback = null)
        {
            Task.Run(() =>
            {
                try
                {
                    DownloadPackageFileAsyncImpl(info, isUpdate, fileReadyCallback, fileErrorCallback, fileProgressCallback);
                }
                catch (Exception ex)
                {
                    _logger.LogErrorEx("Download package error: " + info.FileName, ex);
                    fileErrorCallback?.Invoke(info, ex);
                }
            });
        }

        /// <summary>
        /// Decides under the lock whether the file is already cached or the request must join, and
        /// possibly start, a transfer. Callbacks run outside the lock. Example: two calls for the
        /// same URL with no cached file. The first finds no entry, creates the list and sets
        /// shouldStartDownload. The second only appends its callbacks, and both are notified when
        /// the transfer completes.
        /// </summary>
        private void DownloadPackageFileAsyncImpl(PackageFileInfo info, bool isUpdate, Action<PackageFileInfo, FileInfo> fileReadyCallback, Action<PackageFileInfo, Exception> fileErrorCallback = null, Action<PackageFileInfo, ProgressChangedEventArgs> fileProgressCallback = null)
        {
            string cacheFilePath;
            bool shouldStartDownload = false;
            bool isCached = false;

            if (LogHelper.LogVerboseEnabled)
            {
                _logger.LogVerbose("DownloadPackageFileAsync locking m_CurrentlyDownloadingUrls");
            }
            lock (m_CurrentlyDownloadingUrls)
            {
                // Checking the cache under the same lock that onDownloadFileComplete holds while
                // moving the file and removing the entry means a request either sees the finished
                // file or joins the in-flight entry, never a half-moved state.
                if (findFileInCache(info, out cacheFilePath))
                {
                    if( ValidateCacheOPK(cacheFilePath) )
                        isCached = true;
                }

                // A cached file that fails ValidateCacheOPK is treated as missing and downloaded
                // again; onDownloadFileComplete deletes the old copy before moving the new one in.
                if (!isCached)
                {
                    if (!m_CurrentlyDownloadingUrls.ContainsKey(info.DownloadUrl))
                    {
                        shouldStartDownload = true;
                        m_CurrentlyDownloadingUrls[info.DownloadUrl] = new List<FileDownloadEvents>();
                    }
                    m_CurrentlyDownloadingUrls[info.DownloadUrl].Add(new FileDownloadEvents()
                    {
                        FileReady = fileReadyCallback,
                        OnError = fileErrorCallback,
                        OnProgress = fileProgressCallback
                    });
                }
            }
            if (LogHelper.LogVerboseEnabled)
            {
                _logger.LogVerbose("DownloadPackageFileAsync Releasing lock on m_CurrentlyDownloadingUrls");
            }


            // A cache hit reports only through the ready callback, on this pool thread; cacheInfo
            // stays null if building the FileInfo throws.
            if (isCached)
            {
                FileInfo cacheInfo = null;
                try { cacheInfo = new FileInfo(cacheFilePath); }
                catch { }
                if (fileReadyCallback != null) fileReadyCallback(info, cacheInfo);
            }
            else
            {
                // Requests that joined an existing entry do nothing more here and wait for
                // onDownloadFileComplete to notify them.
                if (shouldStartDownload)
                {
                    StartDownloadPackage(info, isUpdate, cacheFilePath);
                }
            }
        }


        /// <summary>
        /// Only .zip and .opk files (extension compared in lower case, so "app.OPK" counts) are
        /// opened for a zip test; any other or missing extension passes without reading the file.
        /// An exception yields false, which makes the caller download again.
        /// </summary>
        private bool ValidateCacheOPK(string cacheFilePath)
        {
            try
            {
                var ext = Path.GetExtension(cacheFilePath)?.ToLower();

                //check only package files
                if (string.IsNullOrEmpty(ext) || ext != ".zip" && ext != ".opk")
                    return true;

                return FilesHelper.TestZipFile(new FileInfo(cacheFilePath).FullName);
            }
            catch (Exception ex)
            {
                _logger.LogWarningEx("cached opk " + cacheFilePath + " error", ex);
                return false;
            }
        }

        /// <summary>
        /// Tries the diff path only when VersionsDiffs has entries and falls back to the full
        /// download when the diff fails. Being async void, it cannot be awaited by
        /// DownloadPackageFileAsyncImpl.
        /// </summary>
        private async void StartDownloadPackage(PackageFileInfo info, bool isUpdate, string cacheFilePath)
        {
            if (info.VersionsDiffs == null || info.VersionsDiffs.Count == 0)
            {
                DownloadFullFileAsync(info, isUpdate, cacheFilePath);
                return;
            }

            bool success = await TryToDownloadDiff(info, cacheFilePath);
            if (!success)
            {
                DownloadFullFileAsync(info, isUpdate, cacheFilePath);
            }
        }

        /// <summary>
        /// Returns true only when PackageDiffDownloader reports success, and false when it reports
        /// failure or throws. The downloader receives the same progress and completion handlers as
        /// the full download, plus the cache root.
        /// </summary>
        private async Task<bool> TryToDownloadDiff(PackageFileInfo info, string cacheFilePath)
        {
            try
            {
                var diffsDownloader = new PackageDiffDownloader(info, cacheFilePath, onDownloadProgressChanged, onDownloadFileComplete, _trackingService);
                if (await diffsDownloader.TryToDownloadDiff(m_CachePath))
                {
                    return true;
                }
                _logger.LogInfo("Cannot download and apply update from diff, download full version");
            }
            catch (Exception ex)
            {
                _logger.LogWarningEx("error while download diff version: " + info.ContainingPackage.PackageID + ". download full version", ex);
            }

            return false;
        }


        private async void DownloadFullFileAsync(PackageFileInfo info, bool isUpdate, string cacheFilePath)
        {
            // Set up URL and targetPath based on current PackageFileInfo info
            string downloadurl = info.DownloadUrl;


            Uri uriResult;
            // A URL that does not parse is reported through onDownloadFileComplete with a
            // UriFormatException and a null temp path, so the URL's entry is removed and each
            // waiting request gets its error callback.
            bool result = Uri.TryCreate(downloadurl, UriKind.RelativeOrAbsolute, out uriResult);
            if (!result)
            {
                // this but bomb, just end it here
                onDownloadFileComplete(info, cacheFilePath, downloadurl, null,
                   new AsyncCompletedEventArgs(new UriFormatException("Invalid Url"), false, null));
                return;
            }

            // The update-start event is tracked only for update requests that belong to a package.
            if (isUpdate && info.ContainingPackage != null)
                _trackingService.TrackEvent(eIxneviaTracking.OPK_UPDATE_START, 0, info.ContainingPackage.PackageID);

            // The file is downloaded to a temp path, and onDownloadFileComplete moves it into the
            // cache only after the MD5 check passes.
            string tempPath = HelperCommonConfiguration.GenerateTempFileName();

            try
            {
                // The file name is used only in the log line below; a path that FileInfo rejects
                // leaves it empty.
                var cacheName = string.Empty;
                try
                {
                    cacheName = new FileInfo(cacheFilePath).Name;
                }
                catch
                {
                    //ignored
                }

                if (info.ContainingPackage != null)
                    _logger.LogInfo(String.Format("Downloading file for opk: {0} ({1})", info.ContainingPackage.PackageID, cacheName));

                await DownloadFile(info, downloadurl, cacheFilePath, tempPath, onDownloadProgressChanged, onDownloadFileComplete);
            }
            catch (Exception ex)
            {
                // DownloadFile reports its own failures through the completion handler, so this
                // catch only logs.
                _logger.LogErrorEx("doDownloadFileAsync error:" + downloadurl, ex);
            }
        }

        /// <summary>
        /// Uses one WebClient per call and reports completion through completeCB exactly once. If
        /// the completed event fires, whether with success, failure or cancellation, the flag stops
        /// the catch from reporting again. If the task throws before the event, the catch reports
        /// the exception, and onDownloadFileComplete handles it as an error because it checks Error
        /// before Cancelled.
        /// </summary>
        async Task DownloadFile(PackageFileInfo info, string downloadURL, string cacheFilePath, string targetPath,
            OnFileProgressDelegate progressCB, OnFileCompleteDelegate completeCB)
        {
            bool completed = false;
            try
            {
                using (WebClient client = new WebClient())
                {

                    //Here we use local references because there's no way to unregister delegates 
                    // from the WebClient since we create one per call here.
                    AsyncCompletedEventHandler localCompletedHandler = null;
                    DownloadProgressChangedEventHandler localProgressHandler = null;

                    localCompletedHandler = delegate (object sender, AsyncCompletedEventArgs e)
                    {
                        //complete
                        completed = true;
                        // completeCB runs before the handlers are removed, so the result is
                        // reported before this client stops raising events.
                        completeCB(info, cacheFilePath, downloadURL, targetPath, e);
                        ((WebClient)sender).DownloadFileCompleted -= localCompletedHandler;
                        ((WebClient)sender).DownloadProgressChanged -= localProgressHandler;
                    };

                    localProgressHandler = delegate (object sender, DownloadProgressChangedEventArgs e)
                    {
                        //progress
                        progressCB(info, downloadURL, e);
                    };


                    // Start the async task
                    client.DownloadFileCompleted += localCompletedHandler;
                    client.DownloadProgressChanged += localProgressHandler;
                    // Awaiting inside the using block keeps the client alive until the transfer
                    // finishes.
                    await client.DownloadFileTaskAsync(downloadURL, targetPath);
                }

            }
            catch (Exception ex)
            {
                _logger.LogErrorEx("Download file error:" + downloadURL, ex);
                // The completed event has already reported a failed or cancelled download.
                if (!completed)
                    completeCB?.Invoke(info, cacheFilePath, downloadURL, targetPath,
                        new AsyncCompletedEventArgs(ex, true, null));
            }
        }

        /// <summary>
        /// Always sets the out path, as cache root/PackageID/PackageVersion/FileName, even when it
        /// returns false, so the caller can use it as the download target. Example: package "pkg",
        /// version 1.2 and file "app.opk" give &lt;root&gt;/pkg/1.2/app.opk. With no MD5 given, any
        /// existing file counts as found; otherwise the hex digests must match ignoring case.
        /// </summary>
        private bool findFileInCache(PackageFileInfo info, out string o_CacheFilePath)
        {

            string cachePath = Path.Combine(Path.Combine(m_CachePath, info.ContainingPackage.PackageID), info.ContainingPackage.PackageVersion.ToString());

            o_CacheFilePath = Path.Combine(cachePath, info.FileName);
            // Throws UnauthorizedAccessException when the ID or file name resolves outside the
            // cache root; the exception reaches DownloadPackageFileAsync's catch.
            EnsureInsideCacheFolder(o_CacheFilePath);
            if (!File.Exists(o_CacheFilePath))
                return false;

            if (string.IsNullOrEmpty(info.MD5))
            {
                _logger.LogInfo("Found file '" + info.FileName + "' in cache (no MD5 checksum to match to).");
                return true;
            }

            string md5Check = FilesHelper.GetMD5HashFromFile(o_CacheFilePath);
            if (info.MD5.Equals(md5Check, StringComparison.OrdinalIgnoreCase))
            {
                _logger.LogInfo("Found file '{0}' in cache.", info.FileName);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Copies sourcefile into the cache as app.opk under the given uid and version in the
        /// background. It never overwrites an existing copy, does nothing when the source is
        /// missing, and only logs failures.
        /// </summary>
        public void UpdatePackageCacheFolder(string uid, string version, string sourcefile)
        {
            Task.Run(() =>
            {
                try
                {
                    if (!File.Exists(sourcefile))
                        return;

                    string cachePath = Path.Combine(Path.Combine(m_CachePath, uid), version);
                    string cacheFilePath = Path.Combine(cachePath, "app.opk");
                    EnsureInsideCacheFolder(cacheFilePath);
                    Directory.CreateDirectory(cachePath);
                    if (File.Exists(cacheFilePath))
                        return;

                    File.Copy(sourcefile, cacheFilePath);
                }
                catch (Exception ex)
                {
                    _logger.LogWarningEx(string.Format("Fail to update package cache file: {0} ", sourcefile), ex);
                }
            });
        }


        /// <summary>
        /// Normalizes both paths with GetFullPath and adds a trailing separator to the base, so a
        /// sibling folder sharing the prefix is rejected. Example: base "/data/cache" becomes
        /// "/data/cache/"; "/data/cache/../x/app.opk" resolves to "/data/x/app.opk" and throws, and
        /// "/data/cache2/a" throws too. An empty cache root falls back to the current directory.
        /// </summary>
        private void EnsureInsideCacheFolder(string path)
        {
            string basePath = Path.GetFullPath(string.IsNullOrEmpty(m_CachePath) ? Directory.GetCurrentDirectory() : m_CachePath)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string fullPath = Path.GetFullPath(path);
            if (!fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase))
                throw new UnauthorizedAccessException("Path is outside the packages cache folder: " + path);
        }

        /// <summary>
        /// The optional version replaces the package's own version in the path; unlike
        /// findFileInCache, no containment check is made.
        /// </summary>
        public string GetPackageChachFolder(PackageFileInfo info, Version version = null)
        {
            string cachePath = Path.Combine(m_CachePath, info.ContainingPackage.PackageID);
            string packageVersion = version?.ToString() ?? info.ContainingPackage.PackageVersion.ToString();
            return Path.Combine(cachePath, packageVersion);
        }


        /// <summary>
        /// Sends one progress event to every request waiting on the URL. The list is copied under
        /// the lock and invoked outside it, so callbacks do not run while the lock is held.
        /// Progress that arrives after completion has removed the entry reaches no one. A throwing
        /// callback is logged and skips the remaining subscribers for that event.
        /// </summary>
        private void onDownloadProgressChanged(PackageFileInfo fileInfo, string downloadurl, ProgressChangedEventArgs e)
        {
            try
            {
                if (LogHelper.LogVerboseEnabled)
                {
                    _logger.LogVerbose("onDownloadProgressChanged locking m_CurrentlyDownloadingUrls");
                }
                List<FileDownloadEvents> subscribers;
                lock (m_CurrentlyDownloadingUrls)
                {
                    m_CurrentlyDownloadingUrls.TryGetValue(downloadurl, out subscribers);
                    // A copy, since a new request may add to the list while progress is reported.
                    if (subscribers != null)
                        subscribers = new List<FileDownloadEvents>(subscribers);
                }
                if (LogHelper.LogVerboseEnabled)
                {
                    _logger.LogVerbose("onDownloadProgressChanged Releasing lock on m_CurrentlyDownloadingUrls");
                }
                if (subscribers != null)
                {
                    foreach (FileDownloadEvents subscriber in subscribers)
                    {
                        if (subscriber.OnProgress != null)
                        {
                            subscriber.OnProgress.Invoke(fileInfo, e);
                        }
                    }

                }
            }
            catch (Exception ex)
            {
                _logger.LogErrorEx("onDownloadProgressChanged error:" + fileInfo.DownloadUrl, ex);
            }
        }

        /// <summary>
        /// Signature of onDownloadProgressChanged, as passed to DownloadFile and
        /// PackageDiffDownloader.
        /// </summary>
        internal delegate void OnFileProgressDelegate(
            PackageFileInfo fileInfo,
            string downloadurl, ProgressChangedEventArgs args);
        /// <summary>
        /// Verifies and moves the file and removes the URL entry under the lock, then notifies
        /// outside it, checking in order: error, cancellation, bad MD5, success. Example: a
        /// transfer that completes but whose MD5 differs leaves the temp file unmoved, the finally
        /// deletes it, and each subscriber gets "MD5 mismatch".
        /// </summary>
        private void onDownloadFileComplete(PackageFileInfo i_PackageFileInfo, string cacheFilePath,
            string downloadurl, string tempPath, AsyncCompletedEventArgs e)
        {
            // e.Cancelled to check if canceled / e.Error

            bool BadMD5 = false;
            string computedMD5 = null;

            if (LogHelper.LogVerboseEnabled)
            {
                _logger.LogVerbose("OnDownloadFileComplete locking m_CurrentlyDownloadingUrls");
            }
            List<FileDownloadEvents> subscribers = null;
            lock (m_CurrentlyDownloadingUrls)
            {
                try
                {
                    // The list is taken before the entry is removed in the finally, so this
                    // request set can still be notified afterwards.
                    m_CurrentlyDownloadingUrls.TryGetValue(downloadurl, out subscribers);

                    if (e.Error == null && !e.Cancelled)
                    {
                        // Check MD5 if provided
                        if (!string.IsNullOrEmpty(i_PackageFileInfo.MD5))
                        {
                            // The digest is computed only for a finished, uncancelled transfer
                            // with an expected MD5.
                            computedMD5 = FilesHelper.GetMD5HashFromFile(tempPath);
                            BadMD5 = !i_PackageFileInfo.MD5.Equals(computedMD5, StringComparison.OrdinalIgnoreCase);
                        }

                        if (!BadMD5)
                        {
                            // Move file to correct path
                            string directoryPath = Path.GetDirectoryName(cacheFilePath);
                            if (!Directory.Exists(directoryPath))
                                Directory.CreateDirectory(directoryPath);
                            // An existing cache file, such as one that failed validation, is
                            // deleted first so that the move does not fail on an existing
                            // destination.
                            if (File.Exists(cacheFilePath))
                                File.Delete(cacheFilePath);
                            _logger.LogInfo("Successfully downloaded '{0}' to '{1}'. Moving to '{2}' and notifying {3} subscribers.", i_PackageFileInfo.DownloadUrl, tempPath, cacheFilePath, subscribers?.Count ?? 0);
                            File.Move(tempPath, cacheFilePath);
                        }
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogErrorEx($"Error while downloaded '{i_PackageFileInfo.DownloadUrl}' to '{tempPath}'. Moving to '{cacheFilePath}' and notifying {subscribers?.Count ?? 0} subscribers.", ex);
                    // Replacing the event args routes any failure in checking or moving to the
                    // error branch below.
                    e = new AsyncCompletedEventArgs(ex, false, null);
                }
                finally
                {
                    // Removal happens on every outcome, so the next request for this URL starts a
                    // fresh transfer instead of joining a finished one.
                    m_CurrentlyDownloadingUrls.Remove(downloadurl);
                    // Left only when the file was not moved into the cache.
                    if (File.Exists(tempPath))
                        File.Delete(tempPath);

                }
            }

            // With no entry for the URL, there is no one to notify.
            if (subscribers == null)
            {
                _logger.LogWarning("can't find subscribers to '" + downloadurl + "'");
                return;
            }

            if (LogHelper.LogVerboseEnabled)
            {
                _logger.LogVerbose("OnDownloadFileComplete Releasing lock on m_CurrentlyDownloadingUrls");
            }

            // Handle error
            if (e.Error != null)
            {
                reportDownloadError(i_PackageFileInfo, e, subscribers);
                return;
            }

            // Handle cancelled
            if (e.Cancelled)
            {
                reportDownloadCancel(i_PackageFileInfo, subscribers);
                return;
            }

            // Handle bad MD5
            if (BadMD5)
            {
                reportMD5Error(i_PackageFileInfo, subscribers, computedMD5);
                return;
            }

            // Report complete
            FileInfo cacheInfo = null;
            try { cacheInfo = new FileInfo(cacheFilePath); }
            catch { }

            // Each waiting request gets the same FileInfo, which is null if building it threw.
            foreach (FileDownloadEvents subscriber in subscribers)
            {
                subscriber.FileReady(i_PackageFileInfo, cacheInfo);
            }
        }

        /// <summary>
        /// Each subscriber with an error callback gets its own exception; subscribers without one
        /// are skipped.
        /// </summary>
        private static void reportMD5Error(PackageFileInfo info,
            List<FileDownloadEvents> subscribers, string computedMD5)
        {
            _logger.LogError("Wrong MD5 for file '{0}'. Expected: {1}, was: {2}", info.FileName, info.MD5, computedMD5);

            foreach (FileDownloadEvents subscriber in subscribers)
            {
                subscriber.OnError?.Invoke(info, new Exception("MD5 mismatch"));
            }
        }

        private static void reportDownloadCancel(PackageFileInfo info, List<FileDownloadEvents> subscribers)
        {
            _logger.LogWarning("User canceled download of file '{0}'.", info.DownloadUrl);

            foreach (FileDownloadEvents subscriber in subscribers)
            {
                subscriber.OnError?.Invoke(info, new Exception("User Cancelled"));
            }
        }

        /// <summary>
        /// Passes the original transfer exception, or the replacement set in
        /// onDownloadFileComplete, to every error callback.
        /// </summary>
        private static void reportDownloadError(PackageFileInfo info,
            AsyncCompletedEventArgs e, List<FileDownloadEvents> subscribers)
        {
            _logger.LogError("Download error for file '{0}'.", info.DownloadUrl);

            foreach (FileDownloadEvents subscriber in subscribers)
            {
                subscriber.OnError?.Invoke(info, e.Error);
            }
        }

        /// <summary>
        /// Signature of onDownloadFileComplete; tempPath is null when no transfer was started.
        /// </summary>
        internal delegate void OnFileCompleteDelegate(
            PackageFileInfo i_PackageFileInfo, string cacheFilePath, string downloadurl, string tempPath,
            AsyncCompletedEventArgs args);




    }
}
