using System;
using Ixnevia.ExtensionsUpdate.Helpers;
using Ixnevia.ExtensionsUpdate.Models;

namespace Ixnevia.ExtensionsUpdate
{
	// Token: 0x02000023 RID: 35
	public interface IExtensionsUpdateManager
	{
		// Token: 0x060001BF RID: 447
		void Run();

		// Token: 0x060001C0 RID: 448
		bool UpdateSync(bool onlyCheck = false, bool logSyncInfo = true);

		// Token: 0x060001C1 RID: 449
		void UpdateAsync(Action<bool> i_Callback);

		// Token: 0x17000055 RID: 85
		// (get) Token: 0x060001C2 RID: 450
		bool IsDownloadingUpdateInfo { get; }

		// Token: 0x060001C3 RID: 451
		PackageInfo GetPackageInfo(string i_PackageID, bool onlyCheck = false, bool logSyncInfo = true);

		// Token: 0x17000056 RID: 86
		// (get) Token: 0x060001C4 RID: 452
		PackagesInfo PackagesInfo { get; }

		// Token: 0x17000057 RID: 87
		// (get) Token: 0x060001C5 RID: 453
		PackageDownloadHelper PackageDownloadHelper { get; }

		// Token: 0x060001C6 RID: 454
		string UpdatePackage(PackageInfo i_PackageInfo);

		// Token: 0x14000003 RID: 3
		// (add) Token: 0x060001C7 RID: 455
		// (remove) Token: 0x060001C8 RID: 456
		event EventHandler PackageInfoUpdated;
	}
}
