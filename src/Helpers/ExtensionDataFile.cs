/*
 * Fetches one app's per-channel JSON document over HTTP and keeps the last successful response in
 * memory, downloading again at most once every two minutes. GetLatest asks ShouldUpdate whether
 * the stored local timestamp is unset or stale; if so, DownloadUpdate fetches the text through
 * TryDownloading with caching disabled, then stores it and stamps the time. Whenever a download
 * fails, the JSON held from before is returned, which is an empty string until the first success.
 * A 404 reply makes the settings manager reset the app to its default extension channel, and
 * Invalidate clears the JSON and timestamp to force the next call to download.
 */
#region

using System;
using System.IO;
using System.Net;
using System.Net.Cache;
using IxneVia.BL.Interfaces;
using IxneVia.Client.CommonUtils;
using IxneVia.Client.CommonUtils.Logging;
using IxneVia.Client.CommonUtils.IxneviaAPI;
using IxneVia.Client.CommonUtils.IxneviaAPI.Enums;
using IxneVia.Client.CommonUtils.Utils;

#endregion

namespace Ixnevia.ExtensionsUpdate.Helpers
{
    public class ExtensionDataFile
    {
        private const  string kHeaderLastModified        = "Last-Modified";
        /// <summary>
        /// Format pattern filled in the constructor with the app uid as {0} and the channel as {1}.
        /// </summary>
        public const   string kUpdateAppChannelURL = "https://extensions.vendor.example/extensions/{0}/{1}";
        /// <summary>
        /// Example: a download stamped 1.5 minutes ago makes ShouldUpdate return false and the held
        /// JSON is served; at 2 minutes or more a new download runs.
        /// </summary>
        private const int KMinimumThresholdMinutes = 2;
        protected static readonly ILogger s_Logger = LogHelper.GetLogger();
        private readonly INewSettingManager _newSettingManager;
        private readonly string _uid;
        private readonly string _channel;

        public ExtensionDataFile(string uid, string channel,INewSettingManager newSettingManager)
        {
            // Url is settable, so callers may point downloads elsewhere, while _uid and _channel
            // keep the constructor values used by the 404 log and channel reset.
            Url = String.Format(kUpdateAppChannelURL, uid, channel);
            _newSettingManager = newSettingManager;
            _uid = uid;
            _channel = channel;

            // After Clear the JSON is an empty string and the timestamp is DateTime.MinValue, so
            // the first GetLatest always downloads.
            _inMemoryFallback.Clear();
        }

        public string Url { get; set; }

        private InMemoryFallback _inMemoryFallback = new InMemoryFallback();

        public string GetLatest()
        {
            return GetLatestAppChannelInfo();
        }

        public void Invalidate()
        {
            // The timestamp is cleared with the JSON, so the next GetLatest downloads again.
            _inMemoryFallback.Json = "";
            _inMemoryFallback._localLastModified = DateTime.MinValue;
        }

        private DateTime GetCacheLastModified()
        {
            return _inMemoryFallback._localLastModified;
        }

        /// <summary>
        /// A failed download leaves both the JSON and the timestamp untouched, so a stale cache
        /// stays stale and every later call tries again.
        /// </summary>
        private string GetLatestAppChannelInfo()
        {
            if (!ShouldUpdate())
                return _inMemoryFallback.Json;

            DownloadUpdate();
            return _inMemoryFallback.Json;
        }

        private bool ShouldUpdate()
        {
            DateTime lastModified = GetCacheLastModified();

            // DateTime.MinValue marks a cache that was never filled or was invalidated.
            if (lastModified.Equals(DateTime.MinValue))
                return true;

            // Both the stamp and this check use local time; if the clock moves back, diff can be
            // negative, which counts as under the threshold and keeps the cache.
            TimeSpan diff = DateTime.Now.Subtract(lastModified);
            if (diff.TotalMinutes
                 < KMinimumThresholdMinutes)
                return false;

            return true;
        }

        private bool DownloadUpdate()
        {
            s_Logger.LogInfo("Downloading updated extensions data");

            using (var client = new WebClient())
            {
                // NoCacheNoStore makes each request reach the server instead of being answered
                // from a cached copy.
                client.CachePolicy = new RequestCachePolicy(RequestCacheLevel.NoCacheNoStore);

                string downloaded = TryDownloading(client);
                if (downloaded == null)
                    return false;

                // The JSON is stored before the timestamps, so if reading the header throws, the
                // new text is kept but the unchanged stamp triggers another download next time.
                _inMemoryFallback.Json = downloaded;

                // Timestamps
                try
                {
                    // NameValueCollection.Get returns null when the response has no Last-Modified
                    // header.
                    _inMemoryFallback._serverLastModified =
                            client.ResponseHeaders.Get(kHeaderLastModified);
                    _inMemoryFallback._localLastModified = DateTime.Now;
                }
                catch (Exception exc)
                {
                    s_Logger.LogErrorEx(
                        "Failed to write to local file",
                        exc);
                    return false;
                }

                return true;
            }
        }

        private string TryDownloading(WebClient client)
        {
            byte[] downloaded = null;

            // Download plain
            try
            {
                // Without Accept-Encoding the server sends uncompressed bytes, which are read
                // directly as text below.
                client.Headers.Remove(HttpRequestHeader.AcceptEncoding);
                downloaded = client.DownloadData(Url);
            }
            catch (Exception exc)
            {
                s_Logger.LogErrorEx(
                    "Failed to download plain",
                    exc);
                // The 404 check reads the response's status code, whatever the framework's language.
                if ((exc as WebException)?.Response is HttpWebResponse response &&
                    response.StatusCode == HttpStatusCode.NotFound)
                {
                    s_Logger.LogInfo("Channel {0} does not exist for app {1}, resetting to default channel", _channel,
                        _uid);
                    // Resetting the channel changes settings only; this call still returns null
                    // and the old JSON is kept.
                    _newSettingManager.SetDefaultExtensionChannel(_uid);
                    return null;
                }
                return null;
            }

            try
            {
                // StreamReader decodes as UTF-8 unless a byte order mark names another encoding.
                using (var memoryStream = new MemoryStream(downloaded))
                using (var streamReader = new StreamReader(memoryStream))
                    return streamReader.ReadToEnd();
            }
            catch (Exception exc)
            {
                s_Logger.LogErrorEx(
                    "Failed to read plain",
                    exc);
                return null;
            }
        }

        /// <summary>
        /// Per-instance holder of the last good JSON plus the local and server modification stamps.
        /// </summary>
        private class InMemoryFallback
        {
            private string _lastSuccessfulJson;
            public string Json
            {
                get => _lastSuccessfulJson;
                set => _lastSuccessfulJson = value;
            }
            public DateTime _localLastModified;
            public string _serverLastModified;

            public void Clear()
            {
                _lastSuccessfulJson = "";
                _localLastModified = DateTime.MinValue;
                _serverLastModified = "";
            }
        }
    }
}
