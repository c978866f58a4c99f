/*
 * Copies this toggle's isInteracting state into the reset-on-death flags of every listed object,
 * both at Start and after each Activate.
 */
using UnityEngine;

public class SetResetOnDeath : InteractibleToggle
{
    public AnimateOnContact [] animContact = new AnimateOnContact[0];
    public AnimateOnActivation[] animActiv = new AnimateOnActivation[0];
    public BreakOnSpin [] breakSpin = new BreakOnSpin[0];
    public InteractiveActivator[] activators = new InteractiveActivator[0];
    public GameplayBlocker[] blockers = new GameplayBlocker[0];
    
    public SetResetOnDeath() : base(true)
    {}

    protected override void Start()
    {
        base.Start();
        Set_Internal();
    }

    public override void Activate()
    {
        // This runs after base.Activate, so the value copied is whatever the base call left in
        // isInteracting.
        base.Activate();
        Set_Internal();
    }

    /// <summary>
    /// The same value goes to all five arrays, and empty arrays are simply skipped.
    /// </summary>
    private void Set_Internal()
    {
        for(int i = 0; i < animContact.Length; ++i)
            animContact[i].resetOnDeath = isInteracting;
        
        for(int i = 0; i < animActiv.Length; ++i)
            animActiv[i].resetOnDeath = isInteracting;

        for(int i = 0; i < breakSpin.Length; ++i)
            breakSpin[i].doResetOnDeath = isInteracting;
        
        for(int i = 0; i < activators.Length; ++i)
            activators[i].resetOnDeath = isInteracting;
        
        for(int i = 0; i < blockers.Length; ++i)
            blockers[i].resetOnDeath = isInteracting;
    }
}
