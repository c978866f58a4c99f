/*
 * Drives the final boss animator and relays its moments to other code through events. DoTaunt
 * starts a taunt, plays the next unplayed voice line of a section, and stores a callback that
 * TauntFinished fires once. HitWall arms a trigger; when a spinning blox instance enters it, the
 * hit plays, control is blocked and onFinishedHitReceived is raised, and FinisherHitFinished later
 * restores that control. DoReset returns the animator to a given state and disarms the taunt
 * callback, the death zone and the trigger.
 */
using TelmeTra.DebugHelpers;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;

using FSM;

public class FinalBossAnimController : MonoBehaviour {

    public const float LIGHT_SFX_FADE_OUT_DURATION = 0.33f;
    
    public Collider2D deathZone;
    public CollisionProxy finisherMoveTrigger;

    private const string VO_SEQ1 = "Sequence01";
    private const string VO_SEQ2 = "Sequence02";
    private const string VO_SEQ3 = "Sequence03";
    private const string VO_SEQ4 = "Sequence04";
    private const string VO_SEQ5 = "Sequence05";
    private const string VO_SEQ6 = "Sequence06";
    private const string VO_SEQ7 = "Sequence07";
    private const string VO_FADING_POWER = "Sequence08";

    int HASH_PARAM_TAUNT = Animator.StringToHash("taunt"); 
    int HASH_PARAM_ROLL = Animator.StringToHash("roll"); 
    int HASH_PARAM_HIT = Animator.StringToHash("hit"); 
    int HASH_PARAM_CAN_SKIP_TAUNT = Animator.StringToHash("canSkipTaunt");

    public event Action onHitWall;

    public event Action onStopPreventingCameraShakes;

    public event Action onFinishedHitReceived;

    public event Action onFinisherHitFinished;

    Action onTauntFinished;

    Animator anim;

    readonly string[] VO_SECTION1 = new string[] { VO_SEQ1, VO_SEQ2, VO_SEQ3, VO_SEQ4 };
    readonly string[] VO_SECTION2 = new string[] { VO_SEQ5, VO_SEQ6, VO_SEQ7 };
    /// <summary>
    /// Working copies of the voice line arrays; lines are removed as they play and never refilled,
    /// so each plays at most once per instance, even across DoReset.
    /// </summary>
    List<string> vosSection1;
    List<string> vosSection2;

    void Start() {
        Singletons.audio.AddSnapshotTransition(EAudioSnapshot.Boss, 0.5f, 20);
        vosSection1 = new List<string>(VO_SECTION1);
        vosSection2 = new List<string>(VO_SECTION2);
        anim = GetComponent<Animator>();
        // The death zone starts off and is enabled only through ActivateDeathZone.
        deathZone.gameObject.SetActive(false);
    }

    private void OnDestroy() {
        finisherMoveTrigger.onTriggerEnter2D -= OnFinishedTriggerEnter;
    }

    public void DoReset(int bossAnimHash) {
        anim.SetBool(HASH_PARAM_CAN_SKIP_TAUNT, false);
        anim.SetBool(HASH_PARAM_HIT, false);
        anim.SetBool(HASH_PARAM_TAUNT, false);
        anim.SetBool(HASH_PARAM_ROLL, false);
        // Plays the given state on layer 0 from its start.
        anim.Play(bossAnimHash, 0, 0);
        onTauntFinished = null;
        deathZone.gameObject.SetActive(false);
        finisherMoveTrigger.onTriggerEnter2D -= OnFinishedTriggerEnter;
    }

    public void DoTaunt( int section, bool canSkipTaunt, Action onTauntFinished) {
        this.onTauntFinished = onTauntFinished;
        anim.SetBool(HASH_PARAM_CAN_SKIP_TAUNT, canSkipTaunt);
        anim.SetTrigger(HASH_PARAM_TAUNT);
        // When skipping, the callback runs at once, inside this call, before the voice line plays.
        if (canSkipTaunt) {
            TauntFinished();
        }
        PlayNextTauntVO(section);
    }

    private void PlayNextTauntVO( int section) {
        // Section 0 draws from the first list and any other value, including -1, from the second;
        // for example, three taunts in section 0 play VO_SEQ1, VO_SEQ2 and VO_SEQ3 in turn.
        List<string> vos = section == 0 ? vosSection1 : vosSection2;
        if (vos.Count <= 0) {
            return;
        }
        Singletons.voiceOverPlayer.PlaySequence(vos[0]);
        vos.RemoveAt(0);
    }

    public void TauntFinished() {
        onTauntFinished.SafeInvoke();
        // Cleared after invoking, so a later call does nothing until DoTaunt sets a new callback.
        onTauntFinished = null;
    }

    public void Roll() {
        Debug.Log("They see me rolling");
        anim.SetTrigger(HASH_PARAM_ROLL);
    }

    public void ActivateDeathZone()
    {
        deathZone.gameObject.SetActive(true);
    }

    public void HitWall() {
        onHitWall.SafeInvoke();
        // Removed before adding, so repeated wall hits leave a single subscription.
        finisherMoveTrigger.onTriggerEnter2D -= OnFinishedTriggerEnter;
        finisherMoveTrigger.onTriggerEnter2D += OnFinishedTriggerEnter;
    }

    private void OnFinishedTriggerEnter( Collider2D other ) {
        // Only a spinning blox instance counts; any other collider leaves the trigger armed.
        if (!Singletons.noxBlox.blox.IsBloxInstanceSpinning(other)) {
            return;
        }
        // Unsubscribing first makes the finisher hit register only once per arming.
        finisherMoveTrigger.onTriggerEnter2D -= OnFinishedTriggerEnter;
        anim.SetTrigger(HASH_PARAM_HIT);
        Singletons.voiceOverPlayer.PlaySequence(VO_FADING_POWER);
        // This control block is lifted by FinisherHitFinished.
        Singletons.noxController.PreventControl(PreventNoxControlSource.Act4BossOutro);
        onFinishedHitReceived.SafeInvoke();
    }

    public void StopPreventingCamShakes() {
        onStopPreventingCameraShakes.SafeInvoke();
    }

    public void FinisherHitFinished() {
        onFinisherHitFinished.SafeInvoke();
        Singletons.noxController.RestoreControl(PreventNoxControlSource.Act4BossOutro, false);
    }
}
