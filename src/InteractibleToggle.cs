/*
 * A two-state activable whose Activate flips isInteracting. SetActiveState, MakeActive and
 * MakeInactivate change state only through Activate, so a subclass that overrides Activate sees
 * every one of their changes. Start writes startActive directly without calling Activate, while
 * DoReset reaches it through SetActiveState.
 */
using UnityEngine;

public class InteractibleToggle : AbstractActivable
{
	public bool isInteracting { get; protected set; }
	public bool startActive;
	
	public InteractibleToggle() { startActive = false; }
	public InteractibleToggle(bool doStartActive) { startActive = doStartActive; }
	
	protected virtual void Start()
	{
		isInteracting = startActive;
	}

	public override void Activate()
	{
		// toggle active state
		isInteracting = !isInteracting;
	}

	public virtual void DoReset()
	{
		SetActiveState(startActive);
	}

	public void SetActiveState( bool isActive )
	{
		if(isInteracting != isActive)
			Activate();
	}

	public void MakeActive()
	{
		if(isInteracting)
			return;
		
		Activate();
	}
	
	public void MakeInactivate()
	{
		if(isInteracting)
			Activate();
	}
}
