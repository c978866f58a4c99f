/*
 * A snappable motor on the boat that, once the blox snaps onto it, parents the blox to the boat
 * and turns Shield and RotoBlox presses into spins. Each spin tweens the motor's rotation and
 * pushes the boat: clockwise goes right, counterclockwise goes left. Its colliders stay off until
 * Boat enables them through SetAfloat. Unsnapping, directly or through a crash, restores the
 * blox's parent, tilt and unsnap flags.
 */
using TelmeTra;
using DarkTonic.MasterAudio;
using PathologicalGames;
using UnityEngine;

public class BoatMotor : BloxSnappable {
    public float rotationPerSpin = -180;

    public float holdRepeatDelay = 0.25f;

    public float holdRepeatInterval = 0.25f;

    public const int INPUT_PRIORITY = -4;

    public Boat boat;

    private bool isClockwise;

    private Animator cachedAnimator;

    #region Tweening Spinning

    private int currentTweenId;
    private float currentRotation;
    private IntervalInputAction cwSpinRepeater;
    private IntervalInputAction ccwSpinRepeater;

    #endregion

    protected override void Start() {
        base.Start();

        cachedAnimator = GetComponentInChildren<Animator>();

        currentTweenId = -1;
        currentRotation = 0;

        Singletons.noxState.onDeath += ResetOnDeath;

        // The colliders stay disabled until the boat calls SetAfloat, and UnsnapAndDisable turns
        // them off again.
        EnableRegisteredColliders(false);

        cwSpinRepeater = new IntervalInputAction(OnSpinRepeatCW, holdRepeatDelay, holdRepeatInterval);
        ccwSpinRepeater = new IntervalInputAction(OnSpinRepeatCCW, holdRepeatDelay, holdRepeatInterval);

        cwSpinRepeater.skipMoveDownCall = false;
        ccwSpinRepeater.skipMoveDownCall = false;

        // Shield maps to clockwise spins and RotoBlox to counterclockwise spins; both handlers
        // return early unless the blox is snapped.
        InputController.RegisterToSingleButtonEvent("Shield", OnInputShield, INPUT_PRIORITY);
        InputController.RegisterToSingleButtonEvent("RotoBlox", OnInputRotoblox, INPUT_PRIORITY);
    }

    protected virtual void OnDestroy() {
        // If the motor is destroyed while the blox is still snapped, this restores the blox's
        // ability to unsnap on death.
        if (!canUnsnap) {
            canUnsnap = true;
            Singletons.noxBlox.blox.canUnsnapOnDeath = true;
        }

        Blox.onSpinAnimStarted -= OnSpin;

        Singletons.noxState.onDeath -= ResetOnDeath;

        InputController.UnregisterFromSingleButtonEvent("Shield", OnInputShield);
        InputController.UnregisterFromSingleButtonEvent("RotoBlox", OnInputRotoblox);
    }

    protected virtual void ResetOnDeath() { }

    public override EInteractionTarget interactionTargetType {
        get { return EInteractionTarget.Special_Boat; }
    }

    public bool canUnsnap { get; set; }

    protected override bool doesControlBlox {
        get { return true; }
    }

    protected override bool enableCollidersOnUnsnap {
        get { return true; }
    }

    public override void Snapped() {
        base.Snapped();

        Singletons.noxBlox.bloxAsset.canTilt = false;

        // The blox and its asset are parented with their world positions kept, so they ride along
        // as Boat moves its transform.
        Singletons.noxBlox.blox.transform.SetParent(boat.transform, true);
        Singletons.noxBlox.bloxAsset.transform.SetParent(boat.transform, true);

        Blox.onSpinAnimStarted += OnSpin;
        Singletons.noxBlox.blox.controlMode = BloxControlMode.StaticSpin;

        // Together with canUnsnapOnDeath, this keeps the blox on the motor until UnSnap runs.
        canUnsnap = false;
        Singletons.noxBlox.blox.canUnsnapOnDeath = false;

        cachedAnimator.Play("Activate");
    }

    protected override void UnSnap() {
        transform.rotation = Quaternion.identity;

        Singletons.noxBlox.blox.transform.SetParent(null, true);
        Singletons.noxBlox.bloxAsset.transform.SetParent(null, true);
        Singletons.noxBlox.bloxAsset.canTilt = true;

        canUnsnap = true;
        Singletons.noxBlox.blox.canUnsnapOnDeath = true;

        Blox.onSpinAnimStarted -= OnSpin;

        cachedAnimator.Play("Idle");

        base.UnSnap();
    }


    private void OnInputRotoblox(SingleButtonInputEvent e) {
        if (!isSnapped)
            return;

        //Normal repeat rate
        var didIt = ccwSpinRepeater.UpdateInput(e);
        if (didIt) {
            Singletons.noxBlox.blox.SetSpinAnimTrigger(false);
        }

        e.Consume(false);
    }

    private void OnInputShield(SingleButtonInputEvent e) {
        if (!isSnapped)
            return;

        //Normal repeat rate
        var didIt = cwSpinRepeater.UpdateInput(e);
        if (didIt) {
            Singletons.noxBlox.blox.SetSpinAnimTrigger(true);
        }

        e.Consume(false);
    }

    public void SetAfloat() {
        EnableRegisteredColliders(true);
    }

    public void UnsnapAndDisable() {
        if (isSnapped)
            UnSnap();
        EnableRegisteredColliders(false);
    }

    public void OnBoatCrashed() {
        UnsnapAndDisable();
    }

    #region Tweening Spinning

    /// <summary>
    /// Stops any running tween and starts from currentRotation, which each tween step updates, so a
    /// quick second spin continues from the partial angle. With rotationPerSpin -180 and
    /// currentRotation 0, a clockwise spin targets -180 and a counterclockwise spin targets 180.
    /// </summary>
    void RotationTweenOnSpin(bool isClockwise) {
        Tween.Stop(currentTweenId);

        float rotationTarget = isClockwise ? currentRotation + rotationPerSpin : currentRotation - rotationPerSpin;

        currentTweenId = Tween.StartTween(TweenFunctions.Linear, RotationTweenUpdate, currentRotation, rotationTarget,
            0.2f);
    }

    void RotationTweenUpdate(AbstractTween tween) {
        var value = ((FloatTween) tween).value;
        currentRotation = value;
        // Only the z angle is tweened; the x and y angles keep their current values.
        transform.rotation = Quaternion.Euler(transform.rotation.eulerAngles.x, transform.rotation.eulerAngles.y,
            value);
    }

    private void OnSpinRepeatCW() {
        OnSpin(true);
    }

    private void OnSpinRepeatCCW() {
        OnSpin(false);
    }

    /// <summary>
    /// Reached from both the repeaters and Blox.onSpinAnimStarted; a spin only rotates the motor
    /// and pushes the boat while the blox is snapped.
    /// </summary>
    private void OnSpin(bool isClockwise) {
        if (isSnapped) {
            RotationTweenOnSpin(isClockwise);
            boat.AddForce(isClockwise);
            Blox.NotifyOfInteraction(this, interactionTargetType, EInteractionMode.Activate);
        }
    }

    #endregion
}
