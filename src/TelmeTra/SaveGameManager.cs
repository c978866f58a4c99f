using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace TelmeTra
{
	/// <summary>
	/// This class serves as the basis for saving and loading any file types associated with the game.
	/// </summary>
	public abstract class SaveGameManager
	{
		public const int VERSION = 31;
		
		public const string DEFAULT_BUFFER_NAME = "SaveData";
		public const string TMP_BUFFER_NAME = "tmp";
		public const string FILE_EXTENSION = ".dat";
		public const string TMP_FILE = "tmp.dat";
		public const int PATH_PRE_ALLOC_CHARS = 128;
		public const char PATH_SEPARATOR = '\\';
		public const string PATH_SEPARATOR_STRING = "\\";
		public const bool IS_USER_BOUND = false;

		public static readonly char[] POSSIBLE_PATH_SEPARATORS = new char[] {'/', '\\'};

		private static Action onBecomeAvailable;
		private EState stateInternal;
		private MultiMap<CrossPlatformUser, Buffer> idleBuffers;
		private MultiMap<CrossPlatformUser, Buffer> loadedBuffers;



		public class Buffer
		{
			public string name;
			public int version;
			public string uid;
			public DateTime date;
			public List<SavableInfo> savables;
			public byte[] data;

			public Buffer()
			{
				date = DateTime.UtcNow;
				version = VERSION;
				name = string.Empty;
				uid = string.Empty;
				savables = new List<SavableInfo>();
				data = new byte[0];
			}

			public void RefreshDate()
			{
				date = DateTime.UtcNow;
			}

			public void ResetCachedData()
			{
				data = new byte[0];
				
				for (int i = 0; i < savables.Count; i++)
				{
					savables[i].byteStart = 0;
					savables[i].byteCount = 0;
				}
			}
		}



		public class SavableInfo
		{
			public ulong savableId;
			public long byteStart;
			public long byteCount;
		}



		public enum EState
		{
			None,
			Initializing,
			Saving,
			Loading,
			Syncing,
			WritingRawFile,
			ReadingRawFile
		}



		/// <summary>
		/// Called when initialization succeeds / fails.
		/// </summary>
		public static event Action<bool> onInitialized;
		
		
		/// <summary>
		/// Called when we started saving a buffer. Use the callbacks at object level if you want to know when
		/// a specific savable writes its data to the buffer.
		/// </summary>
		public static event Action<CrossPlatformUser, string> onStartSaving;
		
		
		/// <summary>
		/// Called when we finished attempting to save a buffer.
		/// </summary>
		public static event Action<ESaveResult, CrossPlatformUser, string> onFinishSaving;


		/// <summary>
		/// Called when we started loading a buffer. Use the callbacks at object level if you want to know when
		/// a specific savable reads its data from the buffer.
		/// </summary>
		public static event Action<CrossPlatformUser, string> onStartLoading;
		
		
		/// <summary>
		/// Called when we finished attempting to load a buffer (and therefore all its savable contents).
		/// </summary>
		public static event Action<ELoadResult, CrossPlatformUser, string> onFinishLoading;


		/// <summary>
		/// Called when we started saving the data of a single savable or in a simplified manner (using a SaveObject method
		/// that doesn't specify a buffer name).
		/// </summary>
		public static event Action<CrossPlatformUser, string, Savable> onStartSavingSavable;
		
		
		/// <summary>
		/// Called when we finished attempting to save the data of a single savable or in a simplified manner (using a SaveObject method
		/// that doesn't specify a buffer name).
		/// </summary>
		public static event Action<ESaveResult, CrossPlatformUser, string, Savable> onFinishSavingSavable;


		/// <summary>
		/// Called when we started saving a buffer with any number of savables inside.
		/// </summary>
		public static event Action<CrossPlatformUser, string> onStartSavingBuffer;
		

		/// <summary>
		/// Called when we finished attempting to save a buffer with any number of savables inside.
		/// </summary>
		public static event Action<ESaveResult, CrossPlatformUser, string> onFinishSavingBuffer;


		/// <summary>
		/// Called when we started loading the data of a single savable or in a simplified manner (using a LoadObject method
		/// that doesn't specify a buffer name).
		/// </summary>
		public static event Action<CrossPlatformUser, string, Savable> onStartLoadingSavable;
		
		
		/// <summary>
		/// Called when we finished attempting to load the data of a single savable or in a simplified manner (using a LoadObject method
		/// that doesn't specify a buffer name).
		/// </summary>
		public static event Action<ELoadResult, CrossPlatformUser, string, Savable> onFinishLoadingSavable;
		
		
		/// <summary>
		/// Called when we started loading a buffer with any number of savables inside.
		/// </summary>
		public static event Action<CrossPlatformUser, string> onStartLoadingBuffer;
		

		/// <summary>
		/// Called when we finished attempting to load a buffer with any number of savables inside.
		/// </summary>
		public static event Action<ELoadResult, CrossPlatformUser, string> onFinishLoadingBuffer;


		/// <summary>
		/// Called when we started writing a raw file.
		/// </summary>
		public static event Action<string> onStartWritingRawFile;
		
		
		/// <summary>
		/// Called when we finished attempting to write a raw file.
		/// </summary>
		public static event Action<ESaveResult, string> onFinishWritingRawFile;


		/// <summary>
		/// Called when we started reading a raw file.
		/// </summary>
		public static event Action<string> onStartReadingRawFile;
		
		
		/// <summary>
		/// Called when we finished attempting to read a raw file.
		/// </summary>
		public static event Action<ELoadResult, string> onFinishReadingRawFile;


		/// <summary>
		/// Called when the state changes from idle to saving, saving to loading, etc.
		/// </summary>
		public static event Action<EState, EState> onStateChanged;



		public static EState state
		{
			get
			{
				return GetInstance().stateInternal;
			}
			private set
			{
				var manager = GetInstance();

				if (value != manager.stateInternal)
				{
					var previousState = manager.stateInternal;
					manager.stateInternal = value;

					// Leaving Initializing always reports success here. A failed initialization
					// also calls onInitialized(false) in GetInstance, so subscribers may receive
					// both calls.
					if (previousState == EState.Initializing)
					{
						onInitialized.SafeInvoke(true);
					}
					
					onStateChanged.SafeInvoke(previousState, value);
					
					// Returning to None runs and clears the queued work. Any action that starts a
					// new operation changes the state again, so later queued actions wait for the
					// next return to None.
					if (manager.stateInternal == EState.None)
					{
						LightfallUtilities.SafeInvokeAndNull(ref onBecomeAvailable);
					}
				}
			}
		}



		protected SaveGameManager()
		{
			stateInternal = EState.Initializing;
			idleBuffers = new MultiMap<CrossPlatformUser, Buffer>();
			loadedBuffers = new MultiMap<CrossPlatformUser, Buffer>();
		}



		/// <summary>
		/// DO NOT CALL from any derived classes!
		/// Will initialize the save system.
		/// </summary>
		/// <param name="result">
		/// Called with success when the initialization code block finished. This doesn't mean
		/// the initialization succeeded or failed. If you need to know actual initialization
		/// status, subscribe to the onInitialized event.
		/// </param>
		protected abstract void Initialize(Action<bool> result);
		
		
		/// <summary>
		/// DO NOT CALL from outside the manager!
		/// Call CanSave(user) to determine if a given user account is allowed to save files.
		/// </summary>
		/// <returns>True if a given user account is allowed to save files.</returns>
		protected abstract bool CanSave_Internal(CrossPlatformUser user);
		
		
		/// <summary>
		/// DO NOT CALL from outside the manager!
		/// Call CanLoad(user) to determine if a given user account is allowed to load files.
		/// </summary>
		/// <returns>True if a given user account is allowed to load files.</returns>
		protected abstract bool CanLoad_Internal(CrossPlatformUser user);

		
		/// <summary>
		/// Will get the persistent data path (depending on the user and the implementation).
		/// </summary>
		/// <param name="user"></param>
		/// <returns>
		/// False if the given user is not valid for the current implementation, true otherwise. If this method
		/// isn't overriden by any derived class, this will return Application.persistentDataPath.
		/// </returns>
		protected virtual bool GetPersistentDataPath(CrossPlatformUser user, ref BishopString path)
		{
			if (path == null)
			{
				path = new BishopString(Application.persistentDataPath);
			}
			else
			{
				path.Recycle(Application.persistentDataPath);
			}
			// Ends with exactly one separator (the platform's), whatever separator the path ended with.
			path.TrimEnd(POSSIBLE_PATH_SEPARATORS);
			path.Append(Path.DirectorySeparatorChar);
			return true;
		}
		
		
		protected abstract void FetchSavedData(CrossPlatformUser user, Buffer buffer,
			Action<ELoadResult, ECloudSyncLoadResult, byte[]> result);
		
		
		protected abstract void PushSavedData(CrossPlatformUser user, Buffer buffer, MemoryStream mem,
			Action<ESaveResult, ECloudSyncSaveResult> result);
		
		
		/// <summary>
		/// Writes a file to the disk.
		/// </summary>
		/// <param name="path">The absolute path of the file.</param>
		/// <param name="data">The data contained in the file.</param>
		/// <param name="onResult">Callback denoting whether we could successfully save the file.</param>
		protected abstract void SaveFile(string path, byte[] data, Action<ESaveResult> onResult);
		

		/// <summary>
		/// Will load a file from the disk.
		/// </summary>
		/// <param name="path">The absolute path of the file.</param>
		/// <param name="onResult">
		/// Callback with result and data. If ELoadResult is SUCCESS, the data is valid. Otherwise, the data is null.
		/// </param>
		protected abstract void LoadFile(string path, Action<ELoadResult, byte[]> onResult);


		/// <summary>
		/// Will check if a given file exists on disk.
		/// </summary>
		/// <param name="path">The absolute path of the file.</param>
		/// <returns>True if the file exists and false otherwise.</returns>
		protected abstract bool FileDoesExist(string path);
		
		
		/// <summary>
		/// Will list all files inside a folder.
		/// </summary>
		/// <param name="folder">The folder's absolute path.</param>
		/// <param name="files">Will contain the list of files.</param>
		/// <param name="pattern">If not null, filter the files based on this pattern.</param>
		/// <param name="option">Should we search child folders as well?</param>
		/// <returns>True if we could list files or false otherwise.</returns>
		protected abstract bool ListFiles(string folder, ref List<string> files, string pattern, SearchOption option);
		
		
		private static SaveGameManager s_Instance;
		
		
		/// <summary>
		/// For common use, see the singleton instance.
		/// This is not thread-safe.
		/// </summary>
		/// <returns>The singleton instance of the save manager.</returns>
		internal static SaveGameManager GetInstance()
		{
			// Creates and initializes the manager on first access. The state stays Initializing
			// until the Initialize callback sets None, and until then every operation is queued on
			// onBecomeAvailable.
			if (s_Instance == null)
			{
				s_Instance = Create();
				s_Instance.Initialize(
					(bool success) =>
					{
						state = EState.None;
						
						if (success == false)
						{
							onInitialized.SafeInvoke(false);
						}
					});
			}

			return s_Instance;
		}


		/// <summary>
		/// Internal Use Only!
		/// Creates a proper save manager based on the target platform and other conditions.
		/// </summary>
		/// <returns>A save manager.</returns>
		private static SaveGameManager Create()
		{
			SaveGameManager manager;

			// Steam storage is used only when Steam is already initialized at first access.
			// Otherwise local files are used, and the choice is fixed for the session.
			if (SteamManager.Initialized)
			{
				manager = new SteamSaveGameManager();
			}
			else
			{
				manager = new LocalSaveGameManager();
			}

			return manager;
		}
		
		
		internal static void RegisterSavable(Savable savable, Action onRegistered = null)
		{
			if (savable == null)
			{
				return;
			}
			
			SafeAction(() =>
			{
				var instance = GetInstance();
				var buffer = instance.GetBuffer(savable.bufferName, savable.user);

				if (buffer != null)
				{
					instance.Register_Internal(buffer, savable);
					onRegistered.SafeInvoke();
				}
			});
		}
		
		
		internal static void UnregisterSavable(Savable savable, Action onUnregistered = null)
		{
			if (savable == null)
			{
				return;
			}
			
			SafeAction(() =>
			{
				var instance = GetInstance();
				var buffer = instance.GetBuffer(savable.bufferName, savable.user);

				if (buffer != null)
				{
					instance.Unregister_Internal(buffer, savable);
					onUnregistered.SafeInvoke();
				}
			});
		}


		/// <summary>
		/// Will unregister all savables, effectively clearing the buffers.
		/// </summary>
		/// <param name="user">The user account.</param>
		public static void UnregisterAllSavables(CrossPlatformUser user)
		{
			SafeAction(() =>
			{
				var instance = GetInstance();
				instance.idleBuffers.RemoveKey(user);
				instance.loadedBuffers.RemoveKey(user);
			});
		}


		private void Register_Internal(Buffer buffer, Savable savable)
		{
			// Registering is idempotent, and a savable id appears at most once per buffer.
			int index = buffer.savables.FindIndex(si => savable.GetUniqueId() == si.savableId);

			if (index < 0)
			{
				SavableInfo info = new SavableInfo();
				info.savableId = savable.GetUniqueId();
				buffer.savables.Add(info);
			}
		}


		private void Unregister_Internal(Buffer buffer, Savable savable)
		{
			int index = buffer.savables.FindIndex(si => savable.GetUniqueId() == si.savableId);

			if (index >= 0)
			{
				buffer.savables.RemoveAt(index);
			}

			// A buffer left with no savables is dropped from both sets, so a later registration
			// under that name starts with a new buffer.
			if (buffer.savables.Count <= 0)
			{
				idleBuffers.RemoveValue(savable.user, buffer);
				loadedBuffers.RemoveValue(savable.user, buffer);
			}
		}


		/// <summary>
		/// Saves a single instance of the savable to its designated buffer, on a cloud (if possible).
		/// </summary>
		/// <param name="savable">The savable object reference.</param>
		/// <param name="callback">
		/// Called when the save is finished, passes in ESaveResult.
		/// Specific error values are:
		/// --- ERROR_BADBUFFERDATA means we couldn't get the buffer's contents.
		/// --- ERROR_USERNOTLOGGEDIN means we tried to save without a valid user.
		/// </param>
		public static void SaveObject(Savable savable, Action<ESaveResult> callback = null)
		{
			var instance = GetInstance();

			if (savable == null)
			{
				callback.SafeInvoke(ESaveResult.BadBufferData);
				return;
			}
			 
			bool loaded;
			var buffer = instance.GetBuffer(savable.bufferName, savable.user, out loaded);

			if (buffer == null)
			{
				callback.SafeInvoke(savable.user.IsValidSafe() == false ? ESaveResult.InvalidUser : ESaveResult.BadBufferData);
				return;
			}

			// A loaded buffer can save just this object. An idle buffer has no cached file yet, so
			// the whole buffer is written instead.
			if (loaded)
			{
				instance.SaveObject_Internal(savable.user, buffer, savable, callback);
			}
			else
			{
				SaveBufferForUser(savable.user, savable.bufferName, callback);
			}
		}


		/// <summary>
		/// Saves a whole buffer to the cloud (if possible). Useful if you prefer to manually save when you need to.
		/// </summary>
		/// <param name="user">The user account.</param>
		/// <param name="buffer">The name of the buffer in which the savable was registered.</param>
		/// <param name="callback">
		/// Called when the save is finished, passes in ESaveResult.
		/// Specific error values are:
		/// --- ERROR_BADBUFFERDATA means we couldn't get the buffer's contents.
		/// --- ERROR_USERNOTLOGGEDIN means we tried to save without a valid user.
		/// </param>
		public static void SaveBufferForUser(CrossPlatformUser user, string buffer = DEFAULT_BUFFER_NAME, Action<ESaveResult> callback = null)
		{
			var inst = GetInstance();
			var b = inst.GetBuffer(buffer, user);

			if (b == null)
			{
				callback.SafeInvoke(user.IsValidSafe() == false ? ESaveResult.InvalidUser : ESaveResult.BadBufferData);
				return;
			}

			// Only one operation runs at a time. When busy, the call is retried in full once the
			// manager returns to None, which re-checks the state and may queue again.
			if (state == EState.None)
			{
				inst.StartSaving_Internal(user, buffer, null);
				inst.WriteAndSaveBuffer(user, buffer, (ESaveResult result) =>
				{
					inst.FinishSaving_Internal(result, user, buffer, null);
					callback.SafeInvoke(result);
				});
			}
			else
			{
				onBecomeAvailable += () =>
				{
					SaveBufferForUser(user, buffer, callback);
				};
			}
		}


		/// <summary>
		/// Will load the savable state based on its buffer's data, if the savable object is present.
		/// </summary>
		/// <param name="savable">The savable that we want to load from the buffer.</param>
		/// <param name="callback">
		/// Called when the load is finished, passes in ELoadResult.
		/// Specific error values are:
		/// --- ERROR_BUFFERDOESNTEXIST means we didn't find a buffer with the given name for this user account.
		/// --- ERROR_USERNOTLOGGEDIN means we tried to load without a valid user.
		/// </param>
		public static void LoadObject(Savable savable, Action<ELoadResult> callback = null)
		{
			var instance = GetInstance();

			if (savable == null)
			{
				callback.SafeInvoke(ELoadResult.BadBufferData);
				return;
			}

			bool loaded;
			var buffer = instance.GetBuffer(savable.bufferName, savable.user, out loaded);

			if (buffer == null)
			{
				callback.SafeInvoke(savable.user.IsValidSafe() == false ? ELoadResult.InvalidUser : ELoadResult.BadBufferData);
				return;
			}

			if (CanLoad(savable.user) == false)
			{
				callback.SafeInvoke(ELoadResult.InvalidUser);
				return;
			}

			// A loaded buffer already holds the file bytes in memory, so the object is read from
			// that cache without touching storage.
			if (loaded)
			{
				bool isDataCorrupted;
				if (instance.ReadSavable(buffer, savable, out isDataCorrupted))
				{
					callback.SafeInvoke(ELoadResult.Success);
				}
				else
				{
					var result = isDataCorrupted ? ELoadResult.FileCorrupted : ELoadResult.BadBufferData;
					callback.SafeInvoke(result);
				}
			}
			else
			{
				instance.LoadObject_Internal(savable.user, buffer, savable, callback);
			}
		}


		/// <summary>
		/// Will load all savables' data from a buffer. If some savables aren't instantiated for that buffer,
		/// then they won't get loaded.
		/// </summary>
		/// <param name="user">The user account.</param>
		/// <param name="buffer">The name of the buffer in which the savables were registered.</param>
		/// <param name="forceReload">
		/// If true, we bypass the check whether the buffer was previously loaded from save data.
		/// </param>
		/// <param name="callback">
		/// Called when the load is finished, passes in ELoadResult.
		/// Specific error values are:
		/// --- ERROR_BUFFERDOESNTEXIST means we didn't find any file with the given name for this user account.
		/// --- ERROR_USERNOTLOGGEDIN means we tried to load without a valid user.
		/// </param>
		public static void LoadBufferForUser(CrossPlatformUser user, string buffer = DEFAULT_BUFFER_NAME,
			bool forceReload = false, Action<ELoadResult> callback = null)
		{
			var inst = GetInstance();
			var b = inst.GetBuffer(buffer, user);

			if (b == null)
			{
				callback.SafeInvoke(user.IsValidSafe() == false ? ELoadResult.InvalidUser : ELoadResult.BadBufferData);
				return;
			}

			if (state == EState.None)
			{
				inst.StartLoading_Internal(user, buffer, null);
				inst.LoadAndReadBuffer(user, buffer, forceReload, (ELoadResult result, Buffer resultBuffer) =>
				{
					inst.FinishLoading_Internal(result, user, buffer, null);
					callback.SafeInvoke(result);
				});
			}
			else
			{
				onBecomeAvailable += () =>
				{
					LoadBufferForUser(user, buffer, forceReload, callback);
				};
			}
		}


		/// <summary>
		/// Tries to load all buffers of a user, both idle and loaded ones.
		/// </summary>
		/// <param name="user">The user account.</param>
		/// <param name="forceReload">
		/// If true, we will bypass the check whether the buffer was previously loaded from save data.
		/// </param>
		/// <param name="callback">Called when all buffers get loaded.</param>
		public static void LoadAllBuffers(CrossPlatformUser user, bool forceReload = false, Action<ELoadResult> callback = null)
		{
			int numCallbacks = 0;
			var inst = GetInstance();
			var buffers = new List<Buffer>();
			buffers.AddRange(inst.idleBuffers.GetValuesSafe(user));
			buffers.AddRange(inst.loadedBuffers.GetValuesSafe(user));
			numCallbacks = buffers.Count;

			// With no buffers for the user, it reports Success immediately instead of waiting for
			// callbacks that would never arrive.
			if (numCallbacks > 0)
			{
				ELoadResult result = ELoadResult.Success;
				int numReceived = 0;

				Action<ELoadResult> onBufferLoaded = null;
				// Folds each buffer's result into one, with FileNotFound taking priority.
				// FileCorrupted replaces Success or any other non-FileNotFound result. The
				// callback fires once, after every buffer has reported, and the counter is
				// captured so each LoadBufferForUser call counts exactly once.
				onBufferLoaded = (ELoadResult lr) =>
				{
					if (result != lr)
					{
						if (result == ELoadResult.Success)
						{
							result = lr;
						}
						else if (lr == ELoadResult.FileNotFound)
						{
							result = lr;
						}
						else if (result != ELoadResult.FileNotFound && result != ELoadResult.FileCorrupted)
						{
							if (lr == ELoadResult.FileCorrupted)
							{
								result = lr;
							}
							else // must be bad buffer data
							{
								result = lr;
							}
						}
					}

					++numReceived;
					if (numReceived >= numCallbacks)
					{
						onBufferLoaded = null;
						callback.SafeInvoke(result);
					}
				};


				for (int i = 0; i < buffers.Count; ++i)
				{
					LoadBufferForUser(user, buffers[i].name, forceReload, onBufferLoaded);
				}
			}
			else
			{
				callback.SafeInvoke(ELoadResult.Success);
			}
		}


		public static void UnloadAllBuffers(CrossPlatformUser user)
		{
			if (state == EState.None)
			{
				var instance = GetInstance();
				instance.idleBuffers.RemoveKey(user);
				instance.loadedBuffers.RemoveKey(user);
			}
			else
			{
				onBecomeAvailable += () =>
				{
					UnloadAllBuffers(user);
				};
			}
		}


		/// <summary>
		/// Determines if a given user account is allowed to save files.
		/// </summary>
		/// <param name="user"></param>
		/// <returns>True if a given user account is allowed to save files.</returns>
		public static bool CanSave(CrossPlatformUser user)
		{
			return user.IsValidSafe() && user.IsLocalUser() && GetInstance().CanSave_Internal(user);
		}


		/// <summary>
		/// Determines if a given user account is allowed to load files.
		/// </summary>
		/// <param name="user"></param>
		/// <returns>True if a given user account is allowed to load files.</returns>
		public static bool CanLoad(CrossPlatformUser user)
		{
			return user.IsValidSafe() && user.IsLocalUser() && GetInstance().CanLoad_Internal(user);
		}


		/// <summary>
		/// Both overloads return null for an empty name or an invalid user. Otherwise they return
		/// the buffer, creating and registering it as idle on first use, so asking for a buffer by
		/// name has the side effect of creating it.
		/// </summary>
		private Buffer GetBuffer(string name, CrossPlatformUser user)
		{
			bool dummyBuffer;
			return GetBuffer(name, user, out dummyBuffer);
		}


		private Buffer GetBuffer(string name, CrossPlatformUser user, out bool isLoaded)
		{
			if (string.IsNullOrEmpty(name) || user.IsValidSafe() == false)
			{
				isLoaded = false;
				return null;
			}

			int buffer = loadedBuffers.FindValue(user, (Buffer b) => { return b.name == name; });
			
			if (buffer >= 0)
			{
				isLoaded = true;
				
				var b = loadedBuffers.GetValuesUnchecked(user)[buffer];
				// The uid is refreshed on every lookup, so it always reflects the user's current
				// uid.
				b.uid = user.GetUID();
				return b;
			}

			buffer = idleBuffers.FindValue(user, (Buffer b) => { return b.name == name; });
			if (buffer >= 0)
			{
				isLoaded = false;
				var b = idleBuffers.GetValuesUnchecked(user)[buffer];
				b.uid = user.GetUID();
				return b;
			}

			var newBuffer = new Buffer();
			newBuffer.name = name;
			newBuffer.uid = user.GetUID();
			isLoaded = false;
			idleBuffers.AddValue(user, newBuffer);
				
			return newBuffer;
		}


		private bool WasBufferLoaded(Buffer buffer)
		{
			CrossPlatformUser user = null;
			return loadedBuffers.ContainsValue(buffer, ref user);
		}


		private bool WasBufferLoaded(Buffer buffer, CrossPlatformUser user)
		{
			return loadedBuffers.ContainsValue(user, buffer);
		}


		/// <summary>
		/// The sets are kept disjoint: a buffer is either idle or loaded for a user, never both.
		/// </summary>
		private void MarkBufferIdle(CrossPlatformUser user, Buffer buffer)
		{
			idleBuffers.AddValueIfUnique(user, buffer);
			loadedBuffers.RemoveValue(user, buffer);
		}


		private void MarkBuferLoaded(CrossPlatformUser user, Buffer buffer)
		{
			loadedBuffers.AddValueIfUnique(user, buffer);
			idleBuffers.RemoveValue(user, buffer);
		}


		/// <summary>
		/// Header layout written before the savable table: name, version, uid, then the UTC date as
		/// six Int32 fields (year, month, day, hour, minute, second). ReadBuffer reads the same
		/// fields in the same order, so the two methods must change together.
		/// </summary>
		private void WriteBuffer(CrossPlatformUser user, BinaryWriter writer, Buffer buffer, out ESaveResult result)
		{
			try
			{
				writer.Write(buffer.name);
				buffer.version = VERSION;
				writer.Write(buffer.version);
				writer.Write(buffer.uid);

				buffer.RefreshDate();
				writer.Write(buffer.date.Year);
				writer.Write(buffer.date.Month);
				writer.Write(buffer.date.Day);
				writer.Write(buffer.date.Hour);
				writer.Write(buffer.date.Minute);
				writer.Write(buffer.date.Second);
				
				bool isDataCorrupted;
				if (WriteAllSavablesForBuffer(user, buffer, writer, out isDataCorrupted))
				{
					result = ESaveResult.Success;
				}
				else
				{
					result = isDataCorrupted ? ESaveResult.FileCorrupted : ESaveResult.BadBufferData;
				}
			}
			catch (Exception e)
			{
				result = ESaveResult.FileCorrupted;
			}
		}


		private void ReadBuffer(CrossPlatformUser user, BinaryReader reader, Buffer buffer, out ELoadResult result)
		{
			try
			{
				int numCurrSavables;
				String bName = reader.ReadString();
				int version = reader.ReadInt32();
				String uid = reader.ReadString();
				buffer.name = bName;
				buffer.version = version;
				buffer.uid = uid;
				// The uid read from the file is replaced by the current user's uid, so a file
				// carries over to whoever loads it.
				buffer.uid = user.GetUID();
				
				var year = reader.ReadInt32();
				var month = reader.ReadInt32();
				var day = reader.ReadInt32();
				var hour = reader.ReadInt32();
				var min = reader.ReadInt32();
				var sec = reader.ReadInt32();
                // The date was written in UTC (RefreshDate), so it is rebuilt as UTC. An
                // out-of-range field throws here, and the load is reported as FileCorrupted.
                buffer.date = new DateTime(year, month, day, hour, min, sec, DateTimeKind.Utc);

				// Skip savables that are not present anymore.
				var savables = new List<Savable>();
				numCurrSavables = reader.ReadInt32();

				// Entries are read in file order. Entries whose savable isn't instantiated are
				// skipped, so the insert/swap below uses the position in `savables`, not the file
				// position `i`.
				for (int i = 0; i < numCurrSavables; ++i)
				{
					var savableInfo = new SavableInfo();

					savableInfo.savableId = reader.ReadUInt64();
					savableInfo.byteStart = reader.ReadInt64();
					savableInfo.byteCount = reader.ReadInt64();
					
					var savable = Savable.GetSavableById(savableInfo.savableId, user);

					if (savable == null)
					{
						continue;
					}

					int position = savables.Count;
					savables.Add(savable);
					
					int savableIndex = buffer.savables.FindIndex(bufferInfo => savableInfo.savableId == bufferInfo.savableId);

					// The loop moves this entry to its position in buffer.savables, either by
					// inserting it or by swapping it into place. That keeps buffer.savables in
					// the order of `savables` for the read loop below.
					if (savableIndex < 0)
					{
						buffer.savables.Insert(position, savableInfo);
					}
					else if (savableIndex != position)
					{
						var tmp = buffer.savables[position];
						buffer.savables[position] = savableInfo;
						buffer.savables[savableIndex] = tmp;
					}
					else
					{
						buffer.savables[position] = savableInfo;
					}
				}
				
				// Read the data for the valid savable objects.
				for (int i = 0; i < savables.Count; ++i)
				{
					// Entries with no bytes (not saved, or empty) are skipped. Savable.Read reads
					// from the shared reader, positioned at the absolute byteStart.
					if (savables[i].CanBeLoaded() == false || buffer.savables[i].byteCount <= 0)
					{
						continue;
					}
					reader.BaseStream.Position = buffer.savables[i].byteStart;
					savables[i].ReadWithCheckSum(reader, buffer.version);
				}
				
				// Stores the full file bytes as the cache. This only works because callers always
				// pass a reader over a MemoryStream, and the cast throws otherwise.
				buffer.data = ((MemoryStream)reader.BaseStream).ToArray();
				result = ELoadResult.Success;
			}
			catch (Exception e)
			{
				result = ELoadResult.FileCorrupted;
			}
		}


		private bool WriteAllSavablesForBuffer(CrossPlatformUser user, Buffer buffer, BinaryWriter writer, out bool isDataCorrupted)
		{
			isDataCorrupted = false;
			
			var savables = new List<Savable>(buffer.savables.Count);

			// Savables that can no longer be found are dropped from the buffer while walking it.
			// The index steps back after RemoveAt, so `savables` and `buffer.savables` stay
			// index-aligned, and the loops below rely on that.
			for (int i = 0; i < buffer.savables.Count; ++i)
			{
				var savable = Savable.GetSavableById(buffer.savables[i].savableId, user);
				if (savable == null)
				{
					buffer.savables.RemoveAt(i--);
				}
				else
				{
					savables.Add(savable);
				}
			}
			
			try
			{
				MemoryStream baseStream = (MemoryStream)writer.BaseStream;
				// The header is already in the writer's stream when this runs, so its current
				// length is where the savable table begins. This only holds if WriteBuffer wrote
				// the header into a fresh MemoryStream just before this call.
				long headerBaseSize = baseStream.Length;
				// Table size per entry is 8 (ulong id) + 8 (long byteStart) + 8 (long byteCount) =
				// 24, plus 4 for the Int32 count. With 3 savables the table takes 4 + 72 = 76
				// bytes. Payloads therefore start at header length + 76. Changing the table entry
				// types breaks this offset.
				long headerSavablesInfoSize = 4 + 24 * savables.Count;  // 4 for savablesCount, 24 for each savable
				long savablesBaseOffset = headerBaseSize + headerSavablesInfoSize;
				byte[] bufferInMemory;

				using (var memStream = new MemoryStream())
				{
					using (var binWriter = new BinaryWriter(memStream))
					{
						long currByteStart = 0;

						for (int i = 0; i < savables.Count; ++i)
						{
							// A savable that can't be saved still keeps its table entry, with a
							// zero byteCount. Readers skip entries with no bytes, so its old data
							// is not restored.
							if (savables[i].CanBeSaved() == false)
							{
								buffer.savables[i].byteStart = currByteStart + savablesBaseOffset;
								buffer.savables[i].byteCount = 0;
								continue;
							}
					
							buffer.savables[i].byteStart = currByteStart + savablesBaseOffset;
							savables[i].WriteWithCheckSum(binWriter, buffer.version);
							// byteCount is the growth of the payload stream during this savable's
							// Write. For example, if the stream grew from 40 to 65 bytes,
							// byteCount is 25 and the next savable starts at offset 65 +
							// savablesBaseOffset.
							buffer.savables[i].byteCount = memStream.Length - currByteStart;
							currByteStart = memStream.Length;
						}

						bufferInMemory = memStream.ToArray();
					}
				}

				writer.Write(buffer.savables.Count);
				
				for (int i = 0; i < buffer.savables.Count; ++i)
				{
					writer.Write(buffer.savables[i].savableId);
					writer.Write(buffer.savables[i].byteStart);
					writer.Write(buffer.savables[i].byteCount);
				}
				
				writer.Write(bufferInMemory);
				// Caches the whole serialized file (header, table and payloads). byteStart offsets
				// are absolute within this array, which is what ReadSavable and WriteSavable index
				// into.
				buffer.data = baseStream.ToArray();
			}
			catch
			{
				// On failure, the cached bytes and offsets are cleared so stale offsets never
				// point into a partial array.
				buffer.ResetCachedData();
				isDataCorrupted = true;
				return false;
			}
			
			return true;
		}


		private void SaveObject_Internal(CrossPlatformUser user, Buffer buffer, Savable savable, Action<ESaveResult> callback)
		{
			if (CanSave(user) == false)
			{
				callback.SafeInvoke(ESaveResult.InvalidUser);
				return;
			}

			if (state == EState.None)
			{
				StartSaving_Internal(user, buffer.name, savable);
				int savableIndex = buffer.savables.FindIndex(si => si.savableId == savable.GetUniqueId());
				var savableInfo = savableIndex >= 0 ? buffer.savables[savableIndex] : null;

				if (savableInfo == null)
				{
					FinishSaving_Internal(ESaveResult.BadBufferData, user, buffer.name, savable);
					callback.SafeInvoke(ESaveResult.BadBufferData);
					return;
				}

				ESaveResult result;
				
				using (MemoryStream memStream = new MemoryStream())
				{
					using (BinaryWriter binWriter = new BinaryWriter(memStream))
					{
						WriteBuffer(user, binWriter, buffer, out result);

						if (result == ESaveResult.Success)
						{
							PushSavedData(user, buffer, memStream, (ESaveResult pushResult, ECloudSyncSaveResult syncResult) =>
							{
								if (pushResult == ESaveResult.Success)
								{
									MarkBuferLoaded(user, buffer);
								}
								FinishSaving_Internal(pushResult, user, buffer.name, savable);
								callback.SafeInvoke(pushResult);
							});
						}
						else
						{
							FinishSaving_Internal(result, user, buffer.name, savable);
							callback.SafeInvoke(result);
						}
					}
				}
			}
			else
			{
				onBecomeAvailable += () =>
				{
					SaveObject_Internal(user, buffer, savable, callback);
				};
			}
		}


		private void LoadObject_Internal(CrossPlatformUser user, Buffer buffer, Savable savable, Action<ELoadResult> callback)
		{
			if (state == EState.None)
			{
				// If the buffer was never loaded, the whole buffer is loaded instead. This reads
				// every registered savable, including this one.
				if (WasBufferLoaded(buffer) == false)
				{
					LoadBufferForUser(user, buffer.name, false, callback);
					return;
				}

				StartLoading_Internal(user, buffer.name, savable);
				
				FetchSavedData(user, buffer, (ELoadResult result, ECloudSyncLoadResult syncResult, byte[] data) =>
				{
					// A successful fetch with null data falls through to the failure branch, which
					// reports Success with nothing read.
					if (result == ELoadResult.Success && data != null)
					{
						buffer.data = data;
						MarkBuferLoaded(user, buffer);
						bool isDataCorrupted;
						
						if (ReadSavable(buffer, savable, out isDataCorrupted))
						{
							FinishLoading_Internal(ELoadResult.Success, user, buffer.name, savable);
							callback.SafeInvoke(ELoadResult.Success);
						}
						else
						{
							var loadResult = isDataCorrupted ? ELoadResult.FileCorrupted : ELoadResult.BadBufferData;
							FinishLoading_Internal(loadResult, user, buffer.name, savable);
							callback.SafeInvoke(loadResult);
						}
					}
					else
					{
						FinishLoading_Internal(result, user, buffer.name, savable);
						callback.SafeInvoke(result);
					}
				});
			}
			else
			{
				onBecomeAvailable += () =>
				{
					LoadObject_Internal(user, buffer, savable, callback);
				};
			}
		}


		private bool ReadSavable(CrossPlatformUser user, string bufferName, Savable savable, out bool isDataCorrupted)
		{
			if (savable == null || string.IsNullOrEmpty(bufferName) || user.IsValidSafe() == false)
			{
				isDataCorrupted = false;
				return false;
			}

			var buffer = GetBuffer(bufferName, user);

			if (buffer == null)
			{
				isDataCorrupted = false;
				return false;
			}

			if (WasBufferLoaded(buffer, user) == false)
			{
				isDataCorrupted = false;
				return false;
			}
			
			return ReadSavable(buffer, savable, out isDataCorrupted);
		}
		

		private bool ReadSavable(Buffer buffer, Savable savable, out bool isDataCorrupted)
		{
			isDataCorrupted = false;
			
			if (buffer == null || savable == null)
			{
				return false;
			}

			if (savable.CanBeLoaded() == false)
			{
				return false;
			}

			if (savable.bufferName != buffer.name)
			{
				return false;
			}

			int savableInBufferIndex = buffer.savables.FindIndex(si => si.savableId == savable.GetUniqueId());
			if (savableInBufferIndex < 0)
			{
				return false;
			}

			var savableInfo = buffer.savables[savableInBufferIndex];

			if (savableInfo.byteStart < 0)
			{
				return false;
			}

			if (savableInfo.byteCount < 0)
			{
				return false;
			}

			// Rejects an entry whose range would run past the cached bytes, so the MemoryStream
			// window below stays inside the array. The int casts limit a savable to 2 GB.
			if (savableInfo.byteStart + savableInfo.byteCount > buffer.data.Length)
			{
				return false;
			}

			try
			{
				using (var memStream = new MemoryStream(buffer.data, (int)savableInfo.byteStart,
					(int)savableInfo.byteCount, false))
				{
					using (var binReader = new BinaryReader(memStream))
					{
						savable.ReadWithCheckSum(binReader, buffer.version);
					}
				}
			}
			catch (Exception e)
			{
				isDataCorrupted = true;
				return false;
			}

			return true;
		}


		private bool WriteSavable(CrossPlatformUser user, string bufferName, Savable savable, out bool isDataCorrupted)
		{
			if (savable == null || string.IsNullOrEmpty(bufferName) || user.IsValidSafe() == false)
			{
				isDataCorrupted = false;
				return false;
			}

			var buffer = GetBuffer(bufferName, user);

			if (buffer == null)
			{
				isDataCorrupted = false;
				return false;
			}

			if (WasBufferLoaded(buffer, user) == false)
			{
				isDataCorrupted = false;
				return false;
			}

			return WriteSavable(buffer, savable, out isDataCorrupted);
		}

		
		private bool WriteSavable(Buffer buffer, Savable savable, out bool isDataCorrupted)
		{
			isDataCorrupted = false;
			
			if (buffer == null || savable == null)
			{
				return false;
			}

			if (savable.CanBeSaved() == false)
			{
				return false;
			}

			if (savable.bufferName != buffer.name)
			{
				return false;
			}

			int savableInBufferIndex = buffer.savables.FindIndex(si => si.savableId == savable.GetUniqueId());
			if (savableInBufferIndex < 0)
			{
				return false;
			}

			var before = buffer.savables[savableInBufferIndex].byteCount;
			long after;
			byte[] bytes;

			try
			{
				using (var memStream = new MemoryStream())
				{
					using (var binWriter = new BinaryWriter(memStream))
					{
						savable.WriteWithCheckSum(binWriter, buffer.version);
						bytes = memStream.ToArray();
						after = memStream.Length;
					}
				}
			}
			catch (Exception e)
			{
				isDataCorrupted = true;
				buffer.ResetCachedData();
				return false;
			}

			// When a single savable's size changes, the cached array is rebuilt in three parts:
			// the bytes before it, its new bytes, and the shifted tail. For example, with start
			// 100, old size 20, new size 30 and length 200: bytes 0–99 are copied, the new 30
			// bytes go to 100–129, old bytes 120–199 move to 130–209, and every later byteStart
			// grows by 10. Only the payload moves, and the table on disk is refreshed at the next
			// full write.
			long diff = after - before;
			// If the size is unchanged, the new bytes are copied over the old ones in place.
			if (diff != 0)
			{
				byte[] clonedBufferData = new byte[buffer.data.LongLength + diff];
				
				if (buffer.savables[savableInBufferIndex].byteStart > 0)
				{
					Array.Copy (buffer.data, 0L, clonedBufferData, 0L, buffer.savables[savableInBufferIndex].byteStart);
				}
				
				var sizeInBytesBeforeSavable = buffer.savables[savableInBufferIndex].byteStart + before;
				var sizeInBytesAfterSavable = buffer.data.LongLength - (sizeInBytesBeforeSavable);
				
				if (sizeInBytesAfterSavable > 0)
				{
					Array.Copy (buffer.data, buffer.savables[savableInBufferIndex].byteStart + before,
	                    clonedBufferData, buffer.savables[savableInBufferIndex].byteStart + after,
	                    sizeInBytesAfterSavable);
				}

				// Copy the data again directly
				for (int i = 0; i < after; ++i)
				{
					clonedBufferData[buffer.savables[savableInBufferIndex].byteStart + i] = bytes[i];
				}
				
				buffer.data = clonedBufferData;

				// Rearrange byte start of all following savables.
				for (int i = savableInBufferIndex + 1; i < buffer.savables.Count; ++i)
				{
					buffer.savables[i].byteStart += diff;
				}
			}
			else
			{
				Array.Copy(bytes, 0L, buffer.data, buffer.savables[savableInBufferIndex].byteStart, after);
			}
			buffer.savables[savableInBufferIndex].byteCount = after;
			
			buffer.RefreshDate();
			return true;
		}


		private void LoadAndReadBuffer(CrossPlatformUser user, string name, bool forceReload,
			Action<ELoadResult, Buffer> onLoaded)
		{
			bool loaded;
			var buffer = GetBuffer(name, user, out loaded);
			
			if (buffer == null)
			{
				if (user.IsValidSafe() == false)
				{
					onLoaded.SafeInvoke(ELoadResult.InvalidUser, buffer);
				}
				else
				{
					onLoaded.SafeInvoke(ELoadResult.BadBufferData, buffer);
				}
				
				return;
			}

			if (CanLoad(user) == false)
			{
				onLoaded.SafeInvoke(ELoadResult.InvalidUser, buffer);
				return;
			}

			// A buffer that is already loaded is re-read from its cached bytes unless forceReload
			// asks for a fresh fetch from storage.
			if (loaded && forceReload == false)
			{
				using (var memStream = new MemoryStream(buffer.data, false))
				{
					using (var binReader = new BinaryReader(memStream))
					{
						ELoadResult result;
						ReadBuffer(user, binReader, buffer, out result);
						onLoaded.SafeInvoke(result, buffer);
					}
				}
			}
			else
			{
				FetchSavedData(user, buffer, (ELoadResult result, ECloudSyncLoadResult syncResult, byte[] data) =>
				{
					if (result == ELoadResult.Success)
					{
						using (var memStream = new MemoryStream(data, false))
						{
							using (var binReader = new BinaryReader(memStream))
							{
								ELoadResult loadResult;
								ReadBuffer(user, binReader, buffer, out loadResult);

								if (loadResult == ELoadResult.Success)
								{
									// The buffer moves to the loaded set only after the bytes
									// parse, so a corrupted file leaves it idle.
									MarkBuferLoaded(user, buffer);
								}
								onLoaded.SafeInvoke(loadResult, buffer);
							}
						}
					}
					else
					{
						onLoaded.SafeInvoke(result, buffer);
					}
				});
			}
		}


		private void WriteAndSaveBuffer(CrossPlatformUser user, string name, Action<ESaveResult> onSaved)
		{
			var buffer = GetBuffer(name, user);

			if (buffer == null)
			{
				if (user.IsValidSafe() == false)
				{
					onSaved.SafeInvoke(ESaveResult.InvalidUser);
				}
				else
				{
					onSaved.SafeInvoke(ESaveResult.BadBufferData);
				}
				
				return;
			}

			if (CanSave(user) == false)
			{
				onSaved.SafeInvoke(ESaveResult.InvalidUser);
				return;
			}

			using (var memStream = new MemoryStream())
			{
				using (var binWriter = new BinaryWriter(memStream))
				{
					ESaveResult saveResult;
					WriteBuffer(user, binWriter, buffer, out saveResult);

					if (saveResult == ESaveResult.Success)
					{
						PushSavedData(user, buffer, memStream, (ESaveResult pushResult, ECloudSyncSaveResult syncResult) =>
						{
							if (pushResult == ESaveResult.Success)
							{
								// After a successful push, the buffer counts as loaded, because
								// its cache now matches what was stored.
								MarkBuferLoaded(user, buffer);
							}

							onSaved.SafeInvoke(pushResult);
						});
					}
					else
					{
						onSaved.SafeInvoke(saveResult);
					}
				}
			}
		}


		/// <summary>
		/// Passer-by method to invoke code blocks only when the manager has finished a save/load/other operation.
		/// </summary>
		/// <param name="callback"></param>
		public static void SafeAction(Action callback)
		{
			if (state == EState.None)
			{
				callback.SafeInvoke();
			}
			else
			{
				onBecomeAvailable += callback;
			}
		}


		/// <summary>
		/// Retrieves the folder that contains the persistent data of the game.
		/// This is the designated place to store any user-owned state.
		/// </summary>
		/// <param name="result">Will contain the path.</param>
		/// <returns>True if we could get the folder's absolute path, false otherwise.</returns>
		public static bool GetPersistentDataAbsolutePath(ref BishopString result)
		{
			return GetPersistentDataAbsolutePath(CrossPlatformUser.MainUser, ref result);
		}


		/// <summary>
		/// Retrieves the folder that contains the persistent data of the game, for a given user.
		/// This is the designated place to store any user-owned state.
		/// </summary>
		/// <param name="user">The user account.</param>
		/// <param name="result">Will contain the path.</param>
		/// <returns>True if we could get the folder's absolute path, false otherwise.</returns>
		public static bool GetPersistentDataAbsolutePath(CrossPlatformUser user, ref BishopString result)
		{
			return GetInstance().GetPersistentDataPath(user, ref result);
		}


		/// <summary>
		/// Appends a folder or a file name at the end of the persistent data path.
		/// </summary>
		/// <param name="path">The path that we want to add to the folder. No need to add "/" or "\" manually.</param>
		/// <param name="result">Will contain the absolute path.</param>
		/// <returns></returns>
		public static bool AppendToPersistentData(BishopString path, ref BishopString result)
		{
			return AppendToPersistentData(CrossPlatformUser.MainUser, path, ref result);
		}


		/// <summary>
		/// Appends a folder or a file name at the end of the persistent data path, for a given user.
		/// </summary>
		/// <param name="user">The user account.</param>
		/// <param name="path">The path that we want to add to the folder. No need to add "/" or "\" manually.</param>
		/// <param name="result">Will contain the absolute path.</param>
		/// <returns></returns>
		public static bool AppendToPersistentData(CrossPlatformUser user, BishopString path, ref BishopString result)
		{
			// GetLength is never negative, so in practice only null is rejected here.
			if (path == null || path.GetLength() < 0)
			{
				return false;
			}

			if (GetInstance().GetPersistentDataPath(user, ref result) == false)
			{
				return false;
			}

			// Strips leading separators because the base path already ends with exactly one.
			path.TrimStart(POSSIBLE_PATH_SEPARATORS);
			result.Append((string)path);
			return true;
		}


		/// <summary>
		/// Returns a path relative to the persistent data folder of the game.
		/// </summary>
		/// <param name="path">The absolute path that we want to convert.</param>
		/// <param name="result">Will contain the relative path.</param>
		/// <returns>False if the absolute path is invalid.</returns>
		public static bool AbsolutePathToPersistentDataRelativePath(BishopString path, ref BishopString result)
		{
			return AbsolutePathToPersistentDataRelativePath(CrossPlatformUser.MainUser, path, ref result);
		}


		/// <summary>
		/// Returns a path relative to the persistent data folder of the game, for a given user.
		/// </summary>
		/// <param name="user">The user account.</param>
		/// <param name="path">The absolute path that we want to convert.</param>
		/// <param name="result">Will contain the relative path.</param>
		/// <returns>False if the absolute path is invalid.</returns>
		public static bool AbsolutePathToPersistentDataRelativePath(CrossPlatformUser user, BishopString path, ref BishopString result)
		{
			if (GetInstance().GetPersistentDataPath(user, ref result) == false)
			{
				return false;
			}

			// Removes every occurrence of the base path, not only a leading prefix. A path outside
			// the folder comes back unchanged, and the method still returns true.
			result.Recycle(path.ToString().Replace(result.ToString(), string.Empty));
			return true;
		}


		/// <summary>
		/// Writes a file to the disk.
		/// </summary>
		/// <param name="path">The absolute path of the file.</param>
		/// <param name="data">The data to write.</param>
		/// <param name="onResult">Callback denoting whether we could successfully save the file.</param>
		public static void SaveRawFile(string path, byte[] data, Action<ESaveResult> onResult)
		{
			// Empty data is rejected, so raw files are never written with zero bytes.
			if (string.IsNullOrEmpty(path) || data == null || data.Length < 1)
			{
				onResult.SafeInvoke(ESaveResult.BadBufferData);
				return;
			}
			
			SaveRawFile_Unchecked(path, data, onResult);
		}

		
		private static void SaveRawFile_Unchecked(string path, byte[] data, Action<ESaveResult> onResult)
		{
			if (state == EState.None)
			{
				var inst = GetInstance();
				inst.StartHandlingRawFile_Internal(true, path);
				GetInstance().SaveFile(path, data, (ESaveResult res) =>
				{
					inst.FinishHandlingRawFile_Internal(res, path);
					onResult.SafeInvoke(res);
				});
			}
			else
			{
				onBecomeAvailable += () =>
				{
					SaveRawFile_Unchecked(path, data, onResult);
				};
			}
		}


		/// <summary>
		/// Will load a file from the disk.
		/// </summary>
		/// <param name="path">The absolute path of the file.</param>
		/// <param name="onResult">
		/// Callback with result and data. If ELoadResult is SUCCESS, the data is valid. Otherwise, the data is null.
		/// </param>
		public static void LoadRawFile(string path, Action<ELoadResult, byte[]> onResult)
		{
			if (string.IsNullOrEmpty(path))
			{
				onResult.SafeInvoke(ELoadResult.BadBufferData, null);
				return;
			}
			
			LoadRawFile_Unchecked(path, onResult);
		}

		private static void LoadRawFile_Unchecked(string path, Action<ELoadResult, byte[]> onResult)
		{
			if (state == EState.None)
			{
				var inst = GetInstance();
				inst.StartHandlingRawFile_Internal(false, path);
				GetInstance().LoadFile(path, (ELoadResult res, byte[] data) =>
				{
					inst.FinishHandlingRawFile_Internal(res, path);
					onResult.SafeInvoke(res, data);
				});
			}
			else
			{
				onBecomeAvailable += () =>
				{
					LoadRawFile_Unchecked(path, onResult);
				};
			}
		}


		/// <summary>
		/// Will check if a given file exists on disk.
		/// </summary>
		/// <param name="path">The absolute path of the file.</param>
		/// <returns>True if the file exists and false otherwise.</returns>
		public static bool RawFileExists(string path)
		{
			if (string.IsNullOrEmpty(path))
			{
				return false;
			}
			
			return GetInstance().FileDoesExist(path);
		}


		/// <summary>
		/// Will list all files inside a folder, by default without searching inside any child folders.
		/// </summary>
		/// <param name="folder">The folder's absolute path.</param>
		/// <param name="files">Will contain the list of files.</param>
		/// <param name="pattern">If not null, filter the files based on this pattern.</param>
		/// <param name="option">Should we search child folders as well? False by default.</param>
		/// <param name="cumulative">If true, we will add files to the provided list. Otherwise, we'll clear it first.</param>
		/// <returns>True if we could list files or false otherwise.</returns>
		public static bool ListFilesInFolder(string folder, ref List<string> files, string pattern = null,
			SearchOption option = SearchOption.TopDirectoryOnly, bool cumulative = false)
		{
			// The list is cleared or created before the folder check, so a false return still
			// leaves it prepared.
			if (files == null)
			{
				files = new List<string>();
			}
			else if (cumulative == false)
			{
				files.Clear();
			}
			
			if (string.IsNullOrEmpty(folder))
			{
				return false;
			}
			
			return GetInstance().ListFiles(folder, ref files, pattern, option);
		}
		
		
		/// <summary>
		/// Changing the state to Saving fires onStateChanged before the start events.
		/// </summary>
		private void StartSaving_Internal(CrossPlatformUser user, string buffer, Savable savable)
		{
			state = EState.Saving;
			if (savable == null)
			{
				onStartSavingBuffer.SafeInvoke(user, buffer);
			}
			else
			{
				onStartSavingSavable.SafeInvoke(user, buffer, savable);
			}
			
			onStartSaving.SafeInvoke(user, buffer);
		}
		
		
		private void FinishSaving_Internal(ESaveResult result, CrossPlatformUser user, string buffer, Savable savable)
		{
			if (savable == null)
			{
				onFinishSavingBuffer.SafeInvoke(result, user, buffer);
			}
			else
			{
				onFinishSavingSavable.SafeInvoke(result, user, buffer, savable);
			}
			
			
			onFinishSaving.SafeInvoke(result, user, buffer);
			// The state is reset only after the finish events, so handlers run while the state is
			// still busy, and queued actions run after them.
			state = EState.None;
		}


		private void StartLoading_Internal(CrossPlatformUser user, string buffer, Savable savable)
		{
			state = EState.Loading;
			if (savable == null)
			{
				onStartLoadingBuffer.SafeInvoke(user, buffer);
			}
			else
			{
				onStartLoadingSavable.SafeInvoke(user, buffer, savable);
			}
			
			onStartLoading.SafeInvoke(user, buffer);
		}
		
		
		private void FinishLoading_Internal(ELoadResult result, CrossPlatformUser user, string buffer, Savable savable)
		{
			if (savable == null)
			{
				onFinishLoadingBuffer.SafeInvoke(result, user, buffer);
			}
			else
			{
				onFinishLoadingSavable.SafeInvoke(result, user, buffer, savable);
			}
			
			onFinishLoading.SafeInvoke(result, user, buffer);
			state = EState.None;
		}


		private void StartHandlingRawFile_Internal(bool isSaving, string path)
		{
			if (isSaving)
			{
				state = EState.WritingRawFile;
				onStartWritingRawFile.SafeInvoke(path);
			}
			else
			{
				state = EState.ReadingRawFile;
				onStartReadingRawFile.SafeInvoke(path);
			}
		}
		
		
		private void FinishHandlingRawFile_Internal(ELoadResult result, string path)
		{
			onFinishReadingRawFile.SafeInvoke(result, path);
			state = EState.None;
		}
		
		
		private void FinishHandlingRawFile_Internal(ESaveResult result, string path)
		{
			onFinishWritingRawFile.SafeInvoke(result, path);
			state = EState.None;
		}
	}
}
