// Stand-in for the enums of the client's assemblies, with the values that this library uses.
namespace IxneVia.Client.CommonUtils.IxneviaAPI.Enums
{
    public enum eIxneviaAnalytics
    {
        UpdatesClientSide_DownloadDataFileFullFail
    }

    public enum eIxneviaTracking
    {
        OPK_UPDATE_START
    }
}

namespace IxneVia.Client.API
{
    public enum ePackageFileType
    {
        Content,
        MouseOver,
        Regular
    }
}

namespace Ixnevia.Extensions
{
    public enum ExtensionType
    {
        Application,
        Component,
        AppPackage
    }
}

namespace IxneVia.BL.Interfaces
{
    public enum eSystemParamTypeInt
    {
        UM_InitialTimeoutInSeconds,
        UM_InitialTimeoutFromSilentInSeconds,
        UM_CoolDownDelayInSeconds,
        UM_NextCheckDelayInSeconds,
        EU_NumberOfRetries
    }

    public enum eSystemParamTypeString
    {
        Update_PackagesGzippedJsonURL
    }
}
