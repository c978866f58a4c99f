/*
 * Starts the end-of-level sequence when the player touches this object, either directly or through
 * a CollisionProxy, or when the object is activated. It then hands off to a static OutroPlayer
 * that loads toLoad. ForceTrigger runs once, guarded by the per-instance wasStarted and the shared
 * s_HasTriggered. It takes control away from Nox and pauses the game timer. In speed-run mode it
 * changes level at once. Otherwise it waits outroDelay, can zoom the camera and wait for
 * voice-over, and then plays the outro. ChangeLevel skips an outro that is still running.
 */
using System;
using UnityEngine;

public class LoadLevelOnContact : AbstractActivable
{
    private const int OUTRO_ANIM_LAYER    = 0;
    private const int OUTRO_AUDIO_PRIORITY= 10;
    private const int INPUT_PRIORITY      = -2147482649;
    
    public ELevel toLoad = ELevel.SplashScreen;

    public float outroDelay;
    
    [Header("Camera Zoom")]
    public bool  doZoomCameraBeforeOutro;
    public float cameraZoomTarget = 55f;
    public float cameraZoomTime   = 1.0f;

    [Header("Fading")]
    public float preOutroFadeDuration = 0.5f;
    public bool useFadingScreenForFadeOut;
    public bool fadeDuringVO = true;
    public bool doSetFadingScreenColor = true;
    public Color fadingScreenColor = Color.black;
    public string fadingScreenAnimTrigger = string.Empty;
    public bool manuallySyncAmbienceAudio;
    
    [Header("Cinematic audio video params")]
    public CinematicConfig audioVideoParams;
    
    [Header("Outro Animation")]
    public float outroFadeOutTime = 1.0f;
    
    [Header("Misc")]
    public bool deactivateCamDuringOutro= true;
    public bool deactivateObjectOnContact = true;
    public bool allowSkippingOutro = true;

    [SerializeField] private CollisionProxy proxy;
    [SerializeField] private AbstractOutro outroScript;
    [SerializeField] private ParticleSystem[] disableOnOutroStart = new ParticleSystem[0];

    protected bool wasStarted
    { 
        get; private set;
    }
       
    protected Animator cachedOutroAnim;
    protected VoiceOverSequenceData cachedOutroVO;

    private TimerWrapper delayTimer;
    private TimerWrapper camZoomDelayTimer;

    private static OutroPlayer s_OutroPlayer = new OutroPlayer();
    /// <summary>
    /// These flags are static, so one trigger blocks every instance until some Awake resets them.
    /// </summary>
    private static bool  s_HasTriggered = false;
    private static bool  s_HasFiredStartEvent;
    private static System.Action sh;
        
    protected virtual void Awake()
    {
        delayTimer  = new TimerWrapper();
        camZoomDelayTimer = new TimerWrapper();

        // This reset lets a freshly loaded level trigger again after the previous level has
        // already set the static flags.
        s_HasFiredStartEvent = false;
        s_HasTriggered = false;
    }

    protected virtual void OnEnable()
    {
        cachedOutroAnim = null;
        cachedOutroVO   = null;

        // These handlers are removed again in OnDestroy, or in ForceTrigger when the object
        // deactivates itself.
        if (proxy != null)
        {
            proxy.onTriggerEnter2D += OnProxyTriggerEnter2D;
            proxy.onCollisionEnter2D += OnProxyCollisitionEnter2D;
        }
    }

    protected virtual void OnDestroy()
    {
        delayTimer.SafeCancel();
        camZoomDelayTimer.SafeCancel();

        if (proxy != null)
        {
            proxy.onTriggerEnter2D -= OnProxyTriggerEnter2D;
            proxy.onCollisionEnter2D -= OnProxyCollisitionEnter2D;
        }
    }

    public void ForceTrigger()
    {
        // Both guards are needed: wasStarted stops repeats on this instance, and s_HasTriggered
        // stops a second exit object from also starting an outro.
        if (wasStarted || s_HasTriggered)
            return;
        
        // A dead Nox cannot finish the level.
        if(Singletons.noxState != null && 
            Singletons.noxState.isDead)
            return;

        wasStarted = true;
        s_HasTriggered = true;

        Singletons.audio.RemoveSnapshotTransition(EAudioSnapshot.OnlySFX, false, 0.25f);
        Singletons.audio.RemoveSnapshotTransition(EAudioSnapshot.Boss,    false, 0.25f);
        Singletons.saveGame.CollectCarriedCollectiblesPreLevelEnd();

        if (Singletons.levelManager != null)
            Singletons.levelManager.hasReachedTheEnd = true;

        // Besides hiding this object, the proxy is unsubscribed and hidden, so no later contact
        // can reach ForceTrigger.
        if (deactivateObjectOnContact)
        {
            gameObject.SetActive(false);

            if (proxy != null)
            {
                proxy.onTriggerEnter2D -= OnProxyTriggerEnter2D;
                proxy.onCollisionEnter2D -= OnProxyCollisitionEnter2D;
                proxy.gameObject.SetActive(false);
            }
        }
        
        for (var k = 0; k < disableOnOutroStart.Length; ++k)
        {
            if (disableOnOutroStart[k] != null)
            {
                // Clear removes the particles already alive, and Stop halts new emission, so the
                // effect disappears at once.
                disableOnOutroStart[k].Clear();
                disableOnOutroStart[k].Stop();
            }
        }

        Singletons.noxController.PreventControl(PreventNoxControlSource.LevelOutro);

        Singletons.gameMode.PauseTimer();

        if (Singletons.gameMode.isSpeedRun)
        {
            // OnStartOutro runs only when this call was the first to fire the start event.
            // OnSkipOutro always runs, so the outro script ends in its skipped state before the
            // level changes.
            if(OnBroadcastOutroStartEvent() && outroScript != null)
                outroScript.OnStartOutro();
            if(outroScript != null)
                outroScript.OnSkipOutro();
            s_OutroPlayer.ChangeLevel(toLoad, outroScript);
        }
        else
        {
            cachedOutroAnim = null;
            delayTimer.StartAutoTimer(outroDelay, 
              () =>
            {
                Singletons.audio.RemoveSnapshotTransition(EAudioSnapshot.OnlySFX, false, 0.25f);

                if (doZoomCameraBeforeOutro)
                {
                    // The timer lasts as long as the zoom tween, so OnPrepareForOutro runs when
                    // the zoom finishes.
                    camZoomDelayTimer.StartAutoTimer(cameraZoomTime,
                        OnPrepareForOutro, true, GameUpdate.ETimerType.Time);   
                    Singletons.camera2d.ZoomTo(cameraZoomTarget, cameraZoomTime, ETweenFunctions.QuadEaseOut);
                }
                else OnPrepareForOutro();
            },
            true, GameUpdate.ETimerType.Time);
        }
    }

    /// <summary>
    /// Unlike ForceTrigger, this does not check s_HasTriggered. It can therefore cut short an outro
    /// that is already playing.
    /// </summary>
    public void ChangeLevel()
    {
        if(Singletons.noxState != null &&
            Singletons.noxState.isDead)
            return;

        wasStarted = true;

        Singletons.gameMode.PauseTimer();

        // While the outro is unfinished, the pending delay timer is cancelled so it cannot start
        // PlayOutro after the level change. The start event is still sent if it never fired.
        if (!s_OutroPlayer.isDone)
        {
            delayTimer.SafeCancel();

            if (OnBroadcastOutroStartEvent() && outroScript != null)
                outroScript.OnStartOutro();

            if (outroScript != null)
                outroScript.OnSkipOutro();
        }

        s_OutroPlayer.ChangeLevel(toLoad, outroScript);
    }

    public override void Activate()
    {
        ForceTrigger();
    }

    private void OnProxyCollisitionEnter2D(Collision2D col)
    {
        HandleCollisionEnter(col.collider);
    }

    private void OnProxyTriggerEnter2D(Collider2D col)
    {
        HandleCollisionEnter(col);
    }

    private void OnCollisionEnter2D(Collision2D col)
    {
        // When a proxy exists, contacts arrive through its events, so this object's own collider
        // events are ignored to avoid handling them twice.
        if (proxy == null)
            HandleCollisionEnter(col.collider);
    }

    private void OnTriggerEnter2D(Collider2D col)
    {
        if (proxy == null)
            HandleCollisionEnter(col);
    }

    private void HandleCollisionEnter(Collider2D col)
    {
        if (!IsValidCollider(col))
            return;

        ForceTrigger();
    }

    private void OnPrepareForOutro()
    {
        // With fadeDuringVO true the outro starts at once. Otherwise it waits until the current
        // voice-over sequence ends.
        if (fadeDuringVO)
        {
            PlayOutro();
        }
        else
        {
            Singletons.voiceOverPlayer.WaitForCurrentSequence(PlayOutro);
        }
    }

    private void PlayOutro()
    {
        // preOutroFadeDuration also serves as the audio snapshot transition time. The cinematic is
        // looked up from the level being left, not from toLoad.
        s_OutroPlayer.StartOutro(
            new OutroPlayer.Params
            {
                toLoad = toLoad,
                preOutroFadeDuration = preOutroFadeDuration,
                postOutroFadeDuration = outroFadeOutTime,
                fadeColor = fadingScreenColor,
                doSetFadeColor = doSetFadingScreenColor,
                useFadingScreen = useFadingScreenForFadeOut,
                fadingScreenAnimTrigger = fadingScreenAnimTrigger,
                deactivateCam = deactivateCamDuringOutro,
                cinematicParams = new CinematicParams
                {
					cinematic = CinematicData.GetConfig(Singletons.levelManager.currentLevel),
					allowSkipping = allowSkippingOutro,
					manuallySyncAmbienceTiming = manuallySyncAmbienceAudio,
                    outro = outroScript,
					snapshotTransitDuration = preOutroFadeDuration,
                }
            },
            () => 
            { 
                OnBroadcastOutroStartEvent();
            });
    }

    /// <summary>
    /// The default accepts only colliders tagged Player, and subclasses may widen or narrow this.
    /// </summary>
    protected virtual bool IsValidCollider(Collider2D col)
    {
        return col.CompareTag("Player");
    }

    public static event Action<OutroPlayer> onOutroStart;
    /// <summary>
    /// Returns true only for the first call after Awake reset the flag, so listeners hear
    /// onOutroStart once and callers know whether to call OnStartOutro.
    /// </summary>
    private static bool OnBroadcastOutroStartEvent()
    { 
        if(!s_HasFiredStartEvent)
        {
            s_HasFiredStartEvent = true;
            onOutroStart.SafeInvoke(s_OutroPlayer);
            return true;
        }
        return false;
    }
}
