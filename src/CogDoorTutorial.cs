/*
 * Walks the player through snapping the blox onto a cog and spinning it, using a chain of event
 * subscriptions. Entering the trigger starts listening for blox spawns. A free-control spawn
 * switches the prompt to its middle animation, starts the narration and listens for the cog
 * snapping. A snap switches to the cog animation and listens for unsnap and spin, and an unsnap
 * goes back to waiting for a spawn. The first spin deactivates the tutorial, and Update drops back
 * to idle whenever the blox leaves the free-control, snapping or static-spin modes.
 */
using UnityEngine;

public class CogDoorTutorial : BaseInputTutorial
{
	const string IDLE_PARAM = "toIdle";
	const string BETWEEN_PARAM = "toBetween";
	const string COG_PARAM = "toCog";
	const string LUXANA_GO_DOWN = "goDown";

	public BloxSnappable cog;

	public Animator luxanaAnim;

	public InteractiveActivator narration;

	Animator anim;

	bool isInFreeControl;

	bool isSnapped;

	bool didSpin;

	protected override void Start()
	{
		base.Start();
		// This handler is kept for the object's whole lifetime, unlike the other cog handlers, so
		// it still fires after Deactivate.
		cog.onUnsnap += this.OnLuxanaGoDown;
	}

	public override void Deactivate()
	{
		base.Deactivate();
		isInFreeControl = false;
		isSnapped = false;
		Singletons.noxBlox.blox.onSpawn -= this.OnBloxSpawn;
		cog.onSnapStarted -= this.OnSnap;
		cog.onUnsnap -= this.OnUnsnap;
		Blox.onSpinAnimStarted -= this.OnSpinAnim;
	}

	void OnTriggerEnter2D(Collider2D collision)
	{
		if(!collision.CompareTag("Player")) return;

		Singletons.noxBlox.blox.onSpawn += this.OnBloxSpawn;
	}

	void OnTriggerExit2D(Collider2D collision)
	{
		if(!collision.CompareTag("Player")) return;

		Singletons.noxBlox.blox.onSpawn -= this.OnBloxSpawn;
	}

	protected override void OnDestroy()
	{
		base.OnDestroy();
		cog.onUnsnap -= this.OnLuxanaGoDown;
	}

	protected override void UpdateAssets()
	{
		// The previous prompt is remembered so that a device switch mid-step replays the current
		// step's trigger on the newly chosen prompt's animator.
		var oldGameObject = tutorialGameObject;
		base.UpdateAssets();

		if(tutorialGameObject != null)
			anim = tutorialGameObject.GetComponent<Animator>();
		else
			anim = null;

		if(oldGameObject != tutorialGameObject)
		{
			      //Play anim directly
			if(isSnapped)
			{
				if(anim != null)
					anim.SetTrigger(COG_PARAM);
			}
			else if(isInFreeControl)
			{
				if(anim != null)
					anim.SetTrigger(BETWEEN_PARAM);
			}
		}
		
	}

	void Update()
	{
		// This runs only between a free-control spawn and the end of that attempt.
		if(!isInFreeControl && !isSnapped) return;

		var mode = Singletons.noxBlox.blox.controlMode;

		//tutorial is active
		if(mode == BloxControlMode.FreeControl ||
		   mode == BloxControlMode.Snapping ||
		   mode == BloxControlMode.StaticSpin)
		{
			//NOTHING
		}
		//EXIT
		else
		{
			isInFreeControl = false;
			isSnapped = false;
			if(anim != null)
				anim.SetTrigger(IDLE_PARAM);
			// The spawn handler is subscribed again so that another free-control spawn can restart
			// the sequence; this happens even if the player has left the trigger.
			Singletons.noxBlox.blox.onSpawn += this.OnBloxSpawn;
			cog.onSnapStarted -= this.OnSnap;
			cog.onUnsnap -= this.OnUnsnap;
			Blox.onSpinAnimStarted -= this.OnSpinAnim;
		}
	}

	void OnBloxSpawn(BloxControlMode mode)
	{
		// Spawns in other modes keep the tutorial waiting.
		if(mode != BloxControlMode.FreeControl) return;

		Singletons.noxBlox.blox.onSpawn -= this.OnBloxSpawn;
		cog.onSnapStarted += this.OnSnap;
		isInFreeControl = true;
		if(anim != null)
			anim.SetTrigger(BETWEEN_PARAM);
		narration.Activate();
	}

	void OnSnap(BloxSnappable snappable)
	{
		if(anim != null)
			anim.SetTrigger(COG_PARAM);
		isInFreeControl = false;
		isSnapped = true;
		cog.onSnapStarted -= this.OnSnap;
		cog.onUnsnap += this.OnUnsnap;
		// onSpinAnimStarted is reached through the type, so it is static and holds this handler.
		// Each path out of the snapped state removes it.
		Blox.onSpinAnimStarted += this.OnSpinAnim;
	}

	void OnUnsnap(BloxSnappable snappable)
	{
		if(anim != null)
			anim.SetTrigger(IDLE_PARAM);
		isInFreeControl = false;
		isSnapped = false;
		cog.onUnsnap -= this.OnUnsnap;
		Blox.onSpinAnimStarted -= this.OnSpinAnim;
		Singletons.noxBlox.blox.onSpawn += this.OnBloxSpawn;
	}

	void OnLuxanaGoDown(BloxSnappable snappable)
	{
		if(didSpin)
		{
			luxanaAnim.SetTrigger(LUXANA_GO_DOWN);
		}
	}

	void OnSpinAnim(bool isClockwise)
	{
		// Deactivate removes every handler except the unsnap one bound to luxanaAnim, so didSpin
		// decides whether a later unsnap fires goDown.
		Deactivate();
		didSpin = true;
	}
}
