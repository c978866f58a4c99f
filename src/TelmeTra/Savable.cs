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

		public Savable(global::CrossPlatformUser user, ulong uniqueId, bool autoRegisterSavable = true)
		{
			//replace any savable already tracked under this id for this user.
			Savable existing = GetSavableById(uniqueId, user);
			if(existing != null)
			{
				existing.UnregisterFromSaveGame();
			}
			this.user = user;
			this.id = uniqueId;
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
			int index = s_SavablesById.FindValue(uniqueId, (Info info) => object.ReferenceEquals(info.user, user));
			if(index >= 0)
			{
				return s_SavablesById.GetValuesUnchecked(uniqueId)[index].obj;
			}
			return null;
		}

		private static void TrackSavable(Savable obj)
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

		private static void StopTrackingSavable(Savable obj)
		{
			int index = s_SavablesById.FindValue(obj.id, (Info info) => object.ReferenceEquals(info.user, obj.user));
			// The index is not checked here; this relies on the object having been tracked before.
			s_SavablesById.RemoveValueAt(obj.id, index);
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
