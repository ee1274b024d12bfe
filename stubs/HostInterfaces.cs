// Stand-in for the client's service interfaces (IxneVia.BL.Interfaces), which the host hands in.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using IxneVia.BL.Interfaces.Framework.Settings;
using IxneVia.Client.CommonUtils.IxneviaAPI.Enums;

namespace IxneVia.BL.Interfaces
{
    public interface ISystemParamManager
    {
        int GetSystemParam(eSystemParamTypeInt param, int fallback);
        string GetSystemParam(eSystemParamTypeString param, string fallback);
    }

    public interface IIxneviaTrackingService
    {
        void TrackEvent(eIxneviaTracking trackingEvent, int value, string data);
    }

    public interface INewSettingManager
    {
        string GetExtensionChannel(string uid);
        void SetDefaultExtensionChannel(string uid);
    }
}

namespace IxneVia.BL.Interfaces.Games
{
    public class GameInfo
    {
    }

    public interface IGamesManagerService
    {
        event Action<GameInfo> GameTerminated;
        GameInfo GetCurrentlyPlayedGame();
    }
}

namespace IxneVia.BL.Interfaces.Framework.Settings
{
    public class SettingsProperty<T>
    {
        public T Value { get; set; }
    }

    public interface ISettingsPageCache
    {
        SettingsProperty<string> PackageDataFileLastModified { get; }
        Task SaveAsync();
    }
}

namespace IxneVia.BL.Interfaces.Services
{
    public interface IIxneviaServerService
    {
        Task SendAnalyticsCounterAsync(eIxneviaAnalytics counter, int value, Dictionary<string, string> data);
    }
}
