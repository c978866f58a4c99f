/*
 * A sprint prompt that stays active only while the saved sprint setting is not inverted, and
 * retires once the player touches this object's trigger. A per-tick check compares the setting
 * with the previous tick's value and calls Activate or Deactivate only when it changes. Inside a
 * separate activation zone, Update plays the run animation when the character starts sprinting,
 * and the idle animation when it stops or leaves the zone.
 */
using UnityEngine;

public class SprintTutorial : BaseInputTutorial
{
	const string IDLE_PARAM = "toIdle";
	const string ACTIVATE_PARAM = "toActivate";
	
	public CollisionProxy activationZone;

	bool canAnimate;

	bool isSprinting;

	bool wasActiveLastTick;

	Animator anim;

	Collider2D c2d;

	protected override void Start()
	{
		base.Start();

		c2d = GetComponent<Collider2D>();

		activationZone.onTriggerEnter2D += OnZoneEnter;
		activationZone.onTriggerExit2D += OnZoneExit;

		Singletons.gameUpdate.onUpdate += OnTick;
		
		wasActiveLastTick = isActive;
		// One check runs immediately, so the prompt matches the setting before the first game
		// tick. Example: if isActive is true and the setting is inverted, this call deactivates
		// the prompt at once.
		OnTick(0.0f);
	}

	protected override void OnDestroy()
	{
		base.OnDestroy();
		// A destroyed Unity object converts to false, so the unsubscribe is skipped when the
		// update singleton is already gone.
		if(Singletons.gameUpdate)
		{
			Singletons.gameUpdate.onUpdate -= OnTick;
		}
		activationZone.onTriggerEnter2D -= OnZoneEnter;
		activationZone.onTriggerExit2D -= OnZoneExit;
	}

	public override void Deactivate()
	{
		base.Deactivate();

		// The collider stays disabled even if the setting check later reactivates the object, so
		// touching the trigger again cannot deactivate it.
		c2d.enabled = false;
	}

	protected override void UpdateAssets()
	{
		base.UpdateAssets();
		if(tutorialGameObject != null)
			anim = tutorialGameObject.GetComponent<Animator>();
		else
			anim = null;
	}

	void Update()
	{
		if(!canAnimate) return;
		if(!isSprinting && Singletons.noxController.isSprinting)
		{
			SetRunAnim();
		}
		else if(isSprinting && !Singletons.noxController.isSprinting)
		{
			SetIdleAnim();
		}
	}

	private void OnTick(float dt)
	{
		// The prompt counts as active unless a ready save reports inverted sprint. With no save,
		// or a save that is not ready yet, it stays active.
		var active = !(Singletons.saveGame != null && Singletons.saveGame.isReady && Singletons.saveGame.settings.IsSprintInverted());
		if(active != wasActiveLastTick)
		{
			if(active)
				Activate();
			else
				Deactivate();
		}
		
		// Stores the computed value, so an entry-triggered Deactivate stays in effect until the
		// setting itself changes.
		wasActiveLastTick = active;
	}

	void SetRunAnim()
	{
		isSprinting = true;
		// The trigger is skipped when the animator cannot take it, but isSprinting still updates
		// so Update does not retry every frame.
		if(anim != null && anim.isActiveAndEnabled && anim.isInitialized)
			anim.SetTrigger(ACTIVATE_PARAM);
	}
	void SetIdleAnim()
	{
		isSprinting = false;
		if(anim != null && anim.isActiveAndEnabled && anim.isInitialized)
			anim.SetTrigger(IDLE_PARAM);
	}

	void OnZoneExit(Collider2D col)
	{
		canAnimate = false;
		// Leaving the zone always sends the idle trigger, so the prompt does not stay on the run
		// animation.
		SetIdleAnim();
	}

	void OnZoneEnter(Collider2D col)
	{
		canAnimate = true;
	}

	void OnTriggerEnter2D(Collider2D other)
	{
		if(!other.CompareTag("Player")) return;

		Deactivate();
	}
}
