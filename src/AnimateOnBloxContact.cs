using UnityEngine;

public class AnimateOnBloxContact : AnimateOnContact {
    [Header("Blox")]
    [SerializeField] private bool requireSpinning = false;

    public EInteractionMode bloxInteractionMode;
    public EInteractionTarget objectType;

    private BloxCollision bloxCollision = null;

    #region Init
    protected override void Start() {
        // Singletons.noxBlox.blox must exist here and again in OnDestroy.
        base.Start();
        Singletons.noxBlox.blox.onUnspawn += OnBloxDespawn;
        onAnimate += OnDoAnimate;
    }

    protected override void OnDestroy() {
        Singletons.noxBlox.blox.onUnspawn -= OnBloxDespawn;
        onAnimate -= OnDoAnimate;

        base.OnDestroy();
    }

    private void OnBloxDespawn() {
        // Forgetting the despawned blox keeps the next spawn from being rejected by an old layer.
        bloxCollision = null;
    }
    #endregion

    #region Collision
    protected override void HandleCollisionExit(Collider2D col) {
        // The base exit re-runs IsValidCollider, which records the blox again, so the record is
        // cleared after it, and only when the recorded layer matches the current blox's layer.
        base.HandleCollisionExit(col);

        if(col.CompareTag("Blox") && bloxCollision != null && bloxCollision.layer == Singletons.noxBlox.blox.gameObject.layer) {
            bloxCollision = null;
        }
    }

    protected override bool IsValidCollider(Collider2D col) {
        bool isBlox;
        return IsValidCollider(col, out isBlox);
    }

    protected virtual bool IsValidCollider(Collider2D col, out bool isBlox) {
        // The spinning check comes before the tag check. With requireSpinning set, every collider
        // that is not a spinning blox is rejected, including the Player.
        if(requireSpinning && !Singletons.noxBlox.blox.IsBloxInstanceSpinning(col)) {
            isBlox = false;
            return false;
        }

        if(!base.IsValidCollider(col)) {
            isBlox = false;
            return false; //check the collider tag
        }

        isBlox = col.CompareTag("Blox");
        if(isBlox) {
            // Rejects contact while the recorded blox is on a different layer from the current
            // blox.
            if(bloxCollision != null && bloxCollision.layer != Singletons.noxBlox.blox.gameObject.layer) {
                return false; //if we already have a blox colliding, obviously this blox should be the one
            }
            // IsValidCollider runs on enter, stay and exit, so this record is rewritten on each of
            // them.
            bloxCollision = new BloxCollision {
                collider = col,
                control = Singletons.noxBlox.blox.controlMode,
                spawn = Singletons.noxBlox.blox.initialSpawnMode,
                time = Time.time,
                layer = Singletons.noxBlox.blox.gameObject.layer
            };
        }
        return true;
    }
    #endregion

    #region Interaction
    private void OnDoAnimate() {
        // Notifies only when both enums are set to something other than None.
        if(bloxInteractionMode != EInteractionMode.None && objectType != EInteractionTarget.None) {
            Blox.NotifyOfInteraction(this, objectType, bloxInteractionMode);
        }
    }
    #endregion
}
