/*
 * Plays a particle effect, a camera shake and a sound after an optional delay when a collider with
 * a listed tag touches this object. One-shot mode stops the effect after duration; otherwise it
 * runs until that collider leaves. Three timers hold the delayed start, the timed stop and a
 * delayed emission-rate restore, and the stop and reset paths cancel all three together. While
 * idle, emission is disabled with both rates zeroed, and each play restores the rate read in
 * Start. A death-teleport event can reset all of it.
 */
using System;
using UnityEngine;

public class ParticlesOnContact : MonoBehaviour
{
    /// <summary>
    /// Seconds, in scaled time, before a distance emitter's rate is restored after the particles
    /// are reparented.
    /// </summary>
    private const float EMISSION_CHANGE_DELAY = 0.1f;

    [Header("Particle Settings")]
    public ParticleSystem particles;
    [SerializeField]
    private bool disableOnContact;
    [SerializeField]
    private bool checkCollisionStay;
    [SerializeField]
    private bool isDistanceEmitter;

    [Header("One Shot Particles")]
    public float delay;

    [Header("Audio")]
    public bool stopAudioOnDeath;
    public bool stopAudioOnParticlesStop;
    public float stopAudioFadeOutTime;

    public bool autoFindParticlesIfNull = true;
    [SerializeField]
    private bool resetOnDeath = true;
    [SerializeField]
    private bool clearParticlesOnStop = true;

    public bool isOneShotParticles = true;
    public bool attachToCollidingObject = true;
    public Vector3 attachOffset = Vector3.zero;
    /// <summary>
    /// A null or empty array accepts every collider; see HasValidTag.
    /// </summary>
    [SerializeField]
    private string[] collisionTags = new[] { "Player" };
    public float duration = 1;
    [Header("Camera Shake")]
    public CameraShakeParams cameraShake = new CameraShakeParams();
    public PlayAudioParams sound = new PlayAudioParams();

    public event Action onParticles;
    public event Action onParticlesStopped;

    /// <summary>
    /// Set by the first valid contact. With disableOnContact, it blocks later contacts until
    /// DoReset clears it.
    /// </summary>
    private bool wasActivated;
    /// <summary>
    /// Lets OnEnable skip stopping before Start has cached the initial rate and transform, since
    /// the first OnEnable runs before Start.
    /// </summary>
    private bool wasStarted;

    /// <summary>
    /// Cached because StopParticles zeroes both rate multipliers. PlayParticles writes this value
    /// back on each play.
    /// </summary>
    private float       initialEmissionRate;
    /// <summary>
    /// Pose of the particle transform taken in Start. StopParticles applies it again to undo the
    /// reparenting done by PlayParticles.
    /// </summary>
    private TransformData initialTransform;

    private TimerWrapper currentDelay;
    private TimerWrapper currentDuration;
    private TimerWrapper emissionRateChangeTimer;

    /// <summary>
    /// The timers are created here so that they exist before any OnDisable, reset or collision
    /// callback cancels or starts them.
    /// </summary>
    protected virtual void Awake()
    {
        initialTransform = new TransformData();

        currentDelay = new TimerWrapper();
        currentDuration = new TimerWrapper();
        emissionRateChangeTimer = new TimerWrapper();
    }

    protected virtual void Start()
    {
        wasStarted = true;

        if (autoFindParticlesIfNull  &&  particles == null)
        {
            particles = this.GetComponentInHierarchy<ParticleSystem>();
        }

        if (particles != null)
        {
            // The rate is read before the StopParticles call below zeroes the multipliers.
            initialEmissionRate = isDistanceEmitter ? particles.emission.rateOverDistanceMultiplier : particles.emission.rateOverTimeMultiplier;
            initialTransform.SetFromTransform(particles.transform, true, true, true);
        }

        // Starts idle, with emission disabled and the pose restored.
        StopParticles();

        // Unsubscribed in OnDestroy.
        Singletons.noxState.onDeathTeleport += ResetOnDeath;
    }

    protected virtual void OnEnable()
    {
        if (wasStarted)
        {
            StopParticles();
        }
    }

    protected virtual void OnDisable()
    {
        StopParticles();

        // Cancels the shake and all three timers as DoReset does, but leaves wasActivated and the
        // sound untouched.
        cameraShake.Stop();
        currentDelay.SafeCancel();
        currentDuration.SafeCancel();
        emissionRateChangeTimer.SafeCancel();
    }

    protected virtual void OnDestroy()
    {
        sound.Stop(true);
        Singletons.noxState.onDeathTeleport -= ResetOnDeath;
    }

    public virtual void DoReset()
    {
        wasActivated = false;
        StopParticles();

        cameraShake.Stop();
        currentDelay.SafeCancel();
        currentDuration.SafeCancel();
        emissionRateChangeTimer.SafeCancel();

        if (stopAudioOnDeath)
        {
            // A fade time of zero or less stops the sound at once; a positive one fades it out
            // over that many seconds.
            if (stopAudioFadeOutTime.IsApproxOrLess(0))
            {
                sound.Stop(false);
            }
            else
            {
                sound.FadeOut(stopAudioFadeOutTime);
            }
        }
    }

    private void ResetOnDeath()
    {
        if (resetOnDeath)
        {
            DoReset();
        }
    }

    private void OnTriggerEnter2D(Collider2D col)
    {
        HandleCollisionEnter(col);
    }

    private void OnCollisionEnter2D(Collision2D col)
    {
        HandleCollisionEnter(col.collider);
    }

    private void OnTriggerStay2D(Collider2D col)
    {
        HandleCollisionStay(col);
    }

    private void OnCollisionStay2D(Collision2D col)
    {
        HandleCollisionStay(col.collider);
    }

    private void OnTriggerExit2D(Collider2D col)
    {
        HandleCollisionExit(col);
    }

    private void OnCollisionExit2D(Collision2D col)
    {
        HandleCollisionExit(col.collider);
    }

    protected virtual void HandleCollisionEnter(Collider2D col)
    {
        // With disableOnContact, the effect fires once per reset.
        if (disableOnContact  &&  wasActivated)
        {
            return;
        }

        if (!IsValidCollider(col))
        {
            return;
        }

        wasActivated = true;
        // Drops any pending emission restore from an earlier play so it cannot change rates
        // mid-restart.
        emissionRateChangeTimer.SafeCancel();

        if (isOneShotParticles)
        {
            // A new contact cancels the pending stop and restarts the delay. The stop timer starts
            // only once the particles play, so the effect lasts duration after the delay. Example:
            // delay 0.5 and duration 1 play at 0.5 s and stop at 1.5 s.
            currentDuration.SafeCancel();
            currentDelay.StartAutoTimer(delay, () =>
                {
                    PlayParticles(col.transform);
                    currentDuration.StartAutoTimer(duration, StopParticles);
                });
        }
        else
        {
            // Looping mode sets no stop timer; HandleCollisionExit ends the effect.
            currentDelay.StartAutoTimer(delay, () =>
                {
                    PlayParticles(col.transform);
                });
        }
    }

    protected virtual void HandleCollisionStay(Collider2D col)
    {
        // Restarts the effect while a collider stays inside and the particles are idle, for
        // example after a one-shot has ended. particles is read here without a null check, so it
        // must be set when checkCollisionStay is on.
        if (checkCollisionStay  &&  !particles.isPlaying)
        {
            HandleCollisionEnter(col);
        }
    }

    protected virtual void HandleCollisionExit(Collider2D col)
    {
        // A one-shot ends on its own timer, so exits are ignored.
        if (isOneShotParticles)
        {
            return;
        }

        // Exits are filtered by tag only, not by IsValidCollider, so an override of
        // IsValidCollider does not narrow which exits stop the effect.
        if (!HasValidTag(col))
        {
            return;
        }

        currentDelay.SafeCancel();
        currentDuration.SafeCancel();
        emissionRateChangeTimer.SafeCancel();
        StopParticles();
    }

    protected virtual bool IsValidCollider(Collider2D col)
    {
        return HasValidTag(col);
    }

    private bool HasValidTag(Collider2D col)
    {
        // With no tags configured, every collider is accepted, null included.
        if (collisionTags != null  &&  collisionTags.Length > 0)
        {
            if (col == null)
            {
                return false;
            }

            for (int i = 0;  i < collisionTags.Length;  ++i)
            {
                if (col.CompareTag(collisionTags[i]))
                {
                    return true;
                }
            }

            return false;
        }

        return true;
    }

    private void PlayParticles(Transform attachTo)
    {
        // Stopping first clears the previous run and restores the pose before the particles are
        // reparented again.
        StopParticles();

        if (particles != null)
        {
            // The emission module is a handle to the system's settings, so writes through this
            // local variable change the particle system.
            ParticleSystem.EmissionModule emitMod = particles.emission;

            if (attachToCollidingObject && attachTo != null)
            {
                particles.transform.SetParent(attachTo);
                particles.transform.localPosition = attachOffset;

                // delay particles by a very small amount because it seems to be buggy without it
                if (isDistanceEmitter)
                {
                    // Until this timer fires, the distance rate stays at the zero that
                    // StopParticles set.
                    emissionRateChangeTimer.StartAutoTimer(EMISSION_CHANGE_DELAY, () =>
                        {
                            emitMod.rateOverDistanceMultiplier = initialEmissionRate;
                        }, isRealtime: false);
                }
                else
                {
                    emitMod.rateOverTimeMultiplier = initialEmissionRate;
                }
            }
            else
            {
                if (isDistanceEmitter)
                {
                    emitMod.rateOverDistanceMultiplier = initialEmissionRate;
                }
                else
                {
                    emitMod.rateOverTimeMultiplier = initialEmissionRate;
                }
            }

            emitMod.enabled = true;
            particles.Play();
        }

        // The event, the shake and the sound run even when no particle system is assigned.
        onParticles.SafeInvoke();

        cameraShake.Start();

        sound.PlayFromStart();
    }

    private void StopParticles()
    {
        // This also runs at the start of every PlayParticles call, so with this flag set, the
        // previous sound is stopped or faded before PlayFromStart.
        if (stopAudioOnParticlesStop)
        {
            if (stopAudioFadeOutTime.IsApproxOrLess(0))
            {
                sound.Stop(false);
            }
            else
            {
                sound.FadeOut(stopAudioFadeOutTime);
            }
        }

        if (particles != null)
        {
            // Clearing and the stopped event happen only while the system is playing. Emission is
            // disabled and zeroed on every call.
            if (particles.isPlaying)
            {
                if (clearParticlesOnStop)
                {
                    particles.Clear();
                }

                particles.Stop();
                
                onParticlesStopped.SafeInvoke();
            }
            
            ParticleSystem.EmissionModule emitMod = particles.emission;
            emitMod.enabled = false;
            emitMod.rateOverDistanceMultiplier = 0;
            emitMod.rateOverTimeMultiplier = 0;

            // While this object is inactive in the hierarchy, the particles keep their current
            // parent and pose until a later stop.
            if (attachToCollidingObject  &&  gameObject.activeInHierarchy)
            {
                initialTransform.ApplyToTransform(particles.transform);
            }
        }
    }
}
