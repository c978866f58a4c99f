using System;
using System.IO;

namespace TelmeTra
{
	/// <summary>
	/// Base for save-game objects. Each one is tracked in a static map keyed by its id and owning
	/// user, so each user has at most one live object per id.
	/// </summary>
	public abstract class Savable : ISavable
	{
		private ulong id;
		private bool includeCheckSum;

		/// <summary>
		/// The map holds only weak references through Info, so tracking alone never keeps a savable
		/// or its user alive.
		/// </summary>
		private static global::MultiMap<ulong, Info> s_SavablesById = new global::MultiMap<ulong, Info>();

		public abstract string bufferName { get; }

		public abstract void Write(BinaryWriter writer, int version);
		public abstract void Read(BinaryReader reader, int version);
		public abstract void ResetData();

		public global::CrossPlatformUser user { get; private set; }

		/// <summary>
		/// includeCheckSum stores a checksum after the savable's data, so data altered outside the
		/// game fails to load (see WriteWithCheckSum and ReadWithCheckSum).
		/// </summary>
		public Savable(global::CrossPlatformUser user, ulong uniqueId, bool autoRegisterSavable = true, bool includeCheckSum = false)
		{
			//replace any savable already tracked under this id for this user.
			Savable existing = GetSavableById(uniqueId, user);
			if(existing != null)
			{
				existing.UnregisterFromSaveGame();
			}
			this.user = user;
			this.id = uniqueId;
			this.includeCheckSum = includeCheckSum;
			// ResetData runs before tracking and registration, so the object starts with default
			// data before the save system can see it.
			this.ResetData();
			TrackSavable(this);
			if(autoRegisterSavable)
			{
				this.RegisterToSaveGame();
			}
		}

		/// <summary>
		/// The finalizer runs on the garbage collector's thread, so these static calls can run at
		/// any time relative to game code.
		/// </summary>
		~Savable()
		{
			SaveGameManager.UnregisterSavable(this, null);
			StopTrackingSavable(this);
		}

		public static Savable GetSavableById(ulong uniqueId, global::CrossPlatformUser user)
		{
			// Users are matched by reference, not by equality, and a collected user reads as null.
			lock(s_SavablesById)
			{
				int index = s_SavablesById.FindValue(uniqueId, (Info info) => object.ReferenceEquals(info.user, user));
				if(index >= 0)
				{
					return s_SavablesById.GetValuesUnchecked(uniqueId)[index].obj;
				}
				return null;
			}
		}

		private static void TrackSavable(Savable obj)
		{
			lock(s_SavablesById)
			{
				int index = s_SavablesById.FindValue(obj.id, (Info info) => object.ReferenceEquals(info.user, obj.user));
				if(index < 0)
				{
					s_SavablesById.AddValue(obj.id, new Info(obj));
				}
				else
				{
					// An entry already held for this id and user is overwritten instead of added a
					// second time.
					s_SavablesById.GetValuesUnchecked(obj.id)[index] = new Info(obj);
				}
			}
		}

		private static void StopTrackingSavable(Savable obj)
		{
			lock(s_SavablesById)
			{
				// Only this object's own entry is removed; once it is being finalized its weak
				// reference reads as null, so a dead entry under the same id is removed instead.
				int index = s_SavablesById.FindValue(obj.id, (Info info) => object.ReferenceEquals(info.obj, obj));
				if(index < 0)
				{
					index = s_SavablesById.FindValue(obj.id, (Info info) => info.obj == null);
				}
				if(index >= 0)
				{
					s_SavablesById.RemoveValueAt(obj.id, index);
				}
			}
		}

		/// <summary>
		/// Writes the data, followed by its checksum when the savable includes one.
		/// </summary>
		public void WriteWithCheckSum(BinaryWriter writer, int version)
		{
			if(!includeCheckSum)
			{
				Write(writer, version);
				return;
			}
			using(var memStream = new MemoryStream())
			{
				using(var dataWriter = new BinaryWriter(memStream))
				{
					Write(dataWriter, version);
					dataWriter.Flush();
					byte[] data = memStream.ToArray();
					writer.Write(data);
					writer.Write(ComputeCheckSum(data));
				}
			}
		}

		/// <summary>
		/// Reads the data, then checks it against the checksum stored after it when the savable
		/// includes one. On a mismatch the data is reset and the read throws, so the save system
		/// reports the data as corrupted.
		/// </summary>
		public void ReadWithCheckSum(BinaryReader reader, int version)
		{
			long start = reader.BaseStream.Position;
			Read(reader, version);
			if(!includeCheckSum)
			{
				return;
			}
			long end = reader.BaseStream.Position;
			uint storedCheckSum = reader.ReadUInt32();
			reader.BaseStream.Position = start;
			byte[] data = reader.ReadBytes((int)(end - start));
			reader.BaseStream.Position = end + sizeof(uint);
			if(ComputeCheckSum(data) != storedCheckSum)
			{
				ResetData();
				throw new InvalidDataException("Checksum mismatch in savable " + id);
			}
		}

		/// <summary>
		/// 32-bit FNV-1a hash of the bytes.
		/// </summary>
		private static uint ComputeCheckSum(byte[] data)
		{
			uint hash = 2166136261;
			for(int i = 0; i < data.Length; ++i)
			{
				hash = (hash ^ data[i]) * 16777619u;
			}
			return hash;
		}

		public virtual bool CanBeSaved()
		{
			return true;
		}

		public virtual bool CanBeLoaded()
		{
			return true;
		}

		public ulong GetUniqueId()
		{
			return this.id;
		}

		public void Save(Action<ESaveResult> callback = null)
		{
			SaveGameManager.SaveObject(this, callback);
		}

		public void Load(Action<ELoadResult> callback = null)
		{
			SaveGameManager.LoadObject(this, callback);
		}

		protected void RegisterToSaveGame()
		{
			SaveGameManager.RegisterSavable(this, null);
		}

		public void UnregisterFromSaveGame()
		{
			// Tracking stops only in the callback that SaveGameManager runs after unregistering.
			SaveGameManager.UnregisterSavable(this, () => StopTrackingSavable(this));
		}

		private class Info
		{
			private WeakReference userRef;
			private WeakReference objRef;

			public Info(Savable savable)
			{
				this.userRef = new WeakReference(savable.user);
				this.objRef = new WeakReference(savable);
			}

			public global::CrossPlatformUser user
			{
				get
				{
					return this.userRef.IsAlive ? (global::CrossPlatformUser)this.userRef.Target : null;
				}
			}

			public Savable obj
			{
				get
				{
					return this.objRef.IsAlive ? (Savable)this.objRef.Target : null;
				}
			}
		}
	}
}
