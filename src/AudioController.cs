using System.Collections.Generic;
using DarkTonic.MasterAudio;
using UnityEngine;
using UnityEngine.Audio;
using TelmeTra;

/// <summary>
/// Controller for audio in the game
/// </summary>
/// * dependecies: 
///     - Assets/Audio/Prefabs/ROW/
///         - WorldSoundPrefab.prefab
///         - MusicPlaylistPrefab.prefab
/// * This is handled as a Gameplay singleton, and is destroyed on Main Menu load. It needs to be on the Singletons list only if it used *for an important scene*
/// Singletons.cs should be the only one to call on this
public class AudioController : MonoBehaviour
{
	public const EAudioSnapshot DEFAULT_SNAPSHOT = EAudioSnapshot.Default;

	/// <summary>
	/// Default transition time for all cases.
	/// </summary>
	public const float DEFAULT_TRANSITION_DURATION = 0.25f;
	/// <summary>
	/// Transition time for switching in/out of the deafened mode.
	/// </summary>
	public const float DEAFENED_MODE_TRANSITION_DURATION = 0.2f;
	/// <summary>
	/// Lower than any possible snapshot priority. Used to prepare a snapshot to be deactivated.
	/// </summary>
	public const int WORST_PRIORITY = int.MinValue;
	public const int NUM_SNAPSHOTS_ALLOC = 8;

	#region All-important fields
	/// <summary>
	/// Cache containing all possible audio snapshots from the EAudioSnapshot enum.
	/// </summary>
	public readonly static EAudioSnapshot[] SNAPSHOTS = (EAudioSnapshot[])System.Enum.GetValues(typeof(EAudioSnapshot));
	#endregion

	#region Prefabs
	public GameObject worldSoundPrefab;
	public GameObject musicPlaylistPrefab;

	private PlaylistController musicPlaylistController;
	private PlaylistController sfxPlaylistController;
	#endregion

	#region Fields for snapshot management.
	/// <summary>
	/// Instance of the class that receives custom audio events.
	/// </summary>
	private CustomAudioEventsReceiver introReceiver;

	/// <summary>
	/// Contains every audio mixer snapshot.
	/// </summary>
	private Dictionary<EAudioSnapshot, SnapshotData> allSnapshots;

	/// <summary>
	/// Points to the current audio mixer snapshot (the one that's running at the moment)
	/// </summary>
	private SnapshotData activeSnapshot;

	// When > 0, the game is in deafened mode.
	private int deafenedModeCounter;
	#endregion

	/// <summary>
	/// Get the audio mixer. This function will try to find the audio mixer if it's not currently defined.
	/// </summary>
	/// <returns></returns>
	public static AudioMixer GetAudioMixer()
	{
		if (s_AudioMixer == null)
		{
			var singleton = Singletons.audioMixer;
			// Cached statically, so the lookup happens once per domain; a null result is retried
			// on every later call.
			s_AudioMixer = singleton ?? FindObjectOfType<AudioMixer>();
		}

		return s_AudioMixer;
	}

	/// <summary>
	/// Wraps all the snapshot information in a tidy struct. Loads the prefabs.
	/// </summary>
	void Awake()
	{
		deafenedModeCounter = 0;
		allSnapshots = new Dictionary<EAudioSnapshot, SnapshotData>(NUM_SNAPSHOTS_ALLOC);

		// One entry per enum value whose mixer snapshot exists; values with no matching snapshot
		// in the mixer are skipped and later requests for them are ignored.
		foreach (var compositeSnapshot in SNAPSHOTS)
		{
			var toAdd = new SnapshotData(compositeSnapshot);
			if (!toAdd.HasValidData())
				continue;

			// Only the Default value starts active, so this picks up Default when the mixer has it
			// and leaves activeSnapshot null otherwise.
			if (activeSnapshot == null && toAdd.isActive)
			{
				activeSnapshot = toAdd;
			}

			allSnapshots.Add(toAdd.value, toAdd);
		}

		GameObject sfxController = GameObject.Find("SFXPlaylistController");
		if (sfxController != null)
		{
			sfxPlaylistController = sfxController.GetComponent<PlaylistController>();
		}

		// The music controller is created from the prefab and survives scene loads, while the SFX
		// controller is only found by name in the current scene and may stay null.
		GameObject musicController = GameObject.Instantiate<GameObject>(this.musicPlaylistPrefab);
		musicController.name = "MusicPlaylistController";
		this.musicPlaylistController = musicController.GetComponent<PlaylistController>();
		GameObject.DontDestroyOnLoad(musicController);
	}

	void OnDestroy()
	{
		if (musicPlaylistController != null)
		{
			Destroy(musicPlaylistController.gameObject);
		}
	}

	/// <summary>
	/// Spawn a clip at the specified location with default params
	/// </summary>
	/// <param name="clip">Clip.</param>
	/// <param name="position">Position.</param>
	public WorldSound PlaySoundAtLocation(string clip, Vector3 position)
	{ 
		return PlaySoundAtLocation(clip, position, 10.0f, 20.0f, 0, 1.0f);
	}

	public WorldSound PlaySoundAtLocation(string clip, Vector3 position, float minRadius, float maxRadius)
	{ 
		return PlaySoundAtLocation(clip, position, minRadius, maxRadius, 0, 1.0f);
	}
	/// <summary>
	/// Spawn a clip at the specified location with default params
	/// </summary>
	/// <param name="clip">Clip.</param>
	/// <param name="position">Position.</param>
	public WorldSound PlaySoundAtLocation(string clip, Vector3 position, float minRadius, float maxRadius, float minVolume, float maxVolume)
	{
		GameObject newWorldSound = Instantiate(worldSoundPrefab);
		newWorldSound.transform.parent = this.transform;
		newWorldSound.transform.position = position;
		newWorldSound.name = "WorldSound-"+clip;

		WorldSound worldSoundObj = newWorldSound.GetComponent<WorldSound>();

		MasterAudioGroup group = MasterAudio.GrabGroup(clip);

		worldSoundObj.minRadius = minRadius;
		worldSoundObj.maxRadius = maxRadius;
		worldSoundObj.minVolume = minVolume;
		// The volume is capped at the group's master volume, e.g. maxVolume 1.0 with a group at
		// 0.6 gives 0.6. A missing group makes this throw.
		worldSoundObj.maxVolume = maxVolume < group.groupMasterVolume ? maxVolume: group.groupMasterVolume;

		PlaySoundResult result = worldSoundObj.Play(clip);
		return worldSoundObj;
	}

	public PlaySoundResult PlaySound(string soundGroup)
	{
		return MasterAudio.PlaySound(soundGroup, 1f, null, 0f, null, false, false);
	}

	public PlaySoundResult PlaySound(string soundGroup, float volume)
	{
		return MasterAudio.PlaySound(soundGroup, volume, null, 0f, null, false, false);
	}

	public void PauseSound(string soundGroup)
	{
		MasterAudio.PauseSoundGroup(soundGroup);
	}

	public void ResumeSound(string soundGroup)
	{
		MasterAudio.UnpauseSoundGroup(soundGroup);
	}

	public void StopAllOfSound(string soundGroup)
	{
		MasterAudio.StopAllOfSound(soundGroup);
	}

	public bool IsSoundPlaying(string soundGroup)
	{
		var group = MasterAudio.GrabGroup(soundGroup);
		// This reports whether any variation of the group is currently playing.
		return group != null && MasterAudio.IsSoundGroupPlaying(soundGroup);
	}

	public AudioSource GetPlayingSource(string soundGroup)
	{
		// The false argument asks Master Audio not to log when the group is missing, so an unknown
		// name just returns null.
		var group = MasterAudio.GrabGroup(soundGroup, false);
		if (group != null && group.selectedVariationIndex >= 0)
		{
			return group.groupVariations[group.selectedVariationIndex].VarAudio;
		}

		return null;
	}

	public void FadeSoundTo(string soundGroup, float volume, float time)
	{
		//Don't do this if approaching Unity life-time
		if (MasterAudio.SafeInstance != null && MasterAudio.SoundsReady)
		{
			MasterAudio.FadeSoundGroupToVolume(soundGroup, volume, time);
		}
	}

	public void SetGroupToVolume(string soundGroup, float volume)
	{
		//Don't do this if approaching Unity life-time
		if (MasterAudio.SafeInstance != null && MasterAudio.SoundsReady)
		{
			MasterAudio.SetGroupVolume(soundGroup, volume);
		}
	}

	public void RefillSoundPool(string soundGroup)
	{
		//Don't do this if approaching Unity life-time
		if (MasterAudio.SafeInstance != null && MasterAudio.SoundsReady)
		{
			MasterAudio.RefillSoundGroupPool(soundGroup);
		}
	}

	/// <summary>
	/// Begin playing clips from the given playlist.
	/// </summary>
	/// <param name="playlist">Playlist.</param>
	public void PlayMusic(string playlist)
	{
		musicPlaylistController.StartPlaylist(playlist);
	}

	/// <summary>
	/// Stop the given playlist prematurely.
	/// </summary>
	public void StopMusic()
	{
		musicPlaylistController.StopPlaylist();
	}

	/// <summary>
	/// Pause the given playlist.
	/// </summary>
	public void PauseMusic()
	{
		musicPlaylistController.PausePlaylist();
	}

	/// <summary>
	/// Resume the given playlist if it was paused.
	///	If this function is triggered while the volume is being faded, the time specified should be 0.
	/// </summary>
	public void ResumeMusic()
	{
		musicPlaylistController.UnpausePlaylist();
	}

	public void FadeMusicToVolume(float vol, float time)
	{
		musicPlaylistController.FadeToVolume(vol, time);
	}

	public void SetMusicVolume(float vol)
	{
		musicPlaylistController.PlaylistVolume = vol;
	}

	public bool IsMusicPlaying()
	{
		// Throws if no playlist source has been set up yet.
		return musicPlaylistController.CurrentPlaylistSource.isPlaying;
	}

	public void StartSFXList(string list)
	{
		sfxPlaylistController.StartPlaylist(list);
	}

	public void StopSFXList()
	{
		sfxPlaylistController.StopPlaylist();
	}

	public void FadeSFXList(float volume, float time)
	{
		sfxPlaylistController.FadeToVolume(volume, time);
	}

	public void SetSFXListVolume(float volume)
	{
		sfxPlaylistController.PlaylistVolume = volume;
	}

	public bool IsSFXListPlaying()
	{
		return sfxPlaylistController.CurrentPlaylistSource.isPlaying;
	}

	// Deafened state is stored by counting the number of active requests for it.
	#region Deafened mode
	public bool IsInDeafenedMode() { return deafenedModeCounter > 0; }
	/// <summary>
	/// Toggle the deafened mode. Re-evaluates the active audio mixer snapshot upon changing.
	/// </summary>
	/// <param name="active"></param>
	public void SetDeafenedMode(bool active)
	{
		var wasInDeafenedMode = IsInDeafenedMode();
		if (active)
		{
			// Requests are counted, so two callers that each turn it on need two turn-off calls
			// before the mixer leaves deafened mode.
			deafenedModeCounter++;
		}
		else if (--deafenedModeCounter < 0)
		{
			// An extra turn-off call is clamped at zero so it cannot hide a later turn-on request.
			deafenedModeCounter = 0;
		}

		var isInDeafenedMode = IsInDeafenedMode();
		// The mixer is only touched when the on/off state actually flips, e.g. a counter going 1
		// to 2 does nothing.
		if (wasInDeafenedMode != isInDeafenedMode && activeSnapshot != null)
		{
			activeSnapshot.ChangeDeafenedMode(isInDeafenedMode, DEAFENED_MODE_TRANSITION_DURATION);
		}
	}
	#endregion

	#region Snapshot management
	/// <summary>
	/// Request an audio mixer snapshot with the given priority. The highest-priority active snapshot is the one that plays.
	/// </summary>
	public void AddSnapshotTransition(EAudioSnapshot snapshot, float duration, int priority)
	{
		// In the Ghostfields level the FocusVO request is redirected to the GhostfieldsVO
		// snapshot.
		if (snapshot == EAudioSnapshot.FocusVO && Singletons.levelManager != null && Singletons.levelManager.currentLevel == ELevel.A3L01_The_Ghostfields)
		{
			snapshot = EAudioSnapshot.GhostfieldsVO;
		}

		SnapshotData data;
		if (!allSnapshots.TryGetValue(snapshot, out data))
			return;

		data.transition = duration;
		if (data.isActive)
		{
			// Re-adding an active snapshot only raises its priority and never lowers it; the
			// duration is still overwritten and applies the next time it is activated.
			if (priority > data.priority)
			{
				data.priority = priority;
			}
		}
		else
		{
			data.isActive = true;
			data.priority = priority;
			// A tie with the running snapshot does not switch, so the one that became active first
			// keeps playing.
			if (activeSnapshot == null || data.priority > activeSnapshot.priority)
			{
				ActivateSnapshotTransition(data);
			}
		}
	}

	/// <summary>
	/// Withdraw the request for an audio mixer snapshot. If it was the running one, the next best snapshot takes over.
	/// </summary>
	public void RemoveSnapshotTransition(EAudioSnapshot snapshot, bool doOverrideTransitionDuration = false, float transition = DEFAULT_TRANSITION_DURATION)
	{
		if (snapshot == EAudioSnapshot.FocusVO && Singletons.levelManager != null && Singletons.levelManager.currentLevel == ELevel.A3L01_The_Ghostfields)
		{
			// Mirrors the redirect in AddSnapshotTransition so the GhostfieldsVO request is
			// withdrawn; the call below then removes FocusVO too.
			RemoveSnapshotTransition(EAudioSnapshot.GhostfieldsVO, doOverrideTransitionDuration, transition);
		}

		SnapshotData data;
		if (!allSnapshots.TryGetValue(snapshot, out data))
			return;

		// Resetting to WORST_PRIORITY keeps an inactive entry from winning any priority comparison
		// if it is reactivated.
		data.transition = DEFAULT_TRANSITION_DURATION;
		data.priority = WORST_PRIORITY;
		if (data.isActive)
		{
			data.isActive = false;
			// Removing a snapshot that is not the running one needs no mixer change.
			if (ReferenceEquals(activeSnapshot, data))
			{
				ReEvaluateActiveSnapshot(doOverrideTransitionDuration, transition);
			}
		}
	}

	/// <summary>
	/// Find the active snapshot with the highest priority, falling back to the default one, and switch to it.
	/// </summary>
	private void ReEvaluateActiveSnapshot(bool doOverrideTransitionDuration = false, float transitionDuration = DEFAULT_TRANSITION_DURATION)
	{
		SnapshotData best = null;
		foreach (var pair in allSnapshots)
		{
			if (pair.Value.isActive && (best == null || pair.Value.priority > best.priority))
			{
				best = pair.Value;
			}
		}

		var usingFallback = best == null;
		if (best == null)
		{
			// With nothing active, this falls back to Default, even when Default itself was
			// removed.
			allSnapshots.TryGetValue(EAudioSnapshot.Default, out best);
		}

		if (best != null)
		{
			if (doOverrideTransitionDuration)
			{
				best.transition = transitionDuration;
			}
			else if (usingFallback)
			{
				// A fallback uses the default duration rather than whatever duration was last
				// stored on Default.
				best.transition = DEFAULT_TRANSITION_DURATION;
			}
		}

		ActivateSnapshotTransition(best);
	}

	private void ActivateSnapshotTransition(SnapshotData snapshot)
	{
		// Reselecting the running snapshot does nothing, so no transition is restarted.
		if (snapshot == null || ReferenceEquals(snapshot, activeSnapshot))
			return;

		activeSnapshot = snapshot;
		activeSnapshot.ActivateSnapshot(IsInDeafenedMode());
	}
	#endregion

	private class SnapshotData
	{
		public const string DEAFENED_SNAPSHOT_PREFIX = "Deafened";

		public bool isActive;
		public AudioMixerSnapshot snapshot, deafened;

		/// <summary>
		/// The one-element arrays are shared, so TransitionToSnapshots gets no new allocation per
		/// call; this relies on main-thread use only.
		/// </summary>
		private static readonly float[] SINGLE_SNAPSHOT_WEIGHT = new float[] { 1.0f };
		private static BishopString s_SharedString = new BishopString();
		private static AudioMixerSnapshot[] s_SingleSnapshot = new AudioMixerSnapshot[1];

		public float transition;
		public int priority;
		public EAudioSnapshot value;

		public SnapshotData(EAudioSnapshot snapshot)
		{
			this.value = snapshot;
			this.isActive = (snapshot == EAudioSnapshot.Default);
			this.transition = DEFAULT_TRANSITION_DURATION;
			this.priority = this.isActive ? 0 : WORST_PRIORITY;

			var mixer = AudioController.GetAudioMixer();
			if (mixer == null)
			{
				return;
			}

			// Setup snapshot data
			var snapshotName = snapshot.ToString();
			this.snapshot = mixer.FindSnapshot(snapshotName);

			// Builds the name of the muffled variant, e.g. "Default" looks for "DeafenedDefault".
			s_SharedString.Recycle(DEAFENED_SNAPSHOT_PREFIX);
			s_SharedString.Append(snapshotName);
			var deafenedSnapshot = mixer.FindSnapshot(s_SharedString.ToString());
			// When no deafened variant exists, both fields point to the same snapshot and deafened
			// mode has no audible effect for it.
			this.deafened = deafenedSnapshot ?? this.snapshot;
		}

		public bool HasValidData()
		{
			return this.snapshot != null && this.deafened != null;
		}

		public void ChangeDeafenedMode(bool isDeafened, float transitionDuration)
		{
			// Skips a transition that would land on the same snapshot.
			if (this.snapshot == this.deafened)
				return;

			var temp = this.transition;
			this.transition = transitionDuration;

			ActivateSnapshot(isDeafened);

			// The temporary duration is used only for this switch; the stored transition is
			// restored for later priority changes.
			this.transition = temp;
		}

		/// <summary>
		/// Activate an audio mixer snapshot.
		/// </summary>
		public void ActivateSnapshot(bool isDeafened)
		{
			var mixer = AudioController.GetAudioMixer();
			if (mixer == null)
			{
				return;
			}

			s_SingleSnapshot[0] = (isDeafened ? this.deafened : this.snapshot);
			mixer.TransitionToSnapshots(s_SingleSnapshot, SINGLE_SNAPSHOT_WEIGHT, this.transition);
		}
	}

	private static AudioMixer s_AudioMixer = null;
}
