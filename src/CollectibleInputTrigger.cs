/*
 * Makes an input-driven pickup for one linked collectible. The static pickup and unlock events
 * from every Collectible arrive here and are filtered to the linked one. The trigger stays active
 * only while that collectible is neither picked up nor unlocked, and a confirmed input calls the
 * collectible's Activate.
 */
using UnityEngine;
using BishopAssetUtils;

public class CollectibleInputTrigger : InputTrigger 
{
    public Collectible collectible;

    private bool allowPickUp;

    #region Monobehaviour

    protected override void Awake()
    {
        base.Awake();
        Collectible.onPickUp += RefreshStateOnCollectibleChange;
        Collectible.onUnlocked += RefreshStateOnCollectibleChange;
    }

    protected override void Start()
    {
        base.Start();
        allowPickUp = true;
    }

    protected override void OnDestroy()
    {
        allowPickUp = false;
        Collectible.onPickUp -= RefreshStateOnCollectibleChange;
        Collectible.onUnlocked -= RefreshStateOnCollectibleChange;
        base.OnDestroy();
    }

    protected override void ResetOnDeath()
    {
        base.ResetOnDeath();
        // Restoring a collectible after death raises no pickup or unlock event, so the state is
        // re-derived here from the collectible's flags.
        RefreshStateOnCollectibleChange(collectible);
    }

    private void RefreshStateOnCollectibleChange (Collectible collectibleThatChanged)
    {
        // The events are static and fire for every collectible in the scene, so changes to other
        // collectibles are ignored.
        if (collectibleThatChanged != collectible)
        {
            return;
        }

        allowPickUp = !collectible.isPickedUp && !collectible.isUnlocked;

        if (allowPickUp)
        {
            Activate();
        }
        else
        {
            Deactivate();
        }
    }
    #endregion

    #region InputTrigger

    protected override bool CanProcessTriggerEnter(Collider2D col)
    {
        return allowPickUp && collectible != null && !collectible.isPickedUp && !collectible.isUnlocked && col.gameObject.CompareTag("Player");
    }

    protected override bool CanProcessTriggerExit(Collider2D col)
    {
        // Exit checks only the tag, so leaving is still processed after the collectible changes
        // state.
        return col.gameObject.CompareTag("Player");
    }

    protected override void OnInputTrigger()
    {
        // The flags are checked again at input time because the collectible may have been picked
        // up or unlocked since the player entered.
        if (!allowPickUp || collectible.isPickedUp || collectible.isUnlocked)
        {
            Deactivate();
            return;
        }

        collectible.Activate();
    }

    #endregion
}
