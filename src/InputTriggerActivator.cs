/*
 * Mirrors this toggle's interacting state onto a list of InputTrigger targets, activating them all
 * when isInteracting is true and deactivating them otherwise. This sync runs at Start and after
 * each Activate. It can also reset itself on the player's death teleport when resetOnDeath is set.
 */
using UnityEngine;

public class InputTriggerActivator : InteractibleToggle
{
    #region Inspector Variables
    [Header("General")]
    public bool resetOnDeath = false;
    public InputTrigger[] targets = new InputTrigger[0];
    #endregion

    #region Construction

    public InputTriggerActivator() : base(true)
    {

    }

    #endregion

    #region Main Methods

    protected override void Start()
    {
        base.Start();
        RefreshTargetsState();

        if (Singletons.noxState != null)
            Singletons.noxState.onDeathTeleport += this.ResetOnDeath;
    }

    protected virtual void OnDestroy()
    {
        if (Singletons.noxState != null)
            Singletons.noxState.onDeathTeleport -= this.ResetOnDeath;
    }

    protected virtual void ResetOnDeath()
    {
        if (resetOnDeath)
            DoReset();
    }

    public override void Activate()
    {
        base.Activate();

        // Runs after base.Activate so that isInteracting already reflects the new toggle state.
        RefreshTargetsState();
    }

    private void RefreshTargetsState()
    {
        if (isInteracting)
            ActivateAllTargets();
        else
            DeactivateAllTargets();
    }

    private void ActivateAllTargets()
    {
        for (int i = 0; i < targets.Length; i++) {
            // Null slots in the inspector array are skipped rather than aborting the loop.
            if (targets[i] != null)
                targets[i].Activate();
        }
    }

    private void DeactivateAllTargets()
    {
        for (int i = 0; i < targets.Length; i++) {
            if (targets[i] != null)
                targets[i].Deactivate();
        }
    }

    #endregion
}
