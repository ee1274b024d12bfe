/*
 * Declares the update manager contract: synchronous and asynchronous update runs, package info
 * lookup, updating a single package, and an event raised when package info is updated.
 */
using System;
using Ixnevia.ExtensionsUpdate.Helpers;
using Ixnevia.ExtensionsUpdate.Models;

namespace Ixnevia.ExtensionsUpdate
{
	public interface IExtensionsUpdateManager
	{
		void Run();

		bool UpdateSync(bool onlyCheck = false, bool logSyncInfo = true);

		void UpdateAsync(Action<bool> i_Callback);

		bool IsDownloadingUpdateInfo { get; }

		PackageInfo GetPackageInfo(string i_PackageID, bool onlyCheck = false, bool logSyncInfo = true);

		PackagesInfo PackagesInfo { get; }

		PackageDownloadHelper PackageDownloadHelper { get; }

		string UpdatePackage(PackageInfo i_PackageInfo);

		event EventHandler PackageInfoUpdated;
	}
}
