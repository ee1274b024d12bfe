// Stand-in for the client's data-file downloader (IxneVia.Client.CommonUtils.SharedFramework): fetches a file
// over HTTP with WebClient, gzip URLs first, keeps a local copy and its Last-Modified date, and asks the server
// with If-Modified-Since whether that copy is still current.
using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using IxneVia.Client.CommonUtils.Logging;

namespace IxneVia.Client.CommonUtils.SharedFramework
{
    public abstract class DataFileDownloader
    {
        private const string kHeaderLastModified = "Last-Modified";
        protected static readonly ILogger s_Logger = LogHelper.GetLogger();

        // Text that HasUpdate downloaded, served by GetLatest until ReleaseCache or Invalidate.
        private string m_Latest;

        public string GzipUrl { get; set; }
        public string GzipFallbackUrl { get; set; }
        public string PlainUrl { get; set; }
        public string PlainFallbackUrl { get; set; }

        /// <summary>
        /// Names the file in log lines.
        /// </summary>
        public abstract string FileDescription { get; }

        protected abstract string GetCacheLastModified();
        protected abstract FileInfo GetLocalCachedFile();
        protected abstract void SetLastModified(string date = "");

        protected virtual void ReportDownloadFailure(string url)
        {
        }

        /// <summary>
        /// False when the local copy is current; true when the server has a newer file, or when no URL
        /// answered, so that GetLatest tries again.
        /// </summary>
        public bool HasUpdate()
        {
            return !tryDownload(out m_Latest) || m_Latest != null;
        }

        /// <summary>
        /// The file's text, from the local copy when the server has nothing newer; null when every URL fails.
        /// </summary>
        public string GetLatest()
        {
            if (m_Latest == null && tryDownload(out m_Latest) && m_Latest == null)
                return File.ReadAllText(GetLocalCachedFile().FullName);
            return m_Latest;
        }

        public void ReleaseCache()
        {
            m_Latest = null;
        }

        /// <summary>
        /// Deletes the local copy and its date, so the next attempt downloads the file again.
        /// </summary>
        public void Invalidate()
        {
            m_Latest = null;
            FileInfo localFile = GetLocalCachedFile();
            if (localFile != null && localFile.Exists)
                localFile.Delete();
            SetLastModified();
        }

        /// <summary>
        /// False when every URL failed; otherwise true, with text null when the local copy is current.
        /// </summary>
        private bool tryDownload(out string text)
        {
            FileInfo localFile = GetLocalCachedFile();
            string lastModified = GetCacheLastModified();
            bool conditional = localFile != null && localFile.Exists && !string.IsNullOrEmpty(lastModified);
            text = null;

            foreach (var (url, gzipped) in new[] { (GzipUrl, true), (GzipFallbackUrl, true), (PlainUrl, false), (PlainFallbackUrl, false) })
            {
                if (string.IsNullOrEmpty(url))
                    continue;
                try
                {
                    using (var client = new WebClient())
                    {
                        if (conditional)
                            client.Headers[HttpRequestHeader.IfModifiedSince] = lastModified;
                        byte[] data = client.DownloadData(url);
                        string serverLastModified = client.ResponseHeaders?[kHeaderLastModified] ?? "";
                        if (conditional && serverLastModified == lastModified)
                            return true;

                        Stream body = new MemoryStream(data);
                        if (gzipped)
                            body = new GZipStream(body, CompressionMode.Decompress);
                        using (var reader = new StreamReader(body))
                            text = reader.ReadToEnd();

                        if (localFile != null)
                        {
                            localFile.Directory.Create();
                            File.WriteAllText(localFile.FullName, text);
                        }
                        SetLastModified(serverLastModified);
                        s_Logger.LogInfo("Downloaded {0} file from {1}", FileDescription, url);
                        return true;
                    }
                }
                catch (WebException ex) when (conditional && (ex.Response as HttpWebResponse)?.StatusCode == HttpStatusCode.NotModified)
                {
                    s_Logger.LogInfo("{0} file not modified since {1}", FileDescription, lastModified);
                    return true;
                }
                catch (Exception ex)
                {
                    text = null;
                    s_Logger.LogWarning("Failed to download {0} file from {1}: {2}", FileDescription, url, ex.Message);
                    ReportDownloadFailure(url);
                }
            }
            return false;
        }
    }
}
