/*
 * Builds a newer version of a cached package file by downloading a binary diff against an older
 * cached copy instead of the whole file. TryToDownloadDiff picks a cached version folder that has
 * diff data toward the package's current version and a copy of the file. DownloadDiffFile then
 * fetches the diff into a fresh temp folder, and ApplyAndVerifyDiff rebuilds the file there. A
 * false result from any step tells the caller to download the full file instead. On success the
 * result goes out through the completion callback before the temp folder is deleted. Progress
 * reports 0 to 50 during download, 75 before applying and 100 at the end.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using Ionic.Zip;
using Newtonsoft.Json;
using Ixnevia.ExtensionsUpdate.Models;
using OpenMcdf;
using IxneVia.BL.Interfaces;
using IxneVia.Client.CommonUtils;
using IxneVia.Client.CommonUtils.Logging;
using IxneVia.Client.CommonUtils.SharedFramework;
using IxneVia.Client.CommonUtils.Utils;

namespace Ixnevia.ExtensionsUpdate.Helpers
{
	internal class PackageDiffDownloader
	{
		public PackageDiffDownloader(PackageFileInfo info,
			string targetCacheFilePath,
			PackageDownloadHelper.OnFileProgressDelegate progressCB,
			PackageDownloadHelper.OnFileCompleteDelegate completeCB,
			IIxneviaTrackingService trackingService)
		{
			this._info = info;
			this._targetCacheFilePath = targetCacheFilePath;
			this._progressCB = progressCB;
			this._completeCB = completeCB;
			this._trackingService = trackingService;
		}

		/// <summary>
		/// Returns true only when a diff was downloaded and applied. Cached copies live under
		/// cacheFolder/PackageID/&lt;version&gt;/FileName. VersionsDiffs is keyed first by the
		/// target version string and then by the cached source version.
		/// </summary>
		public async Task<bool> TryToDownloadDiff(string cacheFolder)
		{
			string packageCachePath = string.Empty;
			try
			{
				#region Parameter Validation
				// Without the diff helper no diff can be applied, so the caller gets false and
				// downloads in full.
				if (!CourgetteDiffHelper.IsValid)
				{
					_logger.LogWarning("Cannot fing courgette helper");
					return false;
				}
				packageCachePath = Path.Combine(cacheFolder, this._info.ContainingPackage.PackageID);
				if (!Directory.Exists(packageCachePath))
				{
					_logger.LogWarning(string.Format("No package |{0}| cache folder", this._info.ContainingPackage.PackageID));
					return false;
				}
				var subFolders = Directory.EnumerateDirectories(packageCachePath);

				string targetVersion = this._info.ContainingPackage.PackageVersion.ToString();
				PackageVersionsDiffInfo versionDiffData = null;
				this._info.VersionsDiffs.TryGetValue(targetVersion, out versionDiffData);
				if (versionDiffData == null)
				{
					_logger.LogWarning("No diff info found for package |" + targetVersion + "|");
					return false;
				}
				#endregion

				// Folders are tried in enumeration order. The first one that passes the checks
				// below ends the loop with its result, so a failed diff is not retried against
				// another cached version.
				foreach (string opkFolderPath in subFolders)
				{
					#region Validate OPK
					string opkVersion = null;
					PackageDiffInfo packageDiffInfo = null;
					string existingOPK = null;
					// An error while inspecting one folder only skips that folder.
					try
					{
						opkVersion = new DirectoryInfo(opkFolderPath).Name;
						if (!versionDiffData.TryGetValue(opkVersion, out packageDiffInfo))
						{
							continue; // no diff data to apply
						}
						if (packageDiffInfo == null)
						{
							continue;
						}
						existingOPK = Path.Combine(opkFolderPath, this._info.FileName);
						if (!File.Exists(existingOPK))
						{
							continue; // no opk to apply diff
						}
					}
					catch
					{
						continue;
					}
					#endregion
					bool diffSuccess = await this.DownloadDiffFile(existingOPK, opkVersion, packageDiffInfo);
					if (!diffSuccess)
					{
						_logger.LogWarning("Fail to download and apply diff, download full version");
					}
					return diffSuccess;
				}
			}
			catch(Exception e)
			{
				_logger.LogWarningEx("error while download diff version: " + packageCachePath + ". download full version", e);
			}
			// Reached both when no folder qualified and after an exception in the loop; either way
			// the result is false.
			_logger.LogInfo(string.Format("Cant find cached OPK |{0}| for diff ", this._info.ContainingPackage.PackageID));
			return false;
		}

		private async Task<bool> DownloadDiffFile(string existingOPK, string fromVersion, PackageDiffInfo diffData)
		{
			if (LogHelper.LogVerboseEnabled)
			{
				_logger.LogVerbose("Start download delta diff [{0}] for: {1}", diffData.Url, this._info.DownloadUrl, null);
			}
			string diffFileName = string.Empty;
			try
			{
				// Names the temp file after the last segment of the diff URL. If the URL can't be
				// parsed, the name is built from both versions, e.g. '1.2_to_1.3.diff.7z', keeping
				// the .7z extension that later triggers extraction.
				diffFileName = Path.GetFileName(new Uri(diffData.Url).LocalPath);
			}
			catch
			{
				diffFileName = string.Format("{0}_to_{1}.diff.7z", fromVersion, this._info.ContainingPackage.PackageVersion);
			}
			string tempFolder = HelperCommonConfiguration.GenerateTempFolder(null, this._info.ContainingPackage.PackageID + "_diff", true);
			string downloadTempPath = Path.Combine(tempFolder, diffFileName);
			try
			{
				DownloadProgressChangedEventHandler localProgressHandler;
				AsyncCompletedEventHandler localCompletedHandler;
				bool downloaded = false;
				using (WebClient client = new WebClient())
				{
					// Assigned null first so the handler below can capture itself and unsubscribe;
					// a variable that is only declared can't be used inside the lambda.
					localCompletedHandler = null;
					localProgressHandler = delegate (object sender, DownloadProgressChangedEventArgs e)
					{
						// The download fills the first half of the bar: 60% downloaded is reported
						// as 30.
						this.UpdateProgress((int)(e.ProgressPercentage * 0.5));
					};
					localCompletedHandler = delegate (object sender, AsyncCompletedEventArgs e)
					{
						// Only a completion that was neither cancelled nor errored counts as
						// downloaded.
						downloaded = (!e.Cancelled && e.Error == null);
						client.DownloadFileCompleted -= localCompletedHandler;
						client.DownloadProgressChanged -= localProgressHandler;
					};
					client.DownloadFileCompleted += localCompletedHandler;
					client.DownloadProgressChanged += localProgressHandler;
					await client.DownloadFileTaskAsync(diffData.Url, downloadTempPath);
				}
				if (!downloaded)
				{
					this.ReportDiffError(ErrorCode.DownloadDiffFailure);
					return false;
				}
				// Runs inside the try, so the temp folder still exists while the diff is applied
				// and the completion callback runs; the finally removes it afterwards.
				return this.ApplyAndVerifyDiff(existingOPK, tempFolder, downloadTempPath, diffData);
			}
			catch (Exception ex)
			{
				this.ReportDiffError(ErrorCode.DownloadException);
				_logger.LogErrorEx("Download file error:" + diffData.Url, ex);
			}
			finally
			{
				// Cleanup runs on every exit path. If the plain recursive delete throws or leaves
				// the folder behind, the forced delete is tried.
				try
				{
					Directory.Delete(tempFolder, true);
				}
				catch
				{
				}
				finally
				{
					if (Directory.Exists(tempFolder))
					{
						FilesHelper.ForceDeleteDirectory(tempFolder, true, false);
					}
				}
			}
			return false;
		}

		/// <summary>
		/// Works entirely in tempFolder. It checks the diff's MD5 and unpacks the diff if it is
		/// compressed. It then turns the cached zip into an uncompressed compound file, applies the
		/// diff to that file, and packs the result back into a zip named app.opk.
		/// </summary>
		private bool ApplyAndVerifyDiff(string existingOPK, string tempFolder, string downloadedFile, PackageDiffInfo diffData)
		{
			try
			{
				this.UpdateProgress(75);
				if (!ValidateDiff(downloadedFile, diffData.Md5))
				{
					this.ReportDiffError(ErrorCode.DiffFileValidationError);
					return false;
				}
				FileInfo diffFileInfo = new FileInfo(downloadedFile);
				string diffUnZippedFile = string.Empty;
				// The extension test is case-sensitive, so a file ending in '.7Z' is used as an
				// uncompressed diff.
				if (diffFileInfo.Extension == ".7z" || diffFileInfo.Extension == ".zip")
				{
					if (!this.ExtractDiff(downloadedFile, ref diffUnZippedFile))
					{
						this.ReportDiffError(ErrorCode.DiffFileExtractError);
						return false;
					}
				}
				else
				{
					diffUnZippedFile = downloadedFile;
					_logger.LogWarning("skip extracting diff file '" + diffFileInfo.Name + "', file was not compressed");
				}
				string unCompressOPK;
				if (!this.StoreExistingOPKAsUnCompressed(existingOPK, tempFolder, out unCompressOPK))
				{
					this.ReportDiffError(ErrorCode.DiffFileInvalidUncompressedOPKError);
					return false;
				}
				string outputFile = Path.Combine(tempFolder, "uncompressed_newapp.pkg");
				if (!this.ApplyDiff(unCompressOPK, diffUnZippedFile, outputFile))
				{
					this.ReportDiffError(ErrorCode.ApplyDiffFailure);
					return false;
				}
				string finalOPKFile = Path.Combine(tempFolder, "app.opk");
				if (!this.CreateNewOPKFromUnCompressed(outputFile, finalOPKFile, tempFolder))
				{
					this.ReportDiffError(ErrorCode.CreateOPKFromPackageFailure);
					return false;
				}
				this.UpdateProgress(100);
				_logger.LogInfo("successfully created file '" + finalOPKFile + "' from diff target: " + this._targetCacheFilePath);
				// finalOPKFile lies in the temp folder that DownloadDiffFile deletes after this
				// returns. The callback must therefore take the file before it returns.
				this._completeCB(this._info, this._targetCacheFilePath, this._info.DownloadUrl, finalOPKFile, new AsyncCompletedEventArgs(null, false, null));
				return true;
			}
			catch (Exception e)
			{
				this.ReportDiffError(ErrorCode.ApplyDiffException);
				_logger.LogErrorEx("Apply package diff error: " + this._info.ContainingPackage.PackageID, e);
			}
			return false;
		}

		private bool ApplyDiff(string existingOPK, string unpackDiffFile, string outputFile)
		{
			try
			{
				// The package's expected MD5 is passed to the helper along with the input and
				// output paths.
				CourgetteDiffHelper.ApplyDiffParams param = new CourgetteDiffHelper.ApplyDiffParams
				{
					OutputFileMD5 = this._info.MD5
				};
				if (!CourgetteDiffHelper.ApplyDiff(existingOPK, unpackDiffFile, outputFile, param))
				{
					return false;
				}
				// A true result from the helper is not enough on its own; the output file must
				// also exist.
				if (!File.Exists(outputFile))
				{
					_logger.LogError("Apply diff output file error");
					return false;
				}
				return true;
			}
			catch (Exception e)
			{
				_logger.LogErrorEx(string.Format("Apply diff error [{0}, {1}]", existingOPK, unpackDiffFile), e);
			}
			return false;
		}

		private bool CreateNewOPKFromUnCompressed(string unCompressOPK, string finalOPKFile, string tempFolder)
		{
			try
			{
				// Content goes into a new subfolder of tempFolder, so it is removed along with the
				// temp folder.
				string opkContentTempFolder = HelperCommonConfiguration.GenerateTempFolder(tempFolder, null, false);
				OpenMcdf.Utils.ExtractCompoundFileToDirectory(unCompressOPK, opkContentTempFolder, false);
				FilesHelper.PackZip(finalOPKFile, opkContentTempFolder, true);
				if (!File.Exists(finalOPKFile))
				{
					_logger.LogError(string.Format("Fail creating opk [{0}] file from package [{1} -{2}]", finalOPKFile, this._info.ContainingPackage.PackageID, this._info.ContainingPackage.PackageVersion));
					return false;
				}
				return true;
			}
			catch (Exception e)
			{
				_logger.LogErrorEx("Fail to create OPK from uncompressed file:" + this._info.ContainingPackage.PackageID, e);
			}
			return false;
		}

		/// <summary>
		/// Returns true only if the file opens as a zip archive; the archive is closed straight
		/// away.
		/// </summary>
		private bool ValidateOPKFromDiff(string outputFile)
		{
			try
			{
				using (new ZipFile(outputFile))
				{
				}
			}
			catch
			{
				return false;
			}
			return true;
		}

		private bool StoreExistingOPKAsUnCompressed(string existingOPK, string tempFolder, out string unCompressedOPKPackage)
		{
			unCompressedOPKPackage = null;
			try
			{
				string opkContentFolder = HelperCommonConfiguration.GenerateTempFolder(tempFolder, null, false);
				FilesHelper.UnpackZip(existingOPK, opkContentFolder, false);
				// Uses a fixed name inside tempFolder. Any leftover file with that name is deleted
				// first, and a failed delete is ignored.
				unCompressedOPKPackage = Path.Combine(tempFolder, "app_uncompress.pkg");
				try
				{
					File.Delete(unCompressedOPKPackage);
				}
				catch
				{
				}
				OpenMcdf.Utils.CreateCompoundFileForDirectory(opkContentFolder, unCompressedOPKPackage, true);
				if (!File.Exists(unCompressedOPKPackage))
				{
					_logger.LogError("fail to create uncompressed package");
					return false;
				}
				return true;
			}
			catch (Exception e)
			{
				_logger.LogErrorEx("Diff apply: existing uncompressed OPK error", e);
			}
			return false;
		}

		private bool ExtractDiff(string zippedDiffFilePath, ref string unZippedDiff)
		{
			try
			{
				// Derives the expected extracted name by dropping the last extension.
				// 'a_to_b.diff.7z' becomes 'a_to_b.diff.' and then 'a_to_b.diff' once the trailing
				// dot is removed. The archive is extracted next to itself and must contain a file
				// with exactly that name.
				unZippedDiff = Path.ChangeExtension(zippedDiffFilePath, "");
				unZippedDiff = unZippedDiff.Remove(unZippedDiff.Length - 1);
				string temp = Path.GetDirectoryName(zippedDiffFilePath);
				Nsis7zRemote.Extract(zippedDiffFilePath, temp);
				if (!File.Exists(unZippedDiff))
				{
					_logger.LogWarning("fail to extract diff file  (expected file not found): " + unZippedDiff);
					return false;
				}
			}
			catch (Exception e)
			{
				_logger.LogErrorEx("Error extracting package diff file", e);
				return false;
			}
			return true;
		}

		private void UpdateProgress(int progressPercentage)
		{
			// Progress is always reported against DownloadUrl, the same URL the completion
			// callback receives.
			this._progressCB(this._info, this._info.DownloadUrl, new ProgressChangedEventArgs(progressPercentage, null));
		}

		private void ReportDiffError(ErrorCode errorCode)
		{
		}

		private static bool ValidateDiff(string diffFilePath, string md5)
		{
			// A null or empty expected hash skips the check; otherwise the file's MD5 must match,
			// ignoring case.
			if (string.IsNullOrEmpty(md5))
			{
				return true;
			}
			string hashFromFile = FilesHelper.GetMD5HashFromFile(diffFilePath);
			if (md5.Equals(hashFromFile, StringComparison.InvariantCultureIgnoreCase))
			{
				return true;
			}
			_logger.LogError(string.Format("diff file error, invalid checksum {0} [{1}]", hashFromFile, md5));
			return false;
		}

		private static readonly ILogger _logger = LogHelper.GetLogger(false);

		private IIxneviaTrackingService _trackingService;


		private readonly PackageFileInfo _info;

		private readonly string _targetCacheFilePath;

		private readonly PackageDownloadHelper.OnFileProgressDelegate _progressCB;

		private readonly PackageDownloadHelper.OnFileCompleteDelegate _completeCB;

		/// <summary>
		/// Identifies the failed step that is passed to ReportDiffError.
		/// </summary>
		private enum ErrorCode
		{
			DownloadException,
			DownloadDiffFailure,
			DiffFileValidationError,
			DiffFileExtractError,
			DiffFileInvalidUncompressedOPKError,
			ApplyDiffFailure,
			CreateOPKFromPackageFailure,
			ExtractOPKFromDiffFailure,
			ApplyDiffException
		}
	}
}
