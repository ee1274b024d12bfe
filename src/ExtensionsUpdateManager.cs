/*
 * Keeps an in-memory catalog of extension packages, refreshed from a remote JSON feed by a
 * one-shot timer that reschedules itself, answers package lookups, and downloads package files
 * into temp folders. Run arms the timer. Each firing calls tryUpdate, which holds
 * m_DownloadLocker, reloads tunables, calls downloadUpdatedPackageData and picks the next interval
 * from the returned state: a cool-down after a failure, a long delay after success or too many
 * failures, or a wait for a running game to end. Successful downloads pass through
 * DeserializePackages and parseAndRegisterDownloadedPackageData, which rebuild m_Packages under
 * its own lock. GetPackageInfo checks a per-channel package first, then m_Packages, and may force
 * a synchronous refresh at most once per 20 seconds.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using System.Timers;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Ixnevia.ExtensionsUpdate.Helpers;
using Ixnevia.ExtensionsUpdate.Models;
using Ixnevia.Extensions;
using IxneVia.BL.Interfaces;
using IxneVia.BL.Interfaces.Framework.Settings;
using IxneVia.BL.Interfaces.Games;
using IxneVia.BL.Interfaces.Services;
using IxneVia.Client.API;
using IxneVia.Client.CommonUtils;
using IxneVia.Client.CommonUtils.Logging;
using IxneVia.Client.CommonUtils.SharedFramework;
using IxneVia.Client.CommonUtils.Utils;
using Timer = System.Timers.Timer;


namespace Ixnevia.ExtensionsUpdate
{
    /// <summary>
    /// One instance owns the timer, the package map and the per-channel data file cache. Its
    /// methods can run at the same time on the timer's thread, on thread-pool threads from
    /// UpdateAsync and on callers of GetPackageInfo.
    /// </summary>
    public class ExtensionsUpdateManager : IExtensionsUpdateManager
    {
        #region IOW Services Vars 
        private readonly ISystemParamManager _systemParamManager;
        private readonly IGamesManagerService _gamesManager;
        private readonly IIxneviaTrackingService _trackingService;
        private readonly INewSettingManager _newSettingManager;
        private readonly ISettingsPageCache _settingsPageCache;
        #endregion

        #region Members
        private readonly static ILogger s_Logger = LogHelper.GetLogger();
        /// <summary>
        /// Created in the constructor with the tracking service and only exposed through the
        /// property below.
        /// </summary>
        private readonly PackageDownloadHelper _packageDownloadHelper;
        /// <summary>
        /// Chooses the first timer delay in Run: m_InitialSilentTimeout (5 minutes by default) when
        /// true, otherwise m_InitialTimeout (1 minute by default).
        /// </summary>
        private bool _didStartSilent;
        public PackageDownloadHelper PackageDownloadHelper
        {
            get { return _packageDownloadHelper; }
        }
        /// <summary>
        /// Keyed by "uid_channel" (see getAppChannelDictionaryKey). Although the dictionary is
        /// concurrent, getAppChannelPackageInfo also locks it, so lookup, fetch and insert happen
        /// as one step.
        /// </summary>
        ConcurrentDictionary<String, ExtensionDataFile> _AppChannelsDataFiles = new ConcurrentDictionary<string, ExtensionDataFile>();
        #endregion

        #region Consts
        /// <summary>
        /// These are only starting values: updateParameters replaces each one at construction and
        /// again before every update attempt, so a change takes effect on the next cycle.
        /// </summary>
        TimeSpan m_InitialTimeout = TimeSpan.FromMinutes(1);
        TimeSpan m_InitialSilentTimeout = TimeSpan.FromMinutes(5);
        TimeSpan m_CoolDownDelay = TimeSpan.FromSeconds(10);
        TimeSpan m_NextCheckDelay = TimeSpan.FromHours(2);
        /// <summary>
        /// Counts total attempts per cycle, not extra retries: with 3, the third failure in a row
        /// stops retrying and waits m_NextCheckDelay.
        /// </summary>
        int m_NumberOfRetries = 3;


        /// <summary>
        /// Given to the data file as its plain URL. Unlike the gzipped URL it is a constant, and no
        /// system parameter overrides it.
        /// </summary>
        const String m_UpdateJsonUnzippedURL = "https://store-apps.example/prod/StoreExtentions.json";
        String m_UpdateGizzipedJsonURL = "https://store-apps.example/prod/StoreExtentions.json.gz";

        #endregion

        #region Vars

        /// <summary>
        /// Maps PackageID to PackageInfo for the main catalog. It is rebuilt on each successful
        /// download and read by GetPackageInfo, both while holding a lock on this dictionary. While
        /// it is empty, every attempt fetches the feed whatever HasUpdate says.
        /// </summary>
        Dictionary<string, PackageInfo> m_Packages = new Dictionary<string, PackageInfo>();
        /// <summary>
        /// Held for the whole of tryUpdate, so timer, synchronous and asynchronous updates run one
        /// at a time.
        /// </summary>
        object m_DownloadLocker = new object();
        /// <summary>
        /// Fetches the catalog JSON; its GzipUrl and PlainUrl are set again before every download.
        /// </summary>
        ExtensionsDataFile _packageDataFile;

        /// <summary>
        /// Null until Run. Each firing runs one update, and tryUpdate starts the timer again with
        /// the next interval.
        /// </summary>
        Timer m_Timer = null;
        /// <summary>
        /// Starts as InitialTimeout, the enum's zero value. tryUpdate overwrites it with each
        /// download result, and IsDownloadingUpdateInfo and GamesManager_GameTerminated read it.
        /// </summary>
        eUpdateState m_UpdateState;
        /// <summary>
        /// Counts failed attempts in a row; it is reset to zero on success, when waiting for a
        /// game, and after giving up.
        /// </summary>
        int m_CurrentAttempt;

        /// <summary>
        /// Time of the last forced sync from GetPackageInfo; MinValue lets the first call sync at
        /// once.
        /// </summary>
        DateTime _lastForceSync = DateTime.MinValue;
        #endregion

        #region Ctor
        public ExtensionsUpdateManager(ISystemParamManager systemParamManager, IGamesManagerService gamesManager, IIxneviaTrackingService trackingService, INewSettingManager newSettingManager,
            ISettingsPageCache settingsPageCache, IIxneviaServerService ixneviaServerService,
            bool didStartSilent, string version)
        {
            // The property is static, so each new instance overwrites the version that all
            // instances see.
            CurrentVersion = version;
            _systemParamManager = systemParamManager;
            _gamesManager = gamesManager;
            _didStartSilent = didStartSilent;
            _trackingService = trackingService;
            _newSettingManager = newSettingManager;
            _settingsPageCache = settingsPageCache;
            _packageDownloadHelper = new PackageDownloadHelper(trackingService);
            _packageDataFile = new ExtensionsDataFile(_settingsPageCache, ixneviaServerService);

            // Loads tunables now so that Run uses the configured initial delays before any update
            // has run.
            updateParameters();
        }

        public static string CurrentVersion { get; set; }

        #endregion

        #region Parameters

        /// <summary>
        /// Each GetSystemParam call gets the current value as its second, default argument. Seconds
        /// pass through int; for example, the 2-hour default is passed as 7200.
        /// </summary>
        private void updateParameters()
        {
            m_InitialTimeout = TimeSpan.FromSeconds(_systemParamManager.GetSystemParam(eSystemParamTypeInt.UM_InitialTimeoutInSeconds, (int)m_InitialTimeout.TotalSeconds));
            m_InitialSilentTimeout = TimeSpan.FromSeconds(_systemParamManager.GetSystemParam(eSystemParamTypeInt.UM_InitialTimeoutFromSilentInSeconds, (int)m_InitialSilentTimeout.TotalSeconds));
            m_CoolDownDelay = TimeSpan.FromSeconds(_systemParamManager.GetSystemParam(eSystemParamTypeInt.UM_CoolDownDelayInSeconds, (int)m_CoolDownDelay.TotalSeconds));
            m_NextCheckDelay = TimeSpan.FromSeconds(_systemParamManager.GetSystemParam(eSystemParamTypeInt.UM_NextCheckDelayInSeconds, (int)m_NextCheckDelay.TotalSeconds));

            m_NumberOfRetries = _systemParamManager.GetSystemParam(eSystemParamTypeInt.EU_NumberOfRetries, m_NumberOfRetries);
            m_UpdateGizzipedJsonURL = _systemParamManager.GetSystemParam(eSystemParamTypeString.Update_PackagesGzippedJsonURL, m_UpdateGizzipedJsonURL);
        }
        #endregion

        #region IExtensionsUpdateManager interface members

        public event EventHandler PackageInfoUpdated;

        /// <summary>
        /// A second call returns at once because the timer already exists, so the GameTerminated
        /// handler is attached only once.
        /// </summary>
        public void Run()
        {
            if (m_Timer != null)
                return;
            m_Timer = new Timer();
            if (_didStartSilent) m_Timer.Interval = m_InitialSilentTimeout.TotalMilliseconds;
            else m_Timer.Interval = m_InitialTimeout.TotalMilliseconds;
            m_Timer.Elapsed += onTimerElapsed;
            // One-shot, so tryUpdate picks the next interval after each attempt instead of the
            // timer repeating a fixed one.
            m_Timer.AutoReset = false;

            _gamesManager.GameTerminated += GamesManager_GameTerminated;

            m_Timer.Start();
        }

        void onTimerElapsed(object sender, ElapsedEventArgs e)
        {
            tryUpdate(false);
        }

        /// <summary>
        /// Acts only when the last attempt was put off because a game was running. It re-arms the
        /// timer at 10 ms, so the update runs almost at once instead of after m_NextCheckDelay.
        /// </summary>
        void GamesManager_GameTerminated(GameInfo obj)
        {
            if (m_UpdateState == eUpdateState.WaitForEndGame)
            {
                s_Logger.LogInfo("Game terminated. Trying to update package data again.");
                m_Timer.Stop();
                m_Timer.Interval = 10;
                m_Timer.Start();
            }
        }

        /// <summary>
        /// Runs one update attempt and schedules the next. i_ForceUpdate skips the running-game
        /// check, onlyCheck suppresses PackageInfoUpdated, and logSyncInfo suppresses the success
        /// log. Returns true only when the attempt ends in WaitingForNextCheck from the download
        /// itself.
        /// </summary>
        bool tryUpdate(bool i_ForceUpdate, bool onlyCheck = false, bool logSyncInfo = true)
        {
            // Stopped first so the timer cannot fire during the attempt; it is started again below
            // with the interval chosen by the branches.
            m_Timer.Stop();
            // Returns false when another attempt is marked as downloading.
            if (m_UpdateState == eUpdateState.Downloading)
            {
                s_Logger.LogWarning("Trying to download updated packages info while the same download is in progress.");
                return false;
            }

            bool hasUpdate = false;
            lock (m_DownloadLocker)
            {
                if (m_UpdateState == eUpdateState.Downloading)
                {
                    s_Logger.LogError("Trying to download updated packages info while the same download is in progress.");
                    return false;
                }


                // Reloaded on every attempt, so changed system parameters apply to this attempt's
                // URLs and delays.
                updateParameters();
                // downloadUpdatedPackageData sets Downloading itself and returns the final state,
                // which replaces it here.
                m_UpdateState = downloadUpdatedPackageData(i_ForceUpdate);

                // Resets the retry count and waits m_NextCheckDelay, though
                // GamesManager_GameTerminated can cut the wait short.
                if (m_UpdateState == eUpdateState.WaitForEndGame)
                {
                    s_Logger.LogInfo("Game is currently running. Will wait for it to end or will check again in {0:00}:{1:00}:{2:00} hours", m_NextCheckDelay.Hours, m_NextCheckDelay.Minutes, m_NextCheckDelay.Seconds);
                    m_CurrentAttempt = 0;
                    m_Timer.Interval = m_NextCheckDelay.TotalMilliseconds;
                }
                else if (m_UpdateState == eUpdateState.Retrying)
                {
                    // Example with 3 retries: failures 1 and 2 wait m_CoolDownDelay (10 s by
                    // default); failure 3 takes the else branch, becomes WaitingForNextCheck and
                    // waits m_NextCheckDelay (2 hours by default).
                    m_CurrentAttempt++;
                    if (m_CurrentAttempt < m_NumberOfRetries)
                    {
                        s_Logger.LogInfo("Failed to download updated data. Trying again in {0:00}:{1:00} minutes", m_CoolDownDelay.Minutes, m_CoolDownDelay.Seconds);
                        m_Timer.Interval = m_CoolDownDelay.TotalMilliseconds;
                    }
                    else
                    {
                        s_Logger.LogInfo("Failed to download updated data {0} times. Aborting and trying again in {1:00}:{2:00}:{3:00} hours", m_NumberOfRetries, m_NextCheckDelay.Hours, m_NextCheckDelay.Minutes, m_NextCheckDelay.Seconds);
                        // Turning Retrying into a waiting state means GamesManager_GameTerminated
                        // ignores this cycle and the next firing starts a fresh count.
                        m_UpdateState = eUpdateState.WaitingForNextCheck;
                        m_CurrentAttempt = 0;
                        m_Timer.Interval = m_NextCheckDelay.TotalMilliseconds;
                    }
                }
                else if (m_UpdateState == eUpdateState.WaitingForNextCheck)
                {
                    if (logSyncInfo)
                    {
                        s_Logger.LogInfo("Package data updated. Will check again in {0:00}:{1:00}:{2:00} hours", m_NextCheckDelay.Hours, m_NextCheckDelay.Minutes, m_NextCheckDelay.Seconds);
                    }
                    // Also reached when the catalog was already current and nothing was
                    // downloaded, so true means the data is up to date, not that it changed.
                    hasUpdate = true;
                    m_CurrentAttempt = 0;
                    m_Timer.Interval = m_NextCheckDelay.TotalMilliseconds;
                    // Callers passing onlyCheck get the return value but no event. Subscribers run
                    // on this thread while m_DownloadLocker is still held.
                    if (PackageInfoUpdated != null && !onlyCheck)
                        PackageInfoUpdated?.Invoke(this, EventArgs.Empty);
                }
            }
            // Restarted with whichever interval the branches above chose.
            m_Timer.Start();
            return hasUpdate;
        }

        /// <summary>
        /// Returns the state that drives scheduling. WaitForEndGame means the update is not forced
        /// and a game is running. WaitingForNextCheck means nothing new was found or new data was
        /// registered. Retrying covers empty content, an exception, or zero parsed packages.
        /// </summary>
        eUpdateState downloadUpdatedPackageData(bool i_ForceUpdate)
        {
            m_UpdateState = eUpdateState.Downloading;

            // Forced updates (UpdateSync, UpdateAsync, GetPackageInfo) go ahead during a game;
            // timer updates wait.
            if (!i_ForceUpdate && _gamesManager.GetCurrentlyPlayedGame() != null)
            {
                return eUpdateState.WaitForEndGame;
            }

            string extensionsJSONContent = null;
            try
            {
                _packageDataFile.GzipUrl = m_UpdateGizzipedJsonURL;
                _packageDataFile.PlainUrl = m_UpdateJsonUnzippedURL;
                // An empty map forces a fetch even when HasUpdate reports nothing new, so the
                // first attempt always loads the catalog.
                if ((m_Packages == null || m_Packages.Count == 0) || _packageDataFile.HasUpdate())
                {
                    extensionsJSONContent = _packageDataFile.GetLatest();

                    // Empty content counts as a failed attempt.
                    if(string.IsNullOrEmpty(extensionsJSONContent))
                    {
                        return eUpdateState.Retrying;
                    }
                }
                else
                {
                    return eUpdateState.WaitingForNextCheck;
                }
            }
            catch (Exception ex)
            {
                s_Logger.LogErrorEx("Failed getting packages data file", ex);
                return eUpdateState.Retrying;
            }

            try
            {
                // DeserializePackages catches its own errors and returns an empty or partial list;
                // the count check below turns an empty one into a retry.
                List<ExtensionInfo> packages = DeserializePackages(extensionsJSONContent);

                if (packages != null && packages.Count > 0)
                {
                    PackagesInfo pkgsInfo = new PackagesInfo(packages.ToArray());
                    // Lookups take the same lock, so they never see the map half rebuilt.
                    lock (m_Packages)
                        parseAndRegisterDownloadedPackageData(pkgsInfo);

                    // Called only after the map is rebuilt; the failure paths call Invalidate
                    // instead.
                    _packageDataFile.ReleaseCache();
                }
                else
                {
                    // An empty result is handled like a broken file: Invalidate, then retry.
                    _packageDataFile.Invalidate();
                    s_Logger.LogWarning("pkgsInfo is null");
                    return eUpdateState.Retrying;
                }

                return eUpdateState.WaitingForNextCheck;
            }
            catch (Exception ex)
            {
                //for some reason, we couldn't read and deserialize the packages json (maybe file is corrupted)
                _packageDataFile.Invalidate();
                s_Logger.LogErrorEx("Failed updating packages data.", ex);
                return eUpdateState.Retrying;
            }
        }

        /// <summary>
        /// Expects a root object with an "Extensions" array, e.g. {"Extensions":[{...},{...}]},
        /// where each object element becomes one ExtensionInfo. Null or empty text, a non-object
        /// root, or a missing "Extensions" key (caught by the outer handler) all give an empty
        /// list. An element that fails to convert is logged and skipped, so three elements with one
        /// bad one give two.
        /// </summary>
        private static List<ExtensionInfo> DeserializePackages(string packageData)
        {
            var packages = new List<ExtensionInfo>();

            try
            {
                using (MemoryStream strm = new MemoryStream(Encoding.UTF8.GetBytes(packageData ?? "")))
                {
                    using (StreamReader sr = new StreamReader(strm))
                    {
                        using (var reader = new JsonTextReader(sr))
                        {
                            try
                            {
                                // Read errors are logged but not rethrown; the TokenType check
                                // below then decides whether anything is parsed.
                                reader.Read();
                            }
                            catch (JsonReaderException ex)
                            {
                                s_Logger.LogErrorEx("Cannot deserialize packages", ex);
                                s_Logger.LogInfo("Trying to download unzipped packages json.");
                            }
                            catch (Exception ex)
                            {
                                s_Logger.LogCriticalEx("Failed to read StoreExtensions.json file.", ex);
                            }

                            if (reader.TokenType == JsonToken.StartObject)
                            {
                                // Loads the whole root object into memory; only its "Extensions"
                                // member is used.
                                var jobj = JObject.Load(reader);
                                using (var objReader = jobj["Extensions"].CreateReader())
                                {
                                    // Moves onto the first token of the "Extensions" value;
                                    // anything other than an array leaves the list empty.
                                    objReader.Read();
                                    if (objReader.TokenType == JsonToken.StartArray)
                                    {
                                        while (objReader.Read())
                                        {
                                            JObject packageJson = null;
                                            try
                                            {
                                                // Tokens that are not objects, including the closing
                                                // EndArray, are passed over by the loop.
                                                if (objReader.TokenType == JsonToken.StartObject)
                                                {
                                                    // JObject.Load consumes the element up to its
                                                    // EndObject, so the next Read moves to the following
                                                    // element.
                                                    packageJson = JObject.Load(objReader);
                                                    // Converts through text so that the JsonConverter
                                                    // attributes on ExtensionInfo apply.
                                                    ExtensionInfo pkg = JsonConvert.DeserializeObject<ExtensionInfo>(packageJson.ToString());
                                                    packages.Add(pkg);
                                                }
                                            }
                                            catch (Exception ex)
                                            {
                                                // packageJson is still null when JObject.Load itself
                                                // failed, so there is no element text to log.
                                                if (packageJson == null)
                                                {
                                                    s_Logger.LogError("Could not parse package.");
                                                }
                                                else
                                                {
                                                    s_Logger.LogError("Could not parse package: " + packageJson);
                                                }
                                                s_Logger.HandleCatch(ex);
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                s_Logger.LogError("Error while trying to deserialize packages: ", ex);
            }

            return packages;
        }

        /// <summary>
        /// The caller holds the lock on m_Packages. PackagesInfo keeps every parsed extension,
        /// while the map keeps only those whose conversion is not null.
        /// </summary>
        void parseAndRegisterDownloadedPackageData(PackagesInfo pkgsInfo)
        {
            s_Logger.LogInfo("parsed update data of {0} extensions.", pkgsInfo.Extensions.Length);

            this.PackagesInfo = pkgsInfo;
            s_Logger.LogInfo("clearing and updating packages");
            // Cleared first so extensions dropped from the feed also disappear from lookups.
            m_Packages.Clear();
            foreach (var pkgInfo in pkgsInfo.Extensions)
            {
                PackageInfo marketingPackage = pkgInfo.ToPackageInfo();
                if (marketingPackage == null)
                {
                    s_Logger.LogError("Skipping extension " + pkgInfo.UID);
                    continue;
                }
                // A duplicate PackageID replaces the earlier entry.
                m_Packages[marketingPackage.PackageID] = marketingPackage;
            }
        }

        /// <summary>
        /// Returns null for a null id, an unknown id, or a Component-type package. A channel
        /// package from getAppChannelPackageInfo takes precedence over the main map.
        /// </summary>
        public PackageInfo GetPackageInfo(string i_PackageID, bool onlyCheck = false, bool logSyncInfo = true)
        {
            if(i_PackageID == null)
            {
                s_Logger.LogError("GetPackageInfo called with null package id");
                return null;
            }

            // Forces a synchronous refresh when asked to check, or before the first catalog load,
            // but at most once per 20 seconds: a call 5 seconds after the last forced sync skips
            // it and reads the current map.
            if (onlyCheck || this.PackagesInfo == null)
            {
                if ((DateTime.Now - _lastForceSync).TotalSeconds > 20)
                {
                    // Forced, so a running game does not block it; the call blocks until the
                    // attempt finishes.
                    UpdateSync(onlyCheck, logSyncInfo);
                    _lastForceSync = DateTime.Now;
                }
            }

            // handle app channel package
            var result = getAppChannelPackageInfo(i_PackageID);
            if (result != null)
                return result;

            bool found;
            lock (m_Packages)
                found = m_Packages.TryGetValue(i_PackageID, out result);
            if (!found)
            {
                // Built-in apps are expected to be missing from the feed, so only other misses are
                // logged.
                if (!Extensions.Extensions.IsKnownIxneviaAppBuiltIn(i_PackageID))
                {
                    s_Logger.LogInfo("Could not find package " + i_PackageID);
                }
            }

            if (result != null)
            {
                // Component packages are hidden from callers even when found.
                if (result.Type == ExtensionType.Component)
                    return null;
            }

            return result;
        }

        /// <summary>
        /// True only during an attempt, from the start of downloadUpdatedPackageData until
        /// tryUpdate stores its result.
        /// </summary>
        public bool IsDownloadingUpdateInfo { get { return m_UpdateState == eUpdateState.Downloading; } }
        /// <summary>
        /// Replaced on each successful download; while it is null, GetPackageInfo tries a forced
        /// sync.
        /// </summary>
        public PackagesInfo PackagesInfo { get; private set; }
        /// <summary>
        /// Runs a forced update on the caller's thread and returns tryUpdate's result; the timer is
        /// re-armed with the chosen interval.
        /// </summary>
        public bool UpdateSync(bool onlyCheck = false, bool logSyncInfo = true)
        {
            if (logSyncInfo)
            {
                s_Logger.LogInfo("Updating packages info synchronously.");
            }
            return tryUpdate(true, onlyCheck, logSyncInfo);
        }

        /// <summary>
        /// The forced update runs on a thread-pool thread, and i_Callback is invoked on that
        /// thread.
        /// </summary>
        public void UpdateAsync(Action<bool> i_Callback)//i_Callback returns if update succeeded
        {
            s_Logger.LogInfo("Updating packages info asynchronously on demand.");
            // Prefer not to use TPL in SDK, User does not know if he shares the thread pool with other async operateions.
            ThreadPool.QueueUserWorkItem(updateAsync, i_Callback);
        }

        /// <summary>
        /// Thread-pool entry point; data is the callback passed to UpdateAsync.
        /// </summary>
        void updateAsync(Object data)
        {
            Action<bool> onDone = null;
            try
            {
                onDone = (Action<bool>)data;
                var didUpdate = tryUpdate(true);
                var callback = onDone;
                onDone = null;
                callback(didUpdate);
            }
            catch (Exception ex)
            {
                s_Logger.LogErrorEx("updateAsync error", ex);
                // onDone is set before tryUpdate runs, so a failure inside the update still
                // reports false; it is cleared before the callback runs, so a callback that
                // throws is not called again; if the cast itself failed, no callback is made.
                if (onDone != null) // defined before it throws
                {
                    onDone(false); // args: 'didUpdate = false' 
                }
            }
        }

        /// <summary>
        /// Downloads every file of the package into a new temp folder and returns it, or null after
        /// deleting it when a file fails to download or a checksum mismatches.
        /// </summary>
        public string UpdatePackage(PackageInfo i_PackageInfo)
        {
            // The folder is created before any download and is the only place files are moved
            // into.
            string tempDirectory = HelperCommonConfiguration.GenerateTempFileName();

            Directory.CreateDirectory(tempDirectory);

            bool wasSuccess = true;
            // Each file is downloaded to its own temp file, checked, then moved into the folder
            // under its FileName; the loop stops at the first failure.
            foreach (var file in i_PackageInfo.Files)
            {
                // A failed download fails the whole package.
                string filePath = downloadSpecificFileSync(file.Value.DownloadUrl);

                if (filePath != null)
                {
                    // Files without an MD5 (null or empty) are accepted unchecked; the comparison
                    // ignores case, so upper- or lower-case hex both match.
                    if (!string.IsNullOrEmpty(file.Value.MD5))
                    {
                        string filePathMD5 = FilesHelper.GetMD5HashFromFile(filePath);
                        if (!file.Value.MD5.Equals(filePathMD5, StringComparison.OrdinalIgnoreCase))
                        {
                            s_Logger.LogError("Wrong MD5 for file '{0}' of package '{1}' ({2}). Expected: {3}, was: {4}",
                                file.Value.FileName, i_PackageInfo.ShortTitle, i_PackageInfo.PackageID, file.Value.MD5, filePathMD5);
                            // The rejected file was never moved into the folder, so it is deleted
                            // here; files already moved go with the folder below.
                            File.Delete(filePath);
                            wasSuccess = false;
                            break;
                        }
                    }

                    string newPath = Path.Combine(tempDirectory, file.Value.FileName);
                    File.Move(filePath, newPath);
                }
                else
                {
                    wasSuccess = false;
                    break;
                }
            }

            if (!wasSuccess)
            {
                s_Logger.LogInfo("Deleting temporary directory {0} for package '{1}' ({2})", tempDirectory, i_PackageInfo.ShortTitle, i_PackageInfo.PackageID);
                // The recursive delete also removes files already moved in before the failure.
                Directory.Delete(tempDirectory, true);
                return null;
            }

            return tempDirectory;
        }

        /// <summary>
        /// Downloads to a new temp file and returns its path, or logs the exception and returns
        /// null; the caller moves or deletes the file.
        /// </summary>
        string downloadSpecificFileSync(string i_URL)
        {
            string downloadedFile = HelperCommonConfiguration.GenerateTempFileName();

            try
            {
                using (System.Net.WebClient client = new System.Net.WebClient())
                {
                    client.DownloadFile(i_URL, downloadedFile);
                }

                s_Logger.LogInfo("Downloaded file from {0} to {1}", i_URL, downloadedFile);
            }
            catch (Exception ex)
            {
                s_Logger.LogError("Failed to download file from {0} : " + ex, i_URL);
                return null;
            }

            return downloadedFile;
        }

        #endregion

        #region App Channel Methods

        /// <summary>
        /// Returns the package for the channel the settings assign to uid. It returns null when no
        /// channel is set or the data file gives no JSON. A new data file is cached only after it
        /// yields JSON that parses, so one that yields nothing is created again on the next call.
        /// </summary>
        PackageInfo getAppChannelPackageInfo(string uid)
        {
            string channel = _newSettingManager.GetExtensionChannel(uid);
            if (string.IsNullOrEmpty(channel))
            {
                return null;
            }

            string dataKey = getAppChannelDictionaryKey(uid, channel);

            // Held across lookup, GetLatest and insert, so two callers with the same key do not
            // create and store separate data files.
            lock (_AppChannelsDataFiles)
            {
                bool needSaveDataFile = true;
                ExtensionDataFile dataFile;
                if (_AppChannelsDataFiles.ContainsKey(dataKey))
                {
                    dataFile = _AppChannelsDataFiles[dataKey];
                    needSaveDataFile = false;
                }
                else
                {
                    dataFile = new ExtensionDataFile(uid, channel, _newSettingManager);
                }

                string json = dataFile.GetLatest();

                if (string.IsNullOrEmpty(json))
                {
                    return null;
                }

                var pkg = JObject.Parse(json).ToObject<ExtensionInfo>();
                // May be null (see ExtensionInfo.ToPackageInfo); GetPackageInfo then falls back to
                // the main map.
                var package = pkg.ToPackageInfo();

                if (needSaveDataFile)
                {
                    _AppChannelsDataFiles[dataKey] = dataFile;
                }

                return package;
            }
        }

        /// <summary>
        /// e.g. uid "abc" with channel "beta" gives "abc_beta".
        /// </summary>
        private string getAppChannelDictionaryKey(string uid, string channel)
        {
            return string.Format("{0}_{1}", uid, channel);
        }
        #endregion

        /// <summary>
        /// States assigned in this class: Downloading during an attempt, then WaitForEndGame,
        /// Retrying or WaitingForNextCheck from downloadUpdatedPackageData; tryUpdate turns
        /// Retrying into WaitingForNextCheck after too many failures.
        /// </summary>
        private enum eUpdateState
        {
            InitialTimeout,
            Downloading,
            CoolingDown,
            WaitingForNextCheck,
            Retrying,
            WaitForEndGame
        }
    }
}
