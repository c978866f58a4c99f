/*
 * Stores save data as files on the local disk and reports every outcome through a callback. Whole
 * save buffers go into one folder, built once from the user's application data folder or set by
 * the caller. SaveFile, LoadFile and FileDoesExist first translate their path through
 * AppendToPersistentData into the shared bufferResult. Each write goes to a temporary file that
 * then replaces the target, and file-system exceptions are caught and turned into result codes
 * instead of being thrown. The cloud result passed back is always NotAllowed.
 */
using UnityEngine;

using System;
using System.IO;
using System.Collections.Generic;

namespace TelmeTra
{
	public class LocalSaveGameManager : SaveGameManager
	{
		/// <summary>
		/// Cached root folder: it is built on the first read of defaultSaveDirectory and reused
		/// until the setter replaces or clears it.
		/// </summary>
		private static BishopString s_DefaultPath = null;

		public static string defaultSaveDirectory
		{
			get
			{
				if(s_DefaultPath == null)
				{
					s_DefaultPath = new BishopString(System.Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData));
					s_DefaultPath.TrimEnd(POSSIBLE_PATH_SEPARATORS);
					s_DefaultPath.Append("\\");
					s_DefaultPath += "TelmeTra\\LightFall\\";
				}
				return s_DefaultPath.ToString();
			}
			// Another folder for the saves (the start's persistent data folder); null goes back to the default.
			set
			{
				// Trailing separator characters are trimmed and exactly one platform separator is
				// added, so names appended later, such as buffer.name plus FILE_EXTENSION, land
				// inside the folder; null clears the cache so the next read rebuilds the default.
				s_DefaultPath = value == null ? null : new BishopString(value.TrimEnd(POSSIBLE_PATH_SEPARATORS) + Path.DirectorySeparatorChar);
			}
		}

		/// <summary>
		/// These scratch buffers are reused by every path translation, so each method takes its
		/// string from bufferResult before another translation overwrites it.
		/// </summary>
		private BishopString bufferInput  = null;
		private BishopString bufferResult = null;

		/// <summary>
		/// Must run before SaveFile, LoadFile or FileDoesExist, because they use the buffers it
		/// creates; it reports success unconditionally.
		/// </summary>
		protected override void Initialize(Action<bool> result)
		{
			bufferInput  = new BishopString(128);
			bufferResult = new BishopString(128);

			result?.SafeInvoke(true);
		}

		/// <summary>
		/// No per-user check is made, so saving is always allowed.
		/// </summary>
		protected override bool CanSave_Internal(CrossPlatformUser user)
		{
			return true;
		}

		protected override bool CanLoad_Internal(CrossPlatformUser user)
		{
			return true;
		}

		protected override void PushSavedData(CrossPlatformUser user, SaveGameManager.Buffer buffer, MemoryStream mem, Action<ESaveResult, ECloudSyncSaveResult> result)
		{
			// Writing the whole stream to a temporary file first means a failed write leaves the
			// previous save in place until the final move.
			try
			{
				// Create a folder for our AppData (if it doesn't exist)...
				string defaultSaveDir = defaultSaveDirectory;

				// Designate paths to...
				string saveFilePath = defaultSaveDir + buffer.name + FILE_EXTENSION;
				string tempFilePath = defaultSaveDir + TMP_FILE;

				// Ensure all folders exist...
				if(!Directory.Exists(defaultSaveDir))
				{
					Directory.CreateDirectory(defaultSaveDir);
				}

				// Save to a temp file (to prevent corruption)...
				File.WriteAllBytes(tempFilePath, mem.ToArray());

				// Override the target file with the temp file...
				if(File.Exists(saveFilePath))
				{
					// File.Move throws when the destination already exists, so the old save has to
					// be deleted first.
					File.Delete(saveFilePath);
				}
				File.Move(tempFilePath, saveFilePath);

				// Success!
				result?.SafeInvoke(ESaveResult.Success, ECloudSyncSaveResult.NotAllowed);
			}
			catch(Exception e)
			{
				// Path and security errors map to AccessDenied and OutOfMemoryException to
				// OutOfSpace; anything else, including a plain IOException or
				// UnauthorizedAccessException, maps to FileCorrupted.
				var saveResult = e switch {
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
				result?.SafeInvoke(saveResult, ECloudSyncSaveResult.NotAllowed);
			}
		}

		protected override void FetchSavedData(CrossPlatformUser user, SaveGameManager.Buffer buffer, Action<ELoadResult, ECloudSyncLoadResult, byte[]> result)
		{
			// Load the file...
			try
			{
				string defaultSaveDir = defaultSaveDirectory + buffer.name + FILE_EXTENSION;
				// ReadAllBytes throws FileNotFoundException for a missing file, and the catch
				// turns that into FileNotFound.
				byte[] data = File.ReadAllBytes(defaultSaveDir);

				if(!File.Exists(defaultSaveDir))
					throw new FileNotFoundException($"Couldn't find file at path {defaultSaveDir}.");

				result?.SafeInvoke(ELoadResult.Success, ECloudSyncLoadResult.NotAllowed, data);
			}
			catch(Exception e)
			{
				// Unlike saving, path errors here mean FileNotFound and
				// UnauthorizedAccessException means AccessDenied; the callback then receives null
				// data.
				var loadResult = e switch {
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
				result?.SafeInvoke(loadResult, ECloudSyncLoadResult.NotAllowed, null);
			}
		}

		protected override void SaveFile(string path, byte[] data, Action<ESaveResult> onResult)
		{
			// Translate the path...
			bufferInput.Recycle(path);
			// If the path cannot be translated, the call reports AccessDenied without touching the
			// disk.
			if(!AppendToPersistentData(bufferInput, ref bufferResult))
			{
				onResult?.SafeInvoke(ESaveResult.AccessDenied);
				return;
			}
			path = bufferResult.ToString();

			// Ensure the path isn't null and the folder exists...
			int folder = path.LastIndexOfAny(POSSIBLE_PATH_SEPARATORS);
			// A result of -1 means there is no separator, and 0 means the only separator is the
			// first character, so there is no folder to create; for a path of "root", a separator
			// and "slot1.dat", the index is 4 and folderPath is "root".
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
				// The temporary file sits beside the target in the same folder before it is moved
				// over it.
				File.WriteAllBytes(tempPath, data);

				// Override the target file with the temp file...
				if(File.Exists(path))
				{
					File.Delete(path);
				}
				File.Move(tempPath, path);

				// Success!
				onResult?.SafeInvoke(ESaveResult.Success);
			}
			catch(Exception e)
			{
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
				byte[] data = File.ReadAllBytes(path);

				if(!File.Exists(path))
					throw new FileNotFoundException($"Couldn't find file at path {path}.");

				onResult?.SafeInvoke(ELoadResult.Success, data);
			}
			catch(Exception e)
			{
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

		/// <summary>
		/// Returns false, rather than an error, when the path cannot be translated.
		/// </summary>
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
		/// The folder is used as given, without the translation the other file methods apply. Found
		/// paths are appended to files without clearing it first. A null pattern lists only the
		/// folder's top level and ignores option.
		/// </summary>
		protected override bool ListFiles(string folder, ref List<string> files, string pattern, SearchOption option)
		{
			// If the directoy doesn't exist, just quit out!
			if(!Directory.Exists(folder)) { return false; }

			try
			{
				var filesList = pattern != null ? Directory.GetFiles(folder, pattern, option) : Directory.GetFiles(folder);
				files.AddRange(filesList);
				return true;
			}
			catch(Exception) { return false; }
		}
	}
}
