/*
 * Plays door animations when the player tag enters one of three trigger zones: one opens the door
 * and the other two close it from either side. A death teleport snaps the door to the end of its
 * front-closing animation, so it shows closed at once.
 */
using UnityEngine;

public class TreckyDoor : MonoBehaviour {
  public Animator anim;
  public CollisionProxy openTrigger;
  public CollisionProxy closeFrontTrigger;
  public CollisionProxy closeBehindTrigger;

  /// <summary>
  /// Hashes are computed once per instance and passed to Animator.Play instead of state names.
  /// </summary>
  int HASH_OPEN = Animator.StringToHash("TrekkieDoorL");
  int HASH_CLOSE_FRONT = Animator.StringToHash("TrekkieDoorClose");
  int HASH_CLOSE_BEHIND = Animator.StringToHash("TrekkieDoorCloseR");

  private void Start() {
    this.openTrigger.onTriggerEnter2D += this.OnOpen;
    this.closeFrontTrigger.onTriggerEnter2D += this.OnCloseFront;
    this.closeBehindTrigger.onTriggerEnter2D += this.OnCloseBehind;

    Singletons.noxState.onDeathTeleport += this.OnPlayerDeath;
  }

  private void OnDestroy() {
    this.openTrigger.onTriggerEnter2D -= this.OnOpen;
    this.closeFrontTrigger.onTriggerEnter2D -= this.OnCloseFront;
    this.closeBehindTrigger.onTriggerEnter2D -= this.OnCloseBehind;

    Singletons.noxState.onDeathTeleport -= this.OnPlayerDeath;
  }

  void OnPlayerDeath() {
    // Layer 0 and normalized time 1 jump to the end of the closing animation instead of playing
    // it.
    anim.Play(this.HASH_CLOSE_FRONT, 0, 1f);
  }

  void OnOpen(Collider2D col) {
    // Only colliders tagged Player move the door; the same check guards all three triggers.
    if (!col.CompareTag("Player")) {
      return;
    }
    anim.Play(this.HASH_OPEN);
  }

  void OnCloseFront(Collider2D col) {
    if (!col.CompareTag("Player")) {
      return;
    }
    anim.Play(this.HASH_CLOSE_FRONT);
  }

  void OnCloseBehind(Collider2D col) {
    if (!col.CompareTag("Player")) {
      return;
    }
    anim.Play(this.HASH_CLOSE_BEHIND);
  }
}
