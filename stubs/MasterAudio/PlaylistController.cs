// Stand-in for DarkTonic's Master Audio (audio plug-in): a playlist controller plays the songs of a playlist
// (declared on the MasterAudio object) one after another on its AudioSource, each for its clip's length (a
// missing clip lasts 0 s), with pause and a volume fade run over real time. Nothing is heard.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace DarkTonic.MasterAudio
{
    /// <summary>A named list of songs.</summary>
    [Serializable]
    public class Playlist
    {
        public string playlistName;
        public List<AudioClip> songs = new List<AudioClip>();
        public bool loopPlaylist = true;
    }

    public class PlaylistController : MonoBehaviour
    {
        /// <summary>The controller's own volume, multiplied by MasterAudio.PlaylistMasterVolume.</summary>
        public float playlistVolume = 1f;

        private static readonly List<PlaylistController> instances = new List<PlaylistController>();

        private AudioSource source;
        private Playlist currentPlaylist;
        private int songIndex;
        private float position;
        private bool isPaused;

        private VolumeFade fade;

        private void Awake()
        {
            source = GetComponent<AudioSource>();
            if (source == null)
            {
                source = gameObject.AddComponent<AudioSource>();
            }
            currentPlaylist = null;
            isPaused = false;
            fade = null;
            instances.Add(this);
            ApplyVolume();
        }

        private void OnDestroy()
        {
            instances.Remove(this);
        }

        /// <summary>The AudioSource the current song plays on.</summary>
        public AudioSource CurrentPlaylistSource => source;

        public float PlaylistVolume
        {
            get { return playlistVolume; }
            set
            {
                fade = null;
                playlistVolume = value;
                ApplyVolume();
            }
        }

        internal bool IsPaused => isPaused && source != null && !source.isPlaying;

        internal static void RefreshAllVolumes()
        {
            foreach (PlaylistController controller in instances)
            {
                if (controller != null) controller.ApplyVolume();
            }
        }

        #region Playlist

        /// <summary>Plays the named playlist (one of MasterAudio's musicPlaylists) from its first song.</summary>
        public void StartPlaylist(string playlistName)
        {
            MasterAudio ma = MasterAudio.SafeInstance;
            Playlist playlist = ma != null ? ma.musicPlaylists.Find(p => p != null && p.playlistName == playlistName) : null;
            if (playlist == null)
            {
                Debug.LogError("MasterAudio: no playlist named '" + playlistName + "'.");
                return;
            }
            currentPlaylist = playlist;
            PlaySong(0);
        }

        public void StopPlaylist()
        {
            source.Stop();
            currentPlaylist = null;
            isPaused = false;
        }

        public void PausePlaylist()
        {
            if (currentPlaylist == null || isPaused)
            {
                return;
            }
            isPaused = true;
            // The AudioSource is stopped, not paused, so UnpausePlaylist plays the clip again from
            // its start; Master Audio pauses the song and resumes it where it stopped.
            source.Stop();
        }

        public void UnpausePlaylist()
        {
            if (!isPaused)
            {
                return;
            }
            isPaused = false;
            source.Play();
        }

        /// <summary>Fades PlaylistVolume to targetVolume over fadeTime seconds; at once when fadeTime is 0.</summary>
        public void FadeToVolume(float targetVolume, float fadeTime)
        {
            if (fadeTime <= 0f)
            {
                PlaylistVolume = targetVolume;
                return;
            }
            fade = new VolumeFade(playlistVolume, targetVolume, fadeTime);
        }

        private void PlaySong(int index)
        {
            if (currentPlaylist.songs.Count == 0)
            {
                Debug.LogWarning("MasterAudio: playlist '" + currentPlaylist.playlistName + "' has no songs.");
                StopPlaylist();
                return;
            }
            songIndex = index;
            position = 0f;
            isPaused = false;
            source.clip = currentPlaylist.songs[index];
            source.loop = false;
            source.Play();
        }

        #endregion

        private void ApplyVolume()
        {
            if (source != null)
            {
                source.volume = playlistVolume * MasterAudio.PlaylistMasterVolume;
            }
        }

        private void Update()
        {
            float dt = Time.unscaledDeltaTime;

            if (fade != null)
            {
                playlistVolume = fade.Step(dt);
                ApplyVolume();
                if (fade.Done)
                {
                    fade = null;
                }
            }

            if (currentPlaylist == null || isPaused)
            {
                return;
            }
            if (!source.isPlaying)
            {
                // Stopped from outside: the playlist is over.
                currentPlaylist = null;
                return;
            }

            position += dt;
            float length = source.clip != null ? source.clip.length : 0f;
            if (position >= length)
            {
                if (songIndex + 1 < currentPlaylist.songs.Count)
                {
                    PlaySong(songIndex + 1);
                }
                else if (currentPlaylist.loopPlaylist)
                {
                    PlaySong(0);
                }
                else
                {
                    StopPlaylist();
                }
            }
        }
    }
}
