/*
 * Runs a roof-collapse sequence. When the player enters the roof trigger, it plays the
 * path-blocking and hallway animations, starts a looping earthquake sound with an SFX-only audio
 * snapshot, and shakes the camera behind a shake blocker. The end of the hallway animation raises
 * onFinished, and StopEarthquake fades the loop out and releases the shake and the snapshot. On a
 * death teleport it cancels the animation wait, stops the earthquake and returns all three
 * animators to their idle states, so the trap can fire again.
 */
using UnityEngine;
using DarkTonic.MasterAudio;

/* This is a trap */
public class A1L01Trap : MonoBehaviour
{
    public System.Action onFinished;

    private const float EARTHQUAKE_SFX_FADE_OUT_TIME = 0.5f;
    private const int ANIM_LAYER = 0;

    public CollisionProxy fallRoof;
    public Animator blockPathAnim;
    public Animator roofCrystalsAnim;
    public Animator fallingRoofHallway;

    private PlaySoundResult earthquakeSfx;
    private TimerWrapper earthquakeTimer;
    private UnhandledOperation.Wrapper animWaitOp;

    void Awake()
    {
        earthquakeTimer = new TimerWrapper();
        animWaitOp = new UnhandledOperation.Wrapper();
    }

    void Start()
    {
        fallRoof.onTriggerEnter2D += OnRoofFalling;
        Singletons.noxState.onDeathTeleport += ResetOnDeath;
    }

    void OnDestroy()
    {
        earthquakeTimer.SafeCancel();
        animWaitOp.SafeCancel();

        Singletons.camera2d.RemoveShakeBlocker(gameObject);
        Singletons.audio.RemoveSnapshotTransition(EAudioSnapshot.OnlySFX, false, 0.25f);

        earthquakeSfx.SafeStop();

        if (fallRoof != null)
        {
            fallRoof.onTriggerEnter2D -= OnRoofFalling;
        }

        if (Singletons.noxState != null)
        {
            Singletons.noxState.onDeathTeleport -= ResetOnDeath;
        }
    }

    void ResetOnDeath()
    {
        // Cancels first so the pending wait no longer reports completion for an animation that the
        // idle states below replace.
        animWaitOp.SafeCancel();
        StopEarthquake();
        blockPathAnim.Play("BlockPathIdle");
        roofCrystalsAnim.Play("FallingRoofIdle");
        fallingRoofHallway.Play("ExitFallingRoofIdle");
    }

    void OnRoofFalling(Collider2D other)
    {
        if (!other.CompareTag("Player"))
            return;

        blockPathAnim.Play("BlockPathAnim");
        Singletons.audio.PlaySound("Crystal_PopOutIntense");
        Shake();
    }

    void Shake()
    {
        // Play earthquake sfx
        earthquakeSfx.SafeStop();
        // Stops any earlier loop before its handle is overwritten, so a second trigger doesn't
        // leave the old loop running unreachable.
        earthquakeSfx = Singletons.audio.PlaySound("Earthquake_Loop");
        Singletons.audio.AddSnapshotTransition(EAudioSnapshot.OnlySFX, 1f, 5);

        // Shake the camera
        Singletons.camera2d.Shake(true, 1f, 1f, 8);
        Singletons.camera2d.AddShakeBlocker(gameObject);

        //Wait for animation
        animWaitOp = fallingRoofHallway.WaitForNextAnimation(ANIM_LAYER, null, onFinished);
        fallingRoofHallway.Play("ExitFallingRoofAnim");
    }

    public void StopEarthquake()
    {
        // Slowly fade out the earthquake sfx
        if (earthquakeSfx.IsPlaysingSafe())
        {
            earthquakeSfx.ActingVariation.FadeToVolume(0f, EARTHQUAKE_SFX_FADE_OUT_TIME);
            // The loop is stopped only after the fade time, which lets the 0.5 s volume fade
            // finish first.
            earthquakeTimer.StartAutoTimer(EARTHQUAKE_SFX_FADE_OUT_TIME, () =>
            {
                earthquakeSfx.SafeStop();
            });
        }
        Singletons.audio.RemoveSnapshotTransition(EAudioSnapshot.OnlySFX, true, 1f);

        // Stop the shake
        Singletons.camera2d.StopShake();
        Singletons.camera2d.RemoveShakeBlocker(gameObject);
    }
}
