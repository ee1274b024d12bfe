// Plain working stand-ins for the services that the client (host) hands in, for the example and the tests:
// system params from a dictionary, a settable current game, recorded tracking and analytics, and settings
// kept in memory.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading.Tasks;
using IxneVia.BL.Interfaces.Framework.Settings;
using IxneVia.BL.Interfaces.Games;
using IxneVia.BL.Interfaces.Services;
using IxneVia.Client.CommonUtils.IxneviaAPI.Enums;
using IxneVia.Client.CommonUtils.Logging;

namespace IxneVia.BL.Interfaces
{
    public class SystemParamManager : ISystemParamManager
    {
        public Dictionary<eSystemParamTypeInt, int> IntParams { get; } = new Dictionary<eSystemParamTypeInt, int>();
        public Dictionary<eSystemParamTypeString, string> StringParams { get; } = new Dictionary<eSystemParamTypeString, string>();

        public int GetSystemParam(eSystemParamTypeInt param, int fallback)
        {
            return IntParams.TryGetValue(param, out int value) ? value : fallback;
        }

        public string GetSystemParam(eSystemParamTypeString param, string fallback)
        {
            return StringParams.TryGetValue(param, out string value) ? value : fallback;
        }
    }

    public class TrackingService : IIxneviaTrackingService
    {
        public ConcurrentQueue<(eIxneviaTracking Event, int Value, string Data)> Events { get; } = new ConcurrentQueue<(eIxneviaTracking, int, string)>();

        public void TrackEvent(eIxneviaTracking trackingEvent, int value, string data)
        {
            LogHelper.GetLogger().LogInfo("Tracking {0} {1} {2}", trackingEvent, value, data);
            Events.Enqueue((trackingEvent, value, data));
        }
    }

    public class NewSettingManager : INewSettingManager
    {
        public ConcurrentDictionary<string, string> Channels { get; } = new ConcurrentDictionary<string, string>();

        public string GetExtensionChannel(string uid)
        {
            return Channels.TryGetValue(uid, out string channel) ? channel : null;
        }

        public void SetDefaultExtensionChannel(string uid)
        {
            Channels.TryRemove(uid, out _);
        }
    }
}

namespace IxneVia.BL.Interfaces.Games
{
    public class GamesManagerService : IGamesManagerService
    {
        private GameInfo _currentGame;

        public event Action<GameInfo> GameTerminated;

        /// <summary>
        /// Setting null while a game runs ends it and raises GameTerminated.
        /// </summary>
        public GameInfo CurrentGame
        {
            get => _currentGame;
            set
            {
                GameInfo ended = _currentGame;
                _currentGame = value;
                if (value == null && ended != null)
                    GameTerminated?.Invoke(ended);
            }
        }

        public GameInfo GetCurrentlyPlayedGame()
        {
            return _currentGame;
        }
    }
}

namespace IxneVia.BL.Interfaces.Framework.Settings
{
    public class SettingsPageCache : ISettingsPageCache
    {
        public SettingsProperty<string> PackageDataFileLastModified { get; } = new SettingsProperty<string>();

        public Task SaveAsync()
        {
            return Task.CompletedTask;
        }
    }
}

namespace IxneVia.Client.CommonUtils.IxneviaAPI
{
    public class IxneviaServerService : IIxneviaServerService
    {
        public ConcurrentQueue<(eIxneviaAnalytics Counter, int Value, Dictionary<string, string> Data)> Counters { get; } = new ConcurrentQueue<(eIxneviaAnalytics, int, Dictionary<string, string>)>();

        public Task SendAnalyticsCounterAsync(eIxneviaAnalytics counter, int value, Dictionary<string, string> data)
        {
            LogHelper.GetLogger().LogInfo("Analytics {0} {1} {2}", counter, value, string.Join(", ", data));
            Counters.Enqueue((counter, value, data));
            return Task.CompletedTask;
        }
    }
}
