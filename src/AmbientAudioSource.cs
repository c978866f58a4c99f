/*
 * Plays a sound while the camera's main actor overlaps this object's 2D collider and the toggle is
 * interacting, and sets its volume and stereo pan each frame from where the actor stands between
 * the collider bounds (outer zone) and a smaller full-volume rectangle inside them. A static layer
 * shared by all instances runs one global ambience sound. Level load and unload events reset it,
 * and early and late update hooks reset and then apply its volume. Each playing instance ducks
 * that global sound, and the lowest request in a frame wins. Instances can also stop the global
 * sound through a blocker count that PlayGlobalAmbience counts back down. None of the static calls
 * do anything until InitGlobalAmbience has subscribed those handlers.
 */
using UnityEngine;
using System.Collections.Generic;        // List

using Camera2D;
using DarkTonic.MasterAudio;

public class AmbientAudioSource : InteractibleToggle {
    // CONSTS
    private const bool IS_AMBIENCE_FIXED_UPDATE = false;                 // i'm pretty sure that this either won't make a difference, or if so, it'll be better due to not being done in late update
    /// <summary>
    /// Floor for the global ambience volume: RefreshGlobalAmbienceVolume maps s_Volume 0..1 onto
    /// 0.25..1, e.g. s_Volume 0.4 gives 0.25 + 0.75 * 0.4 = 0.55.
    /// </summary>
    private const float MIN_GLOBAL_AMBIENCE_VOLUME = 0.25f;
    #region GLOBAL
    /// <summary>
    /// Read by OnLevelLoadedGlobal to decide whether the global sound starts; set back to true on
    /// level unload.
    /// </summary>
    private static bool s_AutoPlay = true;
    /// <summary>
    /// Sound ID for the global ambience; while it is null or empty, neither play path starts
    /// anything.
    /// </summary>
    private static string s_GlobalAmbience = null;
    private static PlaySoundResult s_GlobalPSR = null;
    /// <summary>
    /// Set once by InitGlobalAmbience; every public static entry point returns early until then,
    /// and the flag stops the handlers being subscribed twice.
    /// </summary>
    private static bool s_WasInit = false;
    /// <summary>
    /// Per-frame minimum of the requested global volumes: OnEarlyUpdateGlobal sets it to 1, each
    /// SetGlobalAmbienceVolume can only lower it, and OnLateUpdateGlobal applies it.
    /// </summary>
    private static float s_Volume = 1f;
    /// <summary>
    /// Each StopGlobalAmbience adds one and each PlayGlobalAmbience removes one; level load and
    /// unload clear it to 0.
    /// </summary>
    private static uint s_BlockerCount = 0;     // if > 0, StopGlobalAmbience(). Blocks audio player from restarting global ambience when exiting various ambient audio stuff.
    #endregion

    // PUBLIC
    [HeaderAttribute("Audio")]
    public string audioID;
    /// <summary>
    /// Per-instance multiplier applied in Update; Awake copies it into initialVol so ResetVolume
    /// can restore it.
    /// </summary>
    [RangeAttribute(0f, 1f)]
#pragma warning disable 0414, 0108, 0109
    public  float volume               = 1f;
#pragma warning restore 0414, 0108, 0109
    [RangeAttribute(0f, 1f)]
    public float maxPan;
    [RangeAttribute(0f, 1f)]
    public float minVol;
    /// <summary>
    /// World-space x shift of the full-volume rectangle from the collider center;
    /// RefreshValuesWithBounds clamps it and writes the clamped value back here.
    /// </summary>
    public float fullVolumeZoneOffset;
    public float yFullZoneOffset;
    [HeaderAttribute("Zones")]
    public bool xScaleVolume           = true;
    public bool yScaleVolume           = true;
    [RangeAttribute(0f, 1f)]
    public float fractionOfZoneAtFullVolume = 0.75f;
    [RangeAttribute(0f, 1f)]
    public float yFractionAtFullVolume = 1f;
    public bool doResetVolumeOnDeath   = true;
    [HeaderAttribute("Misc")]
    public bool isDynamic              = false;
    /// <summary>
    /// While the actor is at full volume on both axes, this instance takes one blocker on the
    /// global ambience and gives it back when it leaves that area.
    /// </summary>
    public bool stopGlobalAmbienceAtFullVolume = false;
    public bool doResetToggleOnDeath   = false;
    [HeaderAttribute("Animation Timing")]
    public Animator syncWithAnim;
    public int animSyncLayer;
    /// <summary>
    /// Seconds added to the animation time before it is wrapped into the clip length.
    /// </summary>
    public float syncAudioOffset;

    // PRIVATE
    bool isInAudioZone;
    /// <summary>
    /// True while this instance holds one blocker count, so it releases exactly one via
    /// PlayGlobalAmbience.
    /// </summary>
    bool hasStoppedGlobalAmbience;

    /// <summary>
    /// Full-volume rectangle corners; the outer corners below are the collider bounds.
    /// </summary>
    Vector2 fullVolBottomLeft;
    Vector2 fullVolTopRight;
    Vector2 outerZoneBottomLeft;
    Vector2 outerZoneTopRight;
    /// <summary>
    /// Distance on each axis over which volume ramps from minVol to full; kept at least 1 so Update
    /// never divides by zero.
    /// </summary>
    Vector2 volScaleDistBottomLeft;
    Vector2 volScaleDistTopRight;

    float initialVol;
    /// <summary>
    /// Lets OnEnable skip its zone check on the enable that comes before Start, when col is not yet
    /// assigned.
    /// </summary>
    bool wasStarted;
    bool needsToSyncWithAnim;

    /// <summary>
    /// Main actor tracked for this zone, with the transform read for position and the collider used
    /// for the overlap test.
    /// </summary>
    Actor actorObj;
    Transform actorTransform;

    Collider2D actorCollider;
    PlaySoundResult activeSound;
    Collider2D col;
    TimerWrapper resyncTimer;

    public AmbientAudioSource() : base(true) {
    }

    #region GLOBAL
    public static void SetGlobalAmbience(string sound, bool autoPlayOnLevelLoaded) {
        if( !WasGlobalAmbienceInit( ) ) {
            return;
        }

        // Remembers whether the old sound was playing, so the new one starts only in that case.
        bool was = s_GlobalPSR.IsPlaysingSafe();
        StopGlobalAmbience_Internal();
        s_GlobalAmbience = sound;
        s_AutoPlay = autoPlayOnLevelLoaded;
        if (was) {
            PlayGlobalAmbience();
        }
    }

    public static void PlayGlobalAmbience() {
        if( !WasGlobalAmbienceInit( ) ) {
            return;
        }

        // With no blockers this passes straight on; otherwise it removes one and plays only when
        // the count reaches 0. E.g. count 2: the first call leaves 1 and returns, the second
        // leaves 0 and plays.
        if (s_BlockerCount >= 1u && --s_BlockerCount >= 1u) {
            return;
        }

        if (!s_GlobalPSR.IsPlaysingSafe() && !string.IsNullOrEmpty(s_GlobalAmbience)) {
            s_GlobalPSR = Singletons.audio.PlaySound(s_GlobalAmbience);
        }
    }

    public static void StopGlobalAmbience() {
        if( !WasGlobalAmbienceInit( ) ) {
            return;
        }

        ++s_BlockerCount;
        StopGlobalAmbience_Internal();
    }

    static void StopGlobalAmbience_Internal() {
        s_GlobalPSR.SafeStop();
        s_GlobalPSR = null;
    }

    public static void SetGlobalAmbienceVolume(float vol) {
        // Keeps the lowest request, so the source nearest full volume decides the ducking; the
        // clamp only matters for negative input, since s_Volume is never above 1.
        if (vol < s_Volume) {
            s_Volume = Mathf.Clamp(vol, 0f, 1f);
        }
    }

    public static void RefreshGlobalAmbienceVolume() {
        if (s_GlobalPSR.IsPlaysingSafe()) {
            const float MIN_VOL = MIN_GLOBAL_AMBIENCE_VOLUME;
            float nRemainingVol = 1f - MIN_VOL;
            float newVol = MIN_VOL + (nRemainingVol * s_Volume);

            // Runs from late update after every source has lowered s_Volume this frame.
            s_GlobalPSR.ActingVariation.AdjustVolume(newVol);
        }
    }

    public static void InitGlobalAmbience() {
        // Without a level manager nothing is subscribed and s_WasInit stays false, so a later call
        // can still initialise.
        if (!s_WasInit && Singletons.levelManager != null) {
            s_WasInit = true;
            Singletons.levelManager.onLevelLoaded += OnLevelLoadedGlobal;
            Singletons.levelManager.onLevelEnd_BlackFade += OnLevelUnloadedGlobal;
            EarlyUpdater.onUpdate += OnEarlyUpdateGlobal;
            LateUpdater.onUpdate += OnLateUpdateGlobal;
        }
    }

    static bool WasGlobalAmbienceInit() {
        return s_WasInit;
    }

    static void OnLevelLoadedGlobal() {
        // A new level starts with no blockers held.
        s_BlockerCount = 0;
        if (s_AutoPlay) {
            if (Singletons.gameUpdate != null) {
                // Deferred to end of frame; the deferred path does not consume a blocker and gives
                // up if any source stopped the global sound since the load.
                Singletons.gameUpdate.DoAtEndOfFrame(PlayGlobalAmbienceOnLevelLoaded);
            }
            else {
                PlayGlobalAmbience();
            }
        }
    }

    static void PlayGlobalAmbienceOnLevelLoaded() {
        if (!WasGlobalAmbienceInit() || s_BlockerCount > 0u) {
            return;
        }

        if (!s_GlobalPSR.IsPlaysingSafe() && !string.IsNullOrEmpty(s_GlobalAmbience)) {
            s_GlobalPSR = Singletons.audio.PlaySound(s_GlobalAmbience);
        }
    }

    static void OnLevelUnloadedGlobal() {
        StopGlobalAmbience_Internal();
        // Cleared, so no global sound plays until SetGlobalAmbience sets a new one.
        s_GlobalAmbience = string.Empty;
        s_AutoPlay = true;
        s_BlockerCount = 0;
        s_Volume = 1f;
    }

    static void OnEarlyUpdateGlobal(float deltaTime) {
        // Reset before sources update so each frame's ducking is computed fresh.
        s_Volume = 1f;
    }

    static void OnLateUpdateGlobal(float deltaTime) {
        RefreshGlobalAmbienceVolume();
    }
    #endregion

    // PROPERTIES
    public bool isAudioPlaying {
        get {
            // isInteracting comes from the toggle base; sound needs both it and the actor inside
            // the zone.
            return isInteracting && isInAudioZone;
        }
    }

    // MONOBEHAVIOR
    protected virtual void Awake() {
        wasStarted = false;
        // Captured in Awake, so it holds the serialized value before any runtime changes.
        initialVol = volume;

        resyncTimer = new TimerWrapper();
    }

    protected override void Start() {
        base.Start();

        isInAudioZone = false;
        hasStoppedGlobalAmbience = false;
        wasStarted = true;
        needsToSyncWithAnim = false;

        actorObj = null;
        actorTransform = null;
        actorCollider = null;

		col = GetComponent<Collider2D>();
        RefreshValues();

        // Both handlers are removed in OnDestroy.
        Singletons.noxState.onDeathTeleport += OnDeath;
        SimpleCamera2D.onMainActorChanged += OnMainActorChanged;
    }

    protected virtual void OnEnable() {
        if (wasStarted) {
            RefreshIsInAmbienceZone();
        }
    }

    protected virtual void OnDisable() {
        ExitAudioZone();
    }

    protected virtual void OnDestroy() {
        resyncTimer.SafeCancel();

        if (Singletons.noxState != null) {
            Singletons.noxState.onDeathTeleport -= OnDeath;
        }

        SimpleCamera2D.onMainActorChanged -= OnMainActorChanged;
    }

    // METHODS
    void OnDeath() {
        // A full toggle reset also restores volume and rechecks the zone; otherwise only the
        // optional volume reset and the zone check run.
        if (doResetToggleOnDeath) {
            DoReset();
        }
        else {
            if (doResetVolumeOnDeath) {
                ResetVolume();
            }

            RefreshIsInAmbienceZone();
        }
    }

    public override void DoReset() {
        base.DoReset();

        ResetVolume();
        RefreshIsInAmbienceZone();
    }

    public void ResetVolume() {
        volume = initialVol;
    }

    public void RefreshIsInAmbienceZone() {
        if (col != null && actorCollider != null) {
            // Overlap test with a 0.001 tolerance; without a known actor collider the zone is
            // treated as left.
            LightFallRect myBounds = (LightFallRect)col.bounds;
            LightFallRect actorBounds = (LightFallRect)actorCollider.bounds;

            if (myBounds.Overlaps(actorBounds, 0.001f)) {
                EnterAudioZone();
            }
            else {
                ExitAudioZone();
            }
        }
        else {
            ExitAudioZone();
        }
    }

    public override void Activate() {
        // After the base call changes state, start and stop both run: StartPlaying_Internal acts
        // only if audio should now play, and StopPlaying_Internal returns if it still should.
        base.Activate();

        StartPlaying_Internal();
        StopPlaying_Internal();
    }

    void OnTriggerEnter2D(Collider2D col) {
        Actor actor = SimpleCamera2D.GetActorFor(col);

        // Note: We convert to bool to avoid lifetime issues. Eclipsed in AmbientAudioSource by ignoring when Singletons.camera2d is null -- then picks up actor that enters zone.
        bool isMainActor = (Singletons.camera2d != null) ? (Singletons.camera2d.GetMainActor() == actor) : (actor != null);
        if (isMainActor) {
            actorObj = actor;
            // The entering collider is stored for the later overlap checks in
            // RefreshIsInAmbienceZone.
            actorTransform = col.transform;
            actorCollider = col;
            EnterAudioZone();
        }
    }

    void OnTriggerExit2D(Collider2D col) {
        Actor actor = SimpleCamera2D.GetActorFor(col);

        bool isMainActor = (Singletons.camera2d != null) ? (Singletons.camera2d.GetMainActor() == actor) : (actor != null);
        if (isMainActor) {
            // Only the zone flag is cleared; the actor references stay for later rechecks.
            ExitAudioZone();
        }
    }

    void OnMainActorChanged(SimpleCamera2D cam, Actor old) {
        Actor newMain = cam.GetMainActor();

        // Rebinds unless the tracked actor was not the old main and is already the new main.
        if (old == actorObj || newMain != actorObj) {
            actorObj = newMain;

            if (actorObj != null) {
                actorTransform = actorObj.transform;
                // Takes the collider on the actor's own object, which can differ from the collider
                // that entered the trigger.
                actorCollider = actorObj.GetComponent<Collider2D>();

                RefreshIsInAmbienceZone();
            }
            else {
                actorTransform = null;
                actorCollider = null;
                ExitAudioZone();
            }
        }
    }

    public void EnterAudioZone() {
        // Entering twice does nothing, so the sound is not restarted.
        if (isInAudioZone) {
            return;
        }

        isInAudioZone = true;
        StartPlaying_Internal();
    }

    void ExitAudioZone() {
        if (isInAudioZone) {
            isInAudioZone = false;

            StopPlaying_Internal();
        }
    }

    void StartPlaying_Internal() {
        if (isAudioPlaying) {
            // Asks for an animation sync on the next sync call when an animator is set.
            needsToSyncWithAnim = (syncWithAnim != null);
            if (!string.IsNullOrEmpty(audioID) && !activeSound.IsPlaysingSafe()) {
                activeSound = Singletons.audio.PlaySound(audioID);
            }
        }

        SyncAudioStartTimeWithAnim();
    }

    void StopPlaying_Internal() {
        // Still in the zone and interacting, so nothing is stopped.
        if (isAudioPlaying) {
            return;
        }

        // Gives back this instance's blocker before its own sound stops.
        if( hasStoppedGlobalAmbience ) {
            hasStoppedGlobalAmbience = false;
            PlayGlobalAmbience();
        }

        activeSound.SafeStop();
        activeSound = null;
        needsToSyncWithAnim = false;
        resyncTimer.SafeCancel();
    }

    void SyncAudioStartTimeWithAnim() {
        // Skips the sync when nothing is playing, since the clip length is read from the active
        // sound.
        if (!isAudioPlaying || !activeSound.IsPlaysingSafe()) {
            return;
        }

        SyncAudioStartTimeWithAnim_Internal();
    }

    void SyncAudioStartTimeWithAnim_Internal() {
        if (needsToSyncWithAnim) {
            needsToSyncWithAnim = false;
            AnimatorStateInfo currentInfo = syncWithAnim.GetCurrentAnimatorStateInfo(animSyncLayer);

            float normalizedTimeRemainder = currentInfo.normalizedTime % 1f;
            // E.g. normalizedTime 3.4, length 2 s, offset 0.5 s, clip 1 s: remainder 0.4, 0.4 * 2
            // + 0.5 = 1.3, 1.3 % 1 = 0.3 s.
            float jumpToTime = (normalizedTimeRemainder * currentInfo.length + syncAudioOffset) % activeSound.ActingVariation.VarAudio.clip.length;
            activeSound.ActingVariation.JumpToTime(jumpToTime);

            const bool REALTIME = true;
            // REALTIME is constant true, so this always picks ETimerType.Time.
            GameUpdate.ETimerType timerType = REALTIME ? GameUpdate.ETimerType.Time : GameUpdate.ETimerType.FixedTime;

            // After one animation length the flag is raised again, and Update's per-frame sync
            // call consumes it.
            resyncTimer.StartAutoTimer(currentInfo.length, () => {
                if (isAudioPlaying) {
                    needsToSyncWithAnim = true;
                }
            }, true, timerType);
        }
    }

    public void RefreshValues() {
        RefreshValues(col);
    }

    public void RefreshValuesWithBounds(out LightFallRect cBounds) {
        RefreshValuesWithBounds(col, out cBounds);
    }

    void RefreshValues(Collider2D c2d) {
        LightFallRect pointlessRect;
        RefreshValuesWithBounds(c2d, out pointlessRect);
    }

    // Better comment this before we forget:
    // -- zoneOffset is the current offset of the full zone (i.e. "b.center + new Vector2(fullVolumeZoneOffset, yFullZoneOffset)")
    //    and is defined by the combination of fullVolumeZoneOffset + yFullZoneOffset which specify the zone offset in 
    //    local space. Note that zoneOffset is modifying the center of the original outer zone.
    void RefreshValuesWithBounds(Collider2D c2d, out LightFallRect b) {
        if (c2d != null) {
            b = (LightFallRect)c2d.bounds;
      
            outerZoneBottomLeft = b.min;
            outerZoneTopRight = b.max;

            // Half-size of the full-volume rectangle. E.g. bounds 10 x 4, fractions 0.75 and 1:
            // half-size (3.75, 2), limit (1.25, 0), so a y offset clamps to 0 and an x offset of 2
            // clamps to 1.25.
            Vector2 zoneOffsetByWidth = new Vector2(fractionOfZoneAtFullVolume / 2f * b.width, yFractionAtFullVolume / 2f * b.height);

            // Clamp the outer zone offset by an amount that guarantees that the zone with offset applied 
            // doesn't exit some end of the outer zone.
            Vector2 zoneOffsetLimit = (b.size / 2f) - zoneOffsetByWidth;
            fullVolumeZoneOffset = Mathf.Clamp(fullVolumeZoneOffset, -zoneOffsetLimit.x, zoneOffsetLimit.x);
            yFullZoneOffset      = Mathf.Clamp(yFullZoneOffset , -zoneOffsetLimit.y, zoneOffsetLimit.y);

            Vector2 zoneOffset = new Vector2(fullVolumeZoneOffset, yFullZoneOffset);

            // With that example the rectangle spans center.x - 2.5 to center.x + 5, so its left
            // ramp is 2.5 and its right ramp is 0, raised to 1 below.
            fullVolBottomLeft = b.center - zoneOffsetByWidth + zoneOffset;
            fullVolTopRight = b.center + zoneOffsetByWidth + zoneOffset;
            volScaleDistBottomLeft = fullVolBottomLeft - outerZoneBottomLeft;
            // The floor of 1 keeps the ramp divisors in Update nonzero when the rectangle touches
            // an outer edge.
            if (volScaleDistBottomLeft.x < 1f) {
                volScaleDistBottomLeft.x = 1f;
            }

            if (volScaleDistBottomLeft.y < 1f) {
                volScaleDistBottomLeft.y = 1f;
            }

            volScaleDistTopRight = outerZoneTopRight - fullVolTopRight;
            if (volScaleDistTopRight.x < 1f) {
                volScaleDistTopRight.x = 1f;
            }

            if (volScaleDistTopRight.y < 1f) {
                volScaleDistTopRight.y = 1f;
            }
        }
        else {
            // Without a collider the zone values keep their previous values and only an empty rect
            // is returned.
            b = new LightFallRect();
        }
    }

    void Update() {
        if (isAudioPlaying) {
            if (isDynamic) {
                // Recomputes the zone each frame for a collider that moves or resizes.
                RefreshValues();
            }

            if (actorTransform == null) {
                return;
            }

            // Restarts a sound that has stopped, unless a previous one is still waiting to be
            // scheduled.
            if (!activeSound.IsPlaysingSafe()) {
                if (Singletons.audio == null) {
                    return;
                }

                if (activeSound != null && activeSound.SoundScheduled) {
                    // Wait for audio to be scheduled
                    return;
                }

                activeSound = Singletons.audio.PlaySound(audioID);

                if (!activeSound.IsValid()) {
                    return;
                }
            }

            SyncAudioStartTimeWithAnim_Internal();      // we don't actually need to call this function with the passed in conditions every single second..

            float actorX = actorTransform.position.x;
            float actorY = actorTransform.position.y;

            float attenuation = 1f - minVol;
            bool xAtFullVol;

            float retVol;
            float retPan;
            if( xScaleVolume ) {
                if( actorX < fullVolBottomLeft.x ) {
                    xAtFullVol = false;
                    // E.g. minVol 0.2, outer left at 0, ramp 2.5, actor x 1: xt 0.4, volume 0.2 +
                    // 0.8 * 0.4 = 0.52, pan 0.6 * maxPan.
                    float xt = Mathf.Clamp( actorX - outerZoneBottomLeft.x, 0f, volScaleDistBottomLeft.x ) / volScaleDistBottomLeft.x;
                    retVol = minVol + attenuation * xt;
                    retPan = maxPan - maxPan * xt;
                } else if( actorX > fullVolTopRight.x ) {
                    xAtFullVol = false;
                    float xt = Mathf.Clamp( outerZoneTopRight.x - actorX, 0f, volScaleDistTopRight.x ) / volScaleDistTopRight.x;
                    retVol = minVol + attenuation * xt;
                    retPan = -maxPan + maxPan * xt;
                } else {
                    xAtFullVol = true;
                    retVol = 1f;
                    retPan = 0f;
                }
            } else {
                xAtFullVol = true;
                retVol = 1f;
                retPan = 0f;
            }

            bool yAtFullVol;
            float retVolY;
            if (yScaleVolume) {
                if (actorY < fullVolBottomLeft.y) {
                    yAtFullVol = false;
                    // Same ramp as x but without pan; the doubled semicolon is an empty statement.
                    float yt = Mathf.Clamp(actorY - outerZoneBottomLeft.y, 0f, volScaleDistBottomLeft.y) / volScaleDistBottomLeft.y; ;
                    retVolY = minVol + attenuation * yt;
                }
                else if (actorY > fullVolTopRight.y) {
                    yAtFullVol = false;
                    float yt = Mathf.Clamp(outerZoneTopRight.y - actorY, 0f, volScaleDistTopRight.y) / volScaleDistTopRight.y;
                    retVolY = minVol + attenuation * yt;
                }
                else {
                    yAtFullVol = true;
                    retVolY = 1f;
                }
            }
            else {
                yAtFullVol = true;
                retVolY = 1f;
            }

            // Takes or releases the single blocker as the actor moves in or out of the full-volume
            // area on both axes.
            if (stopGlobalAmbienceAtFullVolume) {
                if (xAtFullVol && yAtFullVol) {
                    if (!hasStoppedGlobalAmbience) {
                        hasStoppedGlobalAmbience = true;
                        StopGlobalAmbience();
                    }
                }
                else if (hasStoppedGlobalAmbience) {
                    hasStoppedGlobalAmbience = false;
                    PlayGlobalAmbience();
                }
            } else if( hasStoppedGlobalAmbience ) {
                hasStoppedGlobalAmbience = false;
                PlayGlobalAmbience();
            }

            float finalVol = (retVol * retVolY);
            // Scaled by this instance's volume and the saved Master setting; the pan is set apart
            // from the volume.
            activeSound.ActingVariation.AdjustVolume(  finalVol * volume *  Singletons.saveGame.settings.GetVolume("Master"));
            activeSound.ActingVariation.VarAudio.panStereo = retPan;

            // Ducks the global sound by the zone volume alone: finalVol 1 gives s_Volume 0, which
            // leaves the global sound at its 0.25 floor.
            SetGlobalAmbienceVolume( 1f - finalVol );
        }
    }
}
