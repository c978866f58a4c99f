using UnityEngine;

using System;
using System.IO;
using System.Collections.Generic;
using Steamworks;

namespace TelmeTra
{
	/// <summary>
	/// Steam-backed save manager. Save data goes to Steam Cloud when the account and the app both
	/// allow it, and otherwise to Steam's local remote-storage file. Plain path saves go through
	/// the persistent-data folder.
	/// </summary>
	public class SteamSaveGameManager : SaveGameManager
	{
		/// <summary>
		/// Kept as fields so the CallResult objects stay referenced until Steam fires their
		/// callbacks. A new save or load replaces the previous handle.
		/// </summary>
		private CallResult<RemoteStorageFileWriteAsyncComplete_t> write  = null;
		private CallResult<RemoteStorageFileReadAsyncComplete_t>  read   = null;

		/// <summary>
		/// Reused path buffers, so translating a path doesn't allocate new strings each call.
		/// </summary>
		private BishopString bufferInput  = null;
		private BishopString bufferResult = null;

		/// <summary>
		/// Held on the instance because the async write callback and the local fallback both read
		/// them after PushSavedData returns.
		/// </summary>
		private string saveFile;
		private byte[] saveData;

		private string loadFile;

		protected override void Initialize(Action<bool> onResult)
		{
			bufferInput  = new BishopString(128);
			bufferResult = new BishopString(128);

			// Success here depends only on whether the Steam API came up.
			onResult?.SafeInvoke(SteamManager.Initialized);
		}

		protected override bool CanSave_Internal(CrossPlatformUser user)
		{
			// On Steam, I don't know where to check for this :/
			return true;
		}

		protected override bool CanLoad_Internal(CrossPlatformUser user)
		{
			// On Steam, I don't know where to check for this :/
			return true;
		}

		/// <summary>
		/// The callback fires exactly once per push. It comes from the async write callback when
		/// the cloud write is queued, and otherwise synchronously through the local fallback.
		/// </summary>
		protected override void PushSavedData(CrossPlatformUser user, SaveGameManager.Buffer buffer, MemoryStream mem, Action<ESaveResult, ECloudSyncSaveResult> onResult)
		{
			// Upload the target save file
			this.saveFile = buffer.name + FILE_EXTENSION;
			// The bytes are copied out of the stream, so the caller may reuse or dispose mem once
			// this returns.
			this.saveData = mem.ToArray();

			// Both checks must pass. The user may turn cloud off for their account as a whole or
			// for this app alone.
			if(SteamRemoteStorage.IsCloudEnabledForAccount() && SteamRemoteStorage.IsCloudEnabledForApp())
			{
				var hWrite = SteamRemoteStorage.FileWriteAsync(saveFile, saveData, (uint)saveData.Length);
				// An invalid handle means Steam refused to queue the write, so the code drops to
				// the local write below.
				if(hWrite != SteamAPICall_t.Invalid)
				{
					write = CallResult<RemoteStorageFileWriteAsyncComplete_t>.Create((writeResult, writeIOFailure) => {
						ESaveResult saveResult;
						ECloudSyncSaveResult syncResult;

						// The write result is mapped to the game's own enums. An IO failure
						// downgrades a Success to FileCorrupted.
						SolveResult(writeResult.m_eResult, writeIOFailure, out saveResult, out syncResult);

						// Fall back to local save file if Steam didn't solve it perfectly... :/
						if(saveResult == ESaveResult.Success && syncResult == ECloudSyncSaveResult.Success) // Assume bad result means the save file wasn't saved!
							onResult?.SafeInvoke(saveResult, syncResult);
						else
							AttemptToSaveLocalFile(saveResult, syncResult, onResult);
					});
					// Set is called after the handler is built, so the callback is wired before
					// Steam can complete the call.
					write?.Set(hWrite);
					return;
				}
				else
				{
					// Continue onto writing a local file...
				}
			}
			else
			{
				// Continue onto writing a local file...
			}

			// This is reached when cloud is off or the async write couldn't start. Save starts as
			// Success and sync as NotAllowed, so the local write alone decides the save result.
			AttemptToSaveLocalFile(ESaveResult.Success, ECloudSyncSaveResult.NotAllowed, onResult);
		}

		/// <summary>
		/// A successful local write always reports Success. A failed one keeps any earlier error,
		/// and a prior Success turns into AccessDenied. The sync result passes through unchanged.
		/// </summary>
		private void AttemptToSaveLocalFile(ESaveResult saveResult, ECloudSyncSaveResult syncResult, Action<ESaveResult, ECloudSyncSaveResult> onResult)
		{
			// Write the file like this as a fallback!
			// From: https://partner.steamgames.com/doc/features/cloud
			if(SteamRemoteStorage.FileWrite(saveFile, saveData, saveData.Length))
				saveResult = ESaveResult.Success;
			else if(saveResult == ESaveResult.Success)
				saveResult = ESaveResult.AccessDenied;
			onResult?.SafeInvoke(saveResult, syncResult);
		}

		/// <summary>
		/// Mirrors PushSavedData. The callback fires once, from the async read callback or from the
		/// local fallback.
		/// </summary>
		protected override void FetchSavedData(CrossPlatformUser user, SaveGameManager.Buffer buffer, Action<ELoadResult, ECloudSyncLoadResult, byte[]> onResult)
		{
			// Download the target save file
			loadFile = buffer.name + FILE_EXTENSION;

			if(SteamRemoteStorage.IsCloudEnabledForAccount() && SteamRemoteStorage.IsCloudEnabledForApp())
			{
				// Reads the whole file from offset 0. A missing file gives size 0, and Steam then
				// reports the failure in the callback.
				var hRead = SteamRemoteStorage.FileReadAsync(loadFile, 0, (uint)SteamRemoteStorage.GetFileSize(loadFile));
				if(hRead != SteamAPICall_t.Invalid)
				{
					read = CallResult<RemoteStorageFileReadAsyncComplete_t>.Create((readResult, readIOFailure) => {
						ELoadResult loadResult;
						ECloudSyncLoadResult syncResult;

						// Unlike saving, an IO failure here only marks sync as Failed, so the
						// local read still runs.
						SolveResult(readResult.m_eResult, readIOFailure, out loadResult, out syncResult);

						// Fall back to local save file if Steam didn't solve it perfectly... :/
						if(loadResult == ELoadResult.Success && syncResult == ECloudSyncLoadResult.Success)
						{
							// m_cubRead is the byte count Steam actually read, so the buffer is
							// sized to that count and not to the requested size.
							byte[] loadData = new byte[readResult.m_cubRead];

							// This copies the data out of Steam's async buffer. If the copy fails,
							// the code falls through to the local read.
							if(SteamRemoteStorage.FileReadAsyncComplete(readResult.m_hFileReadAsync, loadData, readResult.m_cubRead))
							{
								onResult?.SafeInvoke(loadResult, syncResult, loadData);
								return;
							}
						}
						else
						{
							// Continue onto trying to read a local file...
						}

						// Passing the cloud results along lets an earlier error survive if the
						// local read also fails.
						AttemptToLoadLocalFile(loadResult, syncResult, onResult);
					});
					read?.Set(hRead);
					return;
				}
				else
				{
					// Continue onto trying to read a local file...
				}
			}
			else
			{
				// Continue onto trying to read a local file...
			}

			// When the cloud is unavailable, load starts as Success and sync as NotAllowed, so
			// only the local read decides the outcome.
			AttemptToLoadLocalFile(ELoadResult.Success, ECloudSyncLoadResult.NotAllowed, onResult);
		}

		/// <summary>
		/// A full read always yields Success. A short read or a missing file keeps any earlier
		/// error, and otherwise becomes FileCorrupted or FileNotFound. On a missing file, data is
		/// null.
		/// </summary>
		private void AttemptToLoadLocalFile(ELoadResult loadResult, ECloudSyncLoadResult syncResult, Action<ELoadResult, ECloudSyncLoadResult, byte[]> onResult)
		{
			// Read the file like this as a fallback!
			// From: https://partner.steamgames.com/doc/features/cloud
			byte[] loadData;
			int loadBytes;

			int size = SteamRemoteStorage.GetFileSize(loadFile);
			// A size of 0 is treated as absent, so an empty save file is reported as not found.
			if(size > 0)
			{
				loadData = new byte[size];
				loadBytes = SteamRemoteStorage.FileRead(loadFile, loadData, size);

				// A partial read counts as corruption, not success.
				if(loadBytes == size)
					loadResult = ELoadResult.Success;
				else if(loadResult == ELoadResult.Success)
					loadResult = ELoadResult.FileCorrupted;
			}
			else
			{
				loadData  = null;
				loadBytes = 0;

				if(loadResult == ELoadResult.Success)
					loadResult = ELoadResult.FileNotFound;
			}

			onResult?.SafeInvoke(loadResult, syncResult, loadData);
		}

		/// <summary>
		/// Maps a Steam write EResult onto the save and sync enums. Results marked cloud-only
		/// (disabled, unreachable, quota) keep the save as Success, so the local fallback is not
		/// forced to report an error.
		/// </summary>
		private void SolveResult(EResult result, bool isIOFailure, out ESaveResult saveResult, out ECloudSyncSaveResult syncResult)
		{
			// Translate Steam save result into our own!
			// From: https://partner.steamgames.com/doc/api/steam_api#EResult

			switch(result)
			{
				// Write Success...
				case EResult.k_EResultOK:              // The request was successful
				case EResult.k_EResultAdministratorOK:
					saveResult = ESaveResult.Success;
					syncResult = ECloudSyncSaveResult.Success;
					break;

				// Out of Space...
				case EResult.k_EResultDiskFull: // Disk / Cloud space was full!
					// Full disk or cloud space is treated as a real save failure.
					saveResult = ESaveResult.OutOfSpace;
					syncResult = ECloudSyncSaveResult.NotAllowed;
					break;

				// Invalid User...
				case EResult.k_EResultBanned:        // The steam account is banned!
				case EResult.k_EResultInvalidSteamID:
				case EResult.k_EResultNotLoggedOn:   // Account isn't logged into Steam!
				case EResult.k_EResultSuspended:
				case EResult.k_EResultIPBanned:
					saveResult = ESaveResult.InvalidUser;
					syncResult = ECloudSyncSaveResult.NotAllowed;
					break;

				// Cloud Disabled...
				case EResult.k_EResultRevoked:
				case EResult.k_EResultServiceReadOnly:
				case EResult.k_EResultParentalControlRestricted:
				case EResult.k_EResultRestrictedDevice:
					// The cloud is off or restricted, but the save itself may still succeed
					// locally.
					saveResult = ESaveResult.Success;
					syncResult = ECloudSyncSaveResult.NotAllowed;
					break;

				// Cloud Failure...
				case EResult.k_EResultNoConnection:       // No connection to Steam!
				case EResult.k_EResultTimeout:
				case EResult.k_EResultServiceUnavailable: // Relevant Steam service is busy, plz try again...
				case EResult.k_EResultExpired:
				case EResult.k_EResultConnectFailed:
				case EResult.k_EResultRemoteDisconnect:
				case EResult.k_EResultRemoteCallFailed:
				case EResult.k_EResultRemoteFileConflict:
				case EResult.k_EResultBadResponse:
					// These are transient network or service problems. Only the sync is marked as
					// failed.
					saveResult = ESaveResult.Success;
					syncResult = ECloudSyncSaveResult.Failed;
					break;

				// Cloud Quota Reached...
				case EResult.k_EResultRateLimitExceeded:
				case EResult.k_EResultAccountLimitExceeded:
				case EResult.k_EResultAccountActivityLimitExceeded:
					saveResult = ESaveResult.Success;
					syncResult = ECloudSyncSaveResult.StorageFull;
					break;

				// Bad Data...
				case EResult.k_EResultIOFailure:      // Disk IO failure!
				case EResult.k_EResultDataCorruption:
				case EResult.k_EResultValueOutOfRange:
					saveResult = ESaveResult.FileCorrupted;
					syncResult = ECloudSyncSaveResult.NotAllowed;
					break;

				// Access denied...
				case EResult.k_EResultFail:            // Unknown error.
				case EResult.k_EResultAccessDenied:
				case EResult.k_EResultUnexpectedError:
				// Any unlisted result lands here as AccessDenied.
				default:
					saveResult = ESaveResult.AccessDenied;
					syncResult = ECloudSyncSaveResult.NotAllowed;
					break;
			}

			// Override result in case of IO Failure...
			if(saveResult == ESaveResult.Success && isIOFailure)
			{
				// An IO failure overrides only a Success. Other errors already carry their own
				// meaning.
				saveResult = ESaveResult.FileCorrupted;
				syncResult = ECloudSyncSaveResult.NotAllowed;
			}
		}

		/// <summary>
		/// Maps a Steam read EResult onto the load and sync enums. Here AccessDenied counts as a
		/// cloud failure, and unknown codes count as corrupted data.
		/// </summary>
		private void SolveResult(EResult result, bool isIOFailure, out ELoadResult loadResult, out ECloudSyncLoadResult syncResult)
		{
			switch(result)
			{
				// Load Success...
				case EResult.k_EResultOK:              // The request was successful
				case EResult.k_EResultAdministratorOK:
					loadResult = ELoadResult.Success;
					syncResult = ECloudSyncLoadResult.Success;
					break;

				// Invalid User...
				case EResult.k_EResultBanned:        // The steam account is banned!
				case EResult.k_EResultInvalidSteamID:
				case EResult.k_EResultNotLoggedOn:   // Account isn't logged into Steam!
				case EResult.k_EResultSuspended:
				case EResult.k_EResultIPBanned:
					loadResult = ELoadResult.InvalidUser;
					syncResult = ECloudSyncLoadResult.NotAllowed;
					break;

				// Cloud Disabled...
				case EResult.k_EResultRevoked:
				case EResult.k_EResultServiceReadOnly:
				case EResult.k_EResultParentalControlRestricted:
				case EResult.k_EResultRestrictedDevice:
					// With cloud disabled the load can't be served from the cloud, so it is
					// reported as AccessDenied and the local file decides.
					loadResult = ELoadResult.AccessDenied;
					syncResult = ECloudSyncLoadResult.NotAllowed;
					break;

				// Cloud Failure...
				case EResult.k_EResultNoConnection:       // No connection to Steam!
				case EResult.k_EResultAccessDenied:
				case EResult.k_EResultTimeout:
				case EResult.k_EResultServiceUnavailable: // Relevant Steam service is busy, plz try again...
				case EResult.k_EResultExpired:
				case EResult.k_EResultConnectFailed:
				case EResult.k_EResultRemoteDisconnect:
				case EResult.k_EResultRemoteCallFailed:
				case EResult.k_EResultRemoteFileConflict:
				case EResult.k_EResultBadResponse:
					loadResult = ELoadResult.AccessDenied;
					syncResult = ECloudSyncLoadResult.Failed;
					break;

				// File Missing...
				case EResult.k_EResultFileNotFound:
					// BufferNotFound tells the caller the cloud simply had no such file.
					loadResult = ELoadResult.FileNotFound;
					syncResult = ECloudSyncLoadResult.BufferNotFound;
					break;

				// Bad Data...
				case EResult.k_EResultFail:
				case EResult.k_EResultIOFailure:
				case EResult.k_EResultDataCorruption:
				case EResult.k_EResultValueOutOfRange:
				case EResult.k_EResultUnexpectedError:
				// Any unlisted result is treated as corrupted data.
				default:
					loadResult = ELoadResult.FileCorrupted;
					syncResult = ECloudSyncLoadResult.Failed;
					break;
			}

			// Override result in case of IO Failure...
			if(syncResult == ECloudSyncLoadResult.Success && isIOFailure)
			{
				// Only the sync result is downgraded. loadResult stays Success, so the local
				// fallback may still succeed.
				syncResult = ECloudSyncLoadResult.Failed;
			}
		}

		/// <summary>
		/// Writes data to a path resolved under persistent data. It writes a temp file first, then
		/// replaces the target.
		/// </summary>
		protected override void SaveFile(string path, byte[] data, Action<ESaveResult> onResult)
		{
			// Translate the path...
			bufferInput.Recycle(path);
			// If the path can't be resolved under persistent data, the save fails before any disk
			// access.
			if(!AppendToPersistentData(bufferInput, ref bufferResult))
			{
				onResult?.SafeInvoke(ESaveResult.AccessDenied);
				return;
			}
			path = bufferResult.ToString();

			// Ensure the path isn't null and the folder exists...
			int folder = path.LastIndexOfAny(POSSIBLE_PATH_SEPARATORS);
			// The path needs a separator after index 0. A bare file name or a path starting at a
			// root separator gives BadBufferData.
			if(folder <= 0)
			{
				onResult?.SafeInvoke(ESaveResult.BadBufferData);
				return;
			}

			try
			{
				// Ensure all folders exist...
				string folderPath = path.Substring(0, folder);
				if(!Directory.Exists(folderPath))
				{
					Directory.CreateDirectory(folderPath);
				}

				// Save to a temp file (to prevent corruption)...
				string tempPath = folderPath + "\\tmp.dat";
				// Writing fully to the temp file before touching the target means a failed write
				// leaves the old save in place.
				File.WriteAllBytes(tempPath, data);

				// Override the target file with the temp file...
				if(File.Exists(path))
				{
					// File.Move won't overwrite an existing file, so the target must be deleted
					// first.
					File.Delete(path);
				}
				File.Move(tempPath, path);

				// Success!
				onResult?.SafeInvoke(ESaveResult.Success);
			}
			catch(Exception e)
			{
				// Exceptions about paths or permissions map to AccessDenied, and out-of-memory
				// maps to OutOfSpace. Anything else, including IOException, maps to FileCorrupted.
				var result = e switch {
					DirectoryNotFoundException or
					DriveNotFoundException or
					FileNotFoundException or
					PathTooLongException or
					NotSupportedException or
					ArgumentException or
					System.Security.SecurityException => ESaveResult.AccessDenied,

					OutOfMemoryException => ESaveResult.OutOfSpace,
					_ => ESaveResult.FileCorrupted
				};

				onResult?.SafeInvoke(result);
			}
		}

		protected override void LoadFile(string path, Action<ELoadResult, byte[]> onResult)
		{
			// Translate the path...
			bufferInput.Recycle(path);
			if(!AppendToPersistentData(bufferInput, ref bufferResult))
			{
				onResult?.SafeInvoke(ELoadResult.AccessDenied, null);
				return;
			}
			path = bufferResult.ToString();

			// Load the file via the new path...
			try
			{
				// ReadAllBytes throws for a missing file, which the catch maps to FileNotFound.
				byte[] data = File.ReadAllBytes(path);

				if(!File.Exists(path))
					throw new FileNotFoundException($"Couldn't find file at path {path}.");

				onResult?.SafeInvoke(ELoadResult.Success, data);
			}
			catch(Exception e)
			{
				// On any failure the data passed back is null.
				var result = e switch {
					DirectoryNotFoundException or
					DriveNotFoundException or
					FileNotFoundException or
					PathTooLongException or
					NotSupportedException or
					ArgumentException => ELoadResult.FileNotFound,

					UnauthorizedAccessException or
					System.Security.SecurityException => ELoadResult.AccessDenied,

					_ => ELoadResult.FileCorrupted
				};

				onResult?.SafeInvoke(result, null);
			}
		}

		protected override bool FileDoesExist(string path)
		{
			// Translate the path...
			bufferInput.Recycle(path);
			if(!AppendToPersistentData(bufferInput, ref bufferResult))
			{
				return false;
			}

			// Check if that file exists...
			return File.Exists(bufferResult.ToString());
		}

		/// <summary>
		/// Files are appended to the caller's list without clearing it. With a null pattern, only
		/// the top folder is searched and option is ignored.
		/// </summary>
		protected override bool ListFiles(string folder, ref List<string> files, string pattern, SearchOption option)
		{
			// If the directoy doesn't exist, just quit out!
			if(!Directory.Exists(folder)) { return false; }

			try
			{
				// Any enumeration error returns false. Files already in the list stay.
				var filesList = pattern != null ? Directory.GetFiles(folder, pattern, option) : Directory.GetFiles(folder);
				files.AddRange(filesList);
				return true;
			}
			catch(Exception) { return false; }
		}
	}
}
