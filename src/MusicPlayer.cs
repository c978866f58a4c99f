/*
 * Plays named music tracks by switching between two player groups. The group that is playing is
 * faded out while the other starts the new track, so successive tracks alternate between groupA
 * and groupB. Track data is indexed by name once in Awake, and volume changes are passed to both
 * groups.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class MusicPlayer : MonoBehaviour {
	//------------------------------------------------------------------//
	// CONSTANTS														//
	//------------------------------------------------------------------//
	public const float FADE_DURATION = 0.5f;

	//------------------------------------------------------------------//
	// MEMBERS															//
	//------------------------------------------------------------------//
	public MusicData[] musics = null;
	public MusicPlayerGroup groupA = null;
	public MusicPlayerGroup groupB = null;

	/// <summary>
	/// Built in Awake; musics is nulled afterwards, so only this map holds the tracks from then on.
	/// A duplicate name makes Dictionary.Add throw.
	/// </summary>
	Dictionary<string, MusicData> musicsByName = null;

	//------------------------------------------------------------------//
	// PROPERTIES														//
	//------------------------------------------------------------------//
	MusicPlayerGroup playingGroup { get { return groupA.isPlaying ? groupA : groupB; } }
	MusicPlayerGroup notPlayingGroup { get { return !groupA.isPlaying ? groupA : groupB; } }
	public string playingMusic { get; private set; }

	//------------------------------------------------------------------//
	// GENERIC METHODS													//
	//------------------------------------------------------------------//
	void Awake() {
		musicsByName = new Dictionary<string, MusicData>();
		for (int i = 0; i < musics.Length; ++i) {
			musicsByName.Add(musics[i].name, musics[i]);
		}

		musics = null;
	}

	public void Play(string musicToPlay) {
		if (string.IsNullOrEmpty(musicToPlay))
			return;

		// Unknown names are ignored, leaving the current music playing.
		if (!musicsByName.ContainsKey(musicToPlay)) {
			return;
		}

		// Requesting the track already playing does nothing; names are compared without regard to
		// case.
		if (musicToPlay.Equals(playingMusic, StringComparison.OrdinalIgnoreCase)) {
			return;
		}

		playingMusic = musicToPlay;

		MusicPlayerGroup a = playingGroup;
		MusicPlayerGroup b = notPlayingGroup;

		a.Stop();

		MusicData data = musicsByName[musicToPlay];
		b.Play(data);
	}

	public void StopCurrentMusic() {
		playingGroup.Stop();
		playingMusic = null;
	}

	public void AdjustVolume(float vol) {
		groupA.AdjustVolume(vol);
		groupB.AdjustVolume(vol);
	}

	//------------------------------------------------------------------//
	// STRUCTS															//
	//------------------------------------------------------------------//
	[Serializable]
	public class MusicData {
		public string name;
		public ResourcesItemLoader[] clipsLoaders;
	}
}
