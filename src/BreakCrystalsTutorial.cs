/*
 * Shows a device-matched prompt only while the player is inside this object's trigger. The
 * tutorial retires itself once any listed crystal reports an interaction. Visibility is tracked
 * separately from isActive so that UpdateAssets can apply it again to a newly chosen prompt.
 */
using UnityEngine;

public class BreakCrystalsTutorial : BaseInputTutorial
{
	public BreakOnSpin[] crystals;

	bool isVisible;

	bool isComplete;

	protected override void Start()
	{
		base.Start();
		// base.Start may already have shown the prompt through Activate, so it is hidden here
		// until the player enters the trigger.
		SetVisibility(false);

		for(int i = 0; i < crystals.Length; i++)
		{
			if(crystals[i] != null)
			{
				crystals[i].onInteract += this.OnCrystalBreak;
			}
		}


	}

	protected override void OnDestroy()
	{
		RemoveCrystalListeners();
		base.OnDestroy();
	}

	private void RemoveCrystalListeners()
	{
		for(int i = 0; i < crystals.Length; i++)
		{
			if(crystals[i] != null)
			{
				crystals[i].onInteract -= this.OnCrystalBreak;
			}
		}
	}

	private void SetVisibility(bool visibility)
	{
		isVisible = visibility;
		if(tutorialGameObject != null)
			tutorialGameObject.SetActive(visibility);
	}

	protected override void UpdateAssets()
	{
		base.UpdateAssets();

		SetVisibility(isVisible);
	}

	public override void Activate()
	{
		base.Activate();
	}

	public override void Deactivate()
	{
		base.Deactivate();

		var collider = GetComponent<Collider2D>();
		// Disabling the collider stops later trigger enters from showing the prompt again.
		if(collider != null) collider.enabled = false;

		RemoveCrystalListeners();
	}

	void OnCrystalBreak(BreakOnSpin crystal)
	{
		if(isComplete)
			return;

		// Events from crystals that are not in the array are ignored. The first match deactivates
		// the tutorial, and isComplete blocks any repeat.
		var i = System.Array.IndexOf(this.crystals, crystal);
		if(i < 0)
			return;

		Deactivate();
		isComplete = true;
	}

	void OnTriggerEnter2D(Collider2D other)
	{
		if(!other.CompareTag("Player")) return;

		SetVisibility(true);
	}

	void OnTriggerExit2D(Collider2D other)
	{
		if(!other.CompareTag("Player")) return;

		SetVisibility(false);
		
	}
}
