using UnityEngine;

/// <summary>
/// Restarts an animator's current or start-time state when the player dies or respawns, offset by
/// an optional AnimationDelay so staggered animations keep their phase.
/// </summary>
public class ResetAnimationTiming : MonoBehaviour {
    // CONST
    private const int ANIM_LAYER = 0;

    // PUBLIC
    [HeaderAttribute("Animation")]
    public Animator anim;
    [HeaderAttribute("Reset Triggers")]
    public bool resetOnDeath = false;
    public bool resetToInitialState = true;       // if true, resets to anim state at start. Otherwise resets to current state.
    public bool resetOnRespawn = true;

    // PRIVATE
    AnimatorStateInfo initialState;

    // PROPERTIES
    public AnimationDelay animDelay { get; private set; }   // optional

    void Start() {
        if (anim == null) {
            anim = GetComponent<Animator>();
        }

        animDelay = GetComponent<AnimationDelay>();         // optioanl

        // Captured after the Animator resolves its entry state, so a later reset can return to it
        // even after transitions.
        initialState = anim.GetCurrentAnimatorStateInfo(0);
        Singletons.noxState.onDeathTeleport += OnDeath;
        Singletons.noxState.onSpawn += OnRespawn;
    }

    void OnDestroy() {
        if (Singletons.noxState != null) {
            Singletons.noxState.onDeathTeleport -= OnDeath;
            Singletons.noxState.onSpawn -= OnRespawn;
        }
    }

    void OnDeath() {
        if (resetOnDeath) {
            DoReset();
        }
    }

    void OnRespawn() {
        if (resetOnRespawn) {
            DoReset();
        }
    }

    public void DoReset() {
        // Example: length 2s, delay 0.5s gives normalized time ((2 - 0.5) % 2) / 2 = 0.75; a delay equal
        // to the length wraps to 0.
        AnimatorStateInfo resetState = resetToInitialState ? initialState : anim.GetCurrentAnimatorStateInfo(ANIM_LAYER);

        if (animDelay != null) {
            // Note: we need to modulo things to use normalizedTime, since playing an animator's inital state at time 0
            //    will also play the end states of any animator state machine.

            float normTime = ((resetState.length - animDelay.delay) % resetState.length) / resetState.length;
            anim.Play(resetState.fullPathHash, ANIM_LAYER, normTime);
        }
        else {
            // Layer 0 here matches ANIM_LAYER; changing one without the other desyncs the two
            // branches.
            anim.Play(resetState.fullPathHash, 0, 0);
        }
    }
}
