/*
 * An InteractibleToggle that drives two InteractiveActivators: activationTrigger is enabled only
 * while not interacting, completionTrigger only while interacting. RefreshTriggersState reapplies
 * this after Start, every Activate and every reset. The static onActivation and onCompletion
 * events report these transitions to any listener.
 */
using UnityEngine;

public class PointOfInterest : InteractibleToggle
{
    public EPointOfInterestType type;
    public InteractiveActivator activationTrigger;
    public InteractiveActivator completionTrigger;
    public Object metaData;
    public bool resetOnDeath = true;

    public static event System.Action<PointOfInterest> onActivation;
    public static event System.Action<PointOfInterest> onCompletion;

    protected override void Start()
    {
        base.Start();
        
        RefreshTriggersState();
        if (isInteracting == true)
        {
            LightfallExtensions.SafeInvoke(onActivation, this);
        }

        if (Singletons.noxState != null)
        {
            Singletons.noxState.onDeathTeleport += OnPlayerDeath;
        }
    }

    protected virtual void OnDestroy()
    {
        if (Singletons.noxState != null)
        {
            Singletons.noxState.onDeathTeleport -= OnPlayerDeath;
        }
    }
	
	public override void DoReset()
	{
        bool wasInteracting = isInteracting;

		base.DoReset();
          
        RefreshTriggersState();
        // onActivation is raised only when the reset turned interaction on, not when it was
        // already on.
        if (isInteracting == true && wasInteracting == false)
        {
            LightfallExtensions.SafeInvoke(onActivation, this);
        }
	}

    private void OnPlayerDeath()
    {
        if(resetOnDeath == true)
        {
            DoReset();
        }
    }

    public bool ResetsToInactive()
    {
        return resetOnDeath == true && startActive == false;
    }
	
	public override void Activate()
	{
        // The state is read before base.Activate, so the raised event matches the state the toggle
        // was in when activated.
        if(isInteracting == true)
        {
		    base.Activate();

            RefreshTriggersState();

            LightfallExtensions.SafeInvoke(onCompletion, this);
        }
        else
        {
            base.Activate();

            RefreshTriggersState();

            LightfallExtensions.SafeInvoke(onActivation, this);
        }
	}
	
	public void RefreshTriggersState()
	{
        if(activationTrigger != null)
        {
            // A disabled InteractiveActivator ignores Activate through its isActiveAndEnabled
            // check, so only the trigger matching the current state can fire.
            activationTrigger.enabled = isInteracting == false;
        }
        if (completionTrigger != null)
        {
            completionTrigger.enabled = isInteracting == true;
        }
	}
}
