/*
 * Runs a breakable generator for an arena: when the player enters the trigger, the listed doors
 * close and, once the vulnerable animation ends, the generator's collider is enabled so it can be
 * broken. Breaking it goes through Interact, which marks it completed, reopens the doors and sets
 * the break animation. DoReset returns it to its inactive state unless it was completed, and the
 * trigger does nothing after completion.
 */
using UnityEngine;

public class PowerGenerator : BreakOnSpin {
  private const int ANIM_LAYER = 0;

  #region fields
  [SerializeField] private CollisionProxy trigger;
  [Header("Power Generator")]
  [SerializeField] private InteractibleToggle[] doors = new InteractibleToggle[0];

  [SerializeField] private string vulnerableAnimParam = "IsVulnerable";
  [SerializeField] private string breakAnimTrigger = "Break";

  private Animator cachedAnimator;

  private UnhandledOperation.Wrapper vulnAnimOp;
  #endregion
  #region properties

  public bool wasCompleted { get; private set; }

  #endregion
  #region lifecycle

  protected override void Awake() {
    base.Awake();
    this.vulnAnimOp = new UnhandledOperation.Wrapper();
  }

  protected override void Start() {
    base.Start();
    this.cachedAnimator = this.GetComponentInHierarchy<Animator>();
    if (this.cachedCollider != null) {
      // The collider stays off until MakeVulerable, so the generator can't be hit before the
      // player has triggered it.
      this.cachedCollider.enabled = false;
    }
    if (this.trigger != null) {
      this.trigger.onTriggerEnter2D += ActivateGeneratorOnTrigger;
    }
  }

  protected override void OnDestroy() {
    this.vulnAnimOp.SafeCancel();
    if (this.trigger != null) {
      this.trigger.onTriggerEnter2D -= ActivateGeneratorOnTrigger;
    }
    base.OnDestroy();
  }

  #endregion
  #region public API
  public override void DoReset() {
    if (this.wasCompleted) {
      // do not go back now that it has been done
    }
    else {
      base.DoReset();
      this.vulnAnimOp.SafeCancel();
      this.ToggleDoors(open: true);
      if (this.cachedCollider != null) {
        this.cachedCollider.enabled = false;
      }
      if (this.cachedAnimator != null) {
        this.cachedAnimator.SetBool(this.vulnerableAnimParam, false);
        // The break parameter is cleared with SetBool, the same way Interact sets it.
        this.cachedAnimator.SetBool(this.breakAnimTrigger, false);
      }
    }
  }
  #endregion

  #region internal logic
  void ActivateGeneratorOnTrigger(Collider2D col) {
    if (this.wasCompleted) {
      return;
    }
    if (!col.CompareTag("Player")) {
      return;
    }
    this.ToggleDoors(open: false);
    if (this.cachedAnimator != null) {
      this.vulnAnimOp.SafeCancel();
      // A new trigger entry while a wait is pending cancels it and starts over.
      this.vulnAnimOp = this.cachedAnimator.WaitForNextAnimation(ANIM_LAYER, onExit: MakeVulerable);
      this.cachedAnimator.SetBool(this.vulnerableAnimParam, true);
    }
    else {
      this.MakeVulerable();
    }
  }

  private void MakeVulerable() {
    if (this.cachedCollider != null) {
      this.cachedCollider.enabled = true;
    }
  }

  protected override void Interact() {
    if (this.wasCompleted) {
      return;
    }
    // Set before base.Interact so any later call returns early and DoReset keeps the finished
    // state.
    this.wasCompleted = true;
    base.Interact();
    this.ToggleDoors(open: true);
    if (this.cachedAnimator != null) {
      this.cachedAnimator.SetBool(this.breakAnimTrigger, true);
    }
  }

  void ToggleDoors(bool open) {
    for (var i = 0; i < this.doors.Length; i++) {
      // Only doors whose isInteracting differs from open are activated, so doors already in the
      // requested state are left alone. Example: with open true, a door whose isInteracting is
      // false is activated and one already true is not.
      if (this.doors[i] != null && this.doors[i].isInteracting != open) {
        this.doors[i].Activate();
      }
    }
  }
  #endregion
}
