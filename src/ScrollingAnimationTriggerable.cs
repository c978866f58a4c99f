/*
 * Wraps the animator of one element in a scrolling sequence: Hit fires its hit trigger, and
 * DoReset snaps it back to the start of Idle on layer 0.
 */
using UnityEngine;

public class ScrollingAnimationTriggerable : MonoBehaviour {
    int HASH_ANIM_IDLE = Animator.StringToHash("Idle");
    int HASH_PARAM_HIT = Animator.StringToHash("hit");

    Animator anim;

    private void Start() {
        anim = GetComponent<Animator>();
    }

    public void Hit() {
        anim.SetTrigger(HASH_PARAM_HIT);
    }

    public void DoReset() {
        anim.Play(HASH_ANIM_IDLE, 0, 0);
    }
}
