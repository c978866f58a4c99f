/*
 * A trigger at the end of the river: when the player enters it while the boat is afloat and not
 * crashed, it activates a checkpoint outside speed runs, crashes the boat, and disables itself. In
 * speed runs it is re-enabled on each death teleport.
 */
using UnityEngine;

public class BoatEnd : MonoBehaviour {
    public Boat boat;

    public Checkpoint checkpointToActivate;

    private void Start() {
        Singletons.noxState.onDeathTeleport += ResetOnDeath;
    }

    private void OnDestroy() {
        if (Singletons.noxState != null)
            Singletons.noxState.onDeathTeleport -= ResetOnDeath;
    }

    private void ResetOnDeath() {
        if (Singletons.gameMode.isSpeedRun)
            gameObject.SetActive(true);
    }

    private void OnTriggerEnter2D(Collider2D other) {
        if (!other.CompareTag("Player")) return;
        // A boat that is still docked or already crashed leaves the trigger active.
        if (!boat.isAfloat || boat.hasCrashed) return;

        if (!Singletons.gameMode.isSpeedRun && checkpointToActivate != null) {
            // Carrying collectibles uses Collect activation instead of Default.
            checkpointToActivate.Activate(Singletons.saveGame.IsCarryingCollectibles()
                ? Checkpoint.EActivationMode.Collect
                : Checkpoint.EActivationMode.Default);
        }

        boat.Crash();
        gameObject.SetActive(false);
    }
}
