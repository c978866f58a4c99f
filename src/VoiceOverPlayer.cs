/*
 * Plays named voice-over sequences one item at a time. Each item raises onShowText, plays its
 * optional audio and arms a timer whose callback advances currentItem and plays the next item. The
 * state lives in currentSequence, currentClip, currentItem and the timer, and an empty
 * currentSequence means the player is idle. Finishing or stopping goes through
 * CompleteSequence_Internal, which resets that state, lifts the VO focus snapshot, clears the text
 * box with a null key and fires onSequenceCompleted. SetVoiceOverData must fill the table before
 * PlaySequence can start anything.
 */
using System.Collections.Generic;
using UnityEngine;

public class VoiceOverPlayer
{
    public VoiceOverPlayer()
    {
        currentSequence = string.Empty;
        currentClip = string.Empty;
        currentItem = 0;
        timer = new TimerWrapper();
    }

    /// <summary>
    /// Chains to the parameterless constructor first, so the timer and fields exist before the
    /// table is filled.
    /// </summary>
    public VoiceOverPlayer(VoiceOverData voiceOverData) : this()
    {
        SetVoiceOverData(voiceOverData);
    }

    /// <summary>
    /// Runs when the object is garbage-collected, stopping any sequence and dropping all
    /// subscribers.
    /// </summary>
    ~VoiceOverPlayer()
    {
        StopCurrentSequence();
        timer.SafeCancel();
        onShowText = null;
        onPlayAudio = null;
        onSequenceCompleted = null;
    }

    public string currentSequence { get; private set; }

    private Dictionary<string, VoiceOverSequenceData> sequencesData = new Dictionary<string, VoiceOverSequenceData>();
    private string currentClip;
    private int currentItem;
    private TimerWrapper timer;
    /// <summary>
    /// Private, so only WaitForCurrentSequence subscribes; it fires once for each sequence that
    /// ends while active.
    /// </summary>
    private System.Action onSequenceCompleted;

    public event System.Action<NarratorSetting, string> onShowText;
    public event System.Action<string> onPlayAudio;


    /// <summary>
    /// Stops the running sequence before replacing the table. Sequence names are the keys, so a
    /// duplicate or null name makes Dictionary.Add throw.
    /// </summary>
    public void SetVoiceOverData(VoiceOverData voiceOverData)
    {
        StopCurrentSequence();

        sequencesData = new Dictionary<string, VoiceOverSequenceData>();
        foreach (var data in voiceOverData.sequencesData)
        {
            sequencesData.Add(data.name, data);
        }
    }

    /// <summary>
    /// Gives null until SetVoiceOverData has filled the table with the sequence.
    /// </summary>
    public VoiceOverSequenceData GetSequence(string sequence)
    {
        if (sequencesData.TryGetValue(sequence, out VoiceOverSequenceData s))
        {
            return s;
        }
        return null;
    }

    public void PlaySequence(string voSequence)
    {
        // Does nothing during a speed run, and any current sequence keeps playing.
        if(Singletons.gameMode != null && Singletons.gameMode.isSpeedRun) { return; }

        // An unknown name is ignored without stopping the current sequence.
        if (!sequencesData.ContainsKey(voSequence)) return;

        // Stopping first fires completion for the old sequence while currentSequence still names
        // it, and resets the item index to 0 for the new one.
        StopCurrentSequence();
        currentSequence = voSequence;

        VoiceOverSequenceData data = sequencesData[voSequence];

        // Focus audio is needed when the sequence or any of its items has an audio ID.
        bool needsToFocusAudio = !string.IsNullOrEmpty(data.audioID);
        if (!needsToFocusAudio)
        {
            for (int i = 0; i < data.texts.Count; i++)
            {
                if (!string.IsNullOrEmpty(data.texts[i].audioID))
                {
                    needsToFocusAudio = true;
                    break;
                }
            }
        }

        bool disableFocus = false;
        if (Singletons.saveGame != null && Singletons.saveGame.settings != null)
        {
            // A VO volume of exactly 0 skips the focus snapshot.
            disableFocus = Singletons.saveGame.settings.GetFloatValue(ELightFallSetting.VolumeVO) == 0;
        }

        if (!disableFocus && needsToFocusAudio)
        {
            SafeCallback(() =>
            {
                Singletons.audio.AddSnapshotTransition(EAudioSnapshot.FocusVO, 0.5f, 8);
            });
        }

        // The sequence-level clip starts first; the first item with its own audio ID stops that
        // clip if it is still playing, because PlayClip_Internal replaces currentClip.
        PlayClip_Internal(data.audioID);
        PlayNextItem_Internal();
    }

    /// <summary>
    /// currentClip doubles as the MasterAudio sound group name. Only the audio is paused here; the
    /// item timer keeps running.
    /// </summary>
    public void PauseCurrentSequence()
    {
        if (string.IsNullOrEmpty(currentSequence)) return;
        if (!string.IsNullOrEmpty(currentClip))
        {
            SafeCallback(() =>
            {
                if (DarkTonic.MasterAudio.MasterAudio.SafeInstance != null && DarkTonic.MasterAudio.MasterAudio.SoundsReady)
                {
                    DarkTonic.MasterAudio.MasterAudio.PauseSoundGroup(currentClip);
                }
            });
        }
    }

    public void ResumeCurrentSequence()
    {
        if (string.IsNullOrEmpty(currentSequence)) return;
        if (!string.IsNullOrEmpty(currentClip))
        {
            SafeCallback(() =>
            {
                if (DarkTonic.MasterAudio.MasterAudio.SafeInstance != null && DarkTonic.MasterAudio.MasterAudio.SoundsReady)
                {
                    DarkTonic.MasterAudio.MasterAudio.UnpauseSoundGroup(currentClip);
                }
            });
        }
    }

    public void StopCurrentSequence()
    {
        if (string.IsNullOrEmpty(currentSequence)) return;
        if (!string.IsNullOrEmpty(currentClip))
        {
            SafeCallback(() =>
            {
                Singletons.audio.StopAllOfSound(currentClip);
            });
        }

        CompleteSequence_Internal();

    }

    /// <summary>
    /// When the player is idle, returns an operation that is already complete, with the callback
    /// already invoked. Otherwise both happen when the current sequence completes, unless the
    /// operation was canceled first, in which case the callback is skipped.
    /// </summary>
    public UnhandledOperation WaitForCurrentSequence(System.Action callback)
    {
        UnhandledOperation op = new UnhandledOperation(true);
        op.Run();

        if (!string.IsNullOrEmpty(currentSequence))
        {
            System.Action handler = null;
            handler = () =>
            {
                // The handler removes itself on its first call, so it reacts to one completion
                // only; the invocation list already running is unaffected.
                onSequenceCompleted -= handler;

                if (op.wasCanceled) return;

                op.Complete(true);
                callback.SafeInvoke();
            };
            onSequenceCompleted += handler;
        }
        else
        {
            op.Complete(true);
            callback.SafeInvoke();
        }

        return op;
    }


    /// <summary>
    /// Runs the action immediately on the caller's stack and adds no handling of its own.
    /// </summary>
    private void SafeCallback(System.Action doSomething)
    {
        doSomething();
    }

    private void PlayNextItem_Internal()
    {
        if (string.IsNullOrEmpty(currentSequence))
        {
            CompleteSequence_Internal();
            return;
        }

        List<VoiceOverInfo> texts = sequencesData[currentSequence].texts;
        // Example: with three texts, items 0, 1 and 2 play, then index 3 ends the sequence.
        if (currentItem >= texts.Count)
        {
            CompleteSequence_Internal();
            return;
        }

        float itemDuration = texts[currentItem].GetDuration();
        PlayItem_Internal(texts[currentItem], itemDuration);
    }

    private void PlayItem_Internal(VoiceOverInfo data, float preComputedDuration)
    {
        onShowText.SafeInvoke(data.narrator, data.locKey);

        PlayClip_Internal(data.audioID);

        // The timer callback increments currentItem and recurses, so items chain until the list
        // ends or CompleteSequence_Internal cancels the timer.
        timer.StartAutoTimer(preComputedDuration, () =>
        {
            currentItem++;
            PlayNextItem_Internal();
        }, true, GameUpdate.ETimerType.Time);
    }

    /// <summary>
    /// An empty ID keeps the current clip. A new ID stops the previous clip only if it is still
    /// playing, then plays the new clip and reports it.
    /// </summary>
    private void PlayClip_Internal(string clip)
    {
        if (string.IsNullOrEmpty(clip)) return;

        if (!string.IsNullOrEmpty(currentClip))
        {
            bool isPlaying = false;
            SafeCallback(() => { isPlaying = Singletons.audio.IsSoundPlaying(currentClip); });
            if (isPlaying) SafeCallback(() => { Singletons.audio.StopAllOfSound(currentClip); });
        }

        currentClip = clip;
        SafeCallback(() => { Singletons.audio.PlaySound(currentClip); });
        onPlayAudio?.Invoke(currentClip);
    }

    private void CompleteSequence_Internal()
    {
        // Captured before the reset below, so the completion event fires only when a sequence was
        // actually active and not on repeated stops.
        bool hasFinished = !string.IsNullOrEmpty(currentSequence);

        SafeCallback(() =>
        {
            Singletons.audio.RemoveSnapshotTransition(EAudioSnapshot.FocusVO, false, 0.25f);
        });

        currentSequence = string.Empty;
        currentClip = string.Empty;
        currentItem = 0;
        timer.SafeCancel();

        // Remove textbox
        onShowText.SafeInvoke(new NarratorSetting(), null);

        // Trigger sequence completed
        if (hasFinished)
        {
            // Raised after the state is cleared, so handlers see an idle player and may start
            // another sequence.
            onSequenceCompleted.SafeInvoke();
        }
    }

}
