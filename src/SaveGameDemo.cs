/*
 * Demonstrates the save flow. Start waits until no user is refreshing or engaging, and engages a
 * local user if the main user isn't valid. It then builds numSlots slots and loads their buffers.
 * isReady turns true after the load callback, and isSaving allows one save at a time.
 */
using UnityEngine;
using System.IO;

using TelmeTra;
public class SaveGameDemo : MonoBehaviour
{
	private PlatformManager pm;

	internal SaveGameSlotDemo[] slots;
	internal bool isReady = false;

	private bool isSaving = false;

	public int numSlots = 5;


	void Awake()
	{
		pm = new PlatformManager();


	}

	void Start()
	{
		// If engaging fails, no slots are built and isReady stays false.
		CrossPlatformUser.WaitForNoUsersRefreshingOrEngaging( () =>
		{
			if(!CrossPlatformUser.MainUser.IsValidSafe())
			{
				if(CrossPlatformUser.MainUser != null)
				{
					CrossPlatformUser.MainUser.DisengagePlayer(true);
				}
				CrossPlatformUser user = CrossPlatformUser.CreateLocalUser();
				user.EngagePlayer( 0, (bool success) =>
				{
					if(success)
					{
						user.Refresh(null);

						// Waits again so the refresh has finished before CreateSaveSlots checks
						// the main user.
						CrossPlatformUser.WaitForNoUsersRefreshingOrEngaging( CreateSaveSlots );

					}
				});
			}
			else
			{
				CreateSaveSlots();
			}
		});
	}



	private void CreateSaveSlots()
	{
		if(!CrossPlatformUser.MainUser.IsValidSafe()) {return;}
		// Reset so callers ignore the new slots until OnLoaded runs, which sets it whatever the
		// load result.
		isReady = false;
		slots = new SaveGameSlotDemo[numSlots];
		for(int i = 0; i < slots.Length; i++)
		{
			slots[i] = new SaveGameSlotDemo( CrossPlatformUser.MainUser, i );
		}
		SaveGameManager.LoadAllBuffers( CrossPlatformUser.MainUser, false, OnLoaded );
	}



	public void SaveAllSlots()
	{
		if(isSaving) {return;}
		isSaving = true;

		// All slots share BUFFER_NAME, so this single call saves that buffer.
		SaveGameManager.SaveBufferForUser( CrossPlatformUser.MainUser, SaveGameSlotDemo.BUFFER_NAME, OnSave );
		
	}



	void OnLoaded(ELoadResult result)
	{
		isReady = true;
	}
	void OnSave(ESaveResult result)
	{
		isSaving = false;
	}
}

/// Example implementation of a Savable
internal class SaveGameSlotDemo : Savable
{
	public const string BUFFER_NAME = "testsave";
	private const ulong BASE_ID = 100;

	public int progression;




	/// <summary>
	/// Each slot gets its own id offset from BASE_ID; for example, slot 2 becomes 102.
	/// </summary>
	public SaveGameSlotDemo(CrossPlatformUser user, int slot) : base(user, BASE_ID + (ulong)slot, true){}

	public override string bufferName { get{ return BUFFER_NAME; } }

	/// <summary>
	/// Writes one 4-byte int that Read must consume in the same layout; version is unused.
	/// </summary>
	public override void Write(BinaryWriter writer, int version)
	{
		writer.Write( progression );
	}

	public override void Read(BinaryReader reader, int version)
	{
		progression = reader.ReadInt32();
	}

	public override void ResetData()
	{
		progression = 0;
	}
}
