/*
 * Waits until an object tagged as the player enters the trigger, then sets the run trigger. From
 * then on, each frame turns progress, from 0 to 1, into a count of triggerables and hits each one
 * not yet hit. A death teleport clears progress, resets every triggerable and returns the animator
 * to Idle, so the run can start again.
 */
using UnityEngine;
using System;

public class ScrollingAnimationTriggerer : MonoBehaviour {
    
    int HASH_ANIM_IDLE = Animator.StringToHash("Idle");
    int HASH_PARAM_RUN = Animator.StringToHash("run");
    Animator anim;

    [Range(0, 1)]
    public float progress = 0;

    public ScrollingAnimationTriggerable[] triggerables;

    bool isStarted;

    int lastIndexTriggered;

    protected virtual void Start() {
        lastIndexTriggered = 0;
        anim = GetComponent<Animator>();
        Singletons.noxState.onDeathTeleport += DoReset;
    }

    private void OnDestroy() {
        Singletons.noxState.onDeathTeleport -= DoReset;
    }

    private void DoReset() {
        isStarted = false;
        lastIndexTriggered = 0;
        progress = 0;
        for (int i=0; i<triggerables.Length; ++i) { 
            triggerables[i].DoReset();
        }
        anim.Play(HASH_ANIM_IDLE);
    }

    private void OnTriggerEnter2D(Collider2D other) {
        if (isStarted) {
            return;
        }
        if (!other.CompareTag(ETag.PLAYER)) {
            return;
        }
        isStarted = true;
        anim.SetTrigger(HASH_PARAM_RUN);
    }

    private void Update() {
        if (!isStarted) {
            return;
        }
        int index = RelativeToIndex(progress);
        // Every index between the last count and the new one is hit, so a large jump in progress
        // skips none; for example, with 8 triggerables, progress 0.3 gives 2 and hits 0 and 1,
        // then 0.55 gives 4 and hits 2 and 3.
        for (int i = lastIndexTriggered; i < index; ++i) {
            triggerables[i].Hit();
        }
        lastIndexTriggered = index;
    }

    private int RelativeToIndex(float relative) {
        return (int) (triggerables.Length * relative);
    }
}
