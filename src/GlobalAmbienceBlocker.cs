/*
 * Stops the global ambience while the Player-tagged collider is inside an area and plays it again
 * once the player leaves; the toggle's isInteracting flag means blocked. Enter and exit events
 * come from the optional CollisionProxy, subscribed in Start and removed in OnDestroy. After Nox's
 * death teleport, DoReset checks the area bounds against Nox's collider and toggles once if the
 * state no longer matches.
 */
using UnityEngine;

public class GlobalAmbienceBlocker : InteractibleToggle
{
    public CollisionProxy trigger;

    public bool resetOnDeath = true;

	public Collider2D cachedCollider { get; private set; }

    public GlobalAmbienceBlocker()
        : base(false)
    {
    }

    protected virtual void Awake()
    {
        cachedCollider = GetComponent<Collider2D>();
    }

    protected override void Start()
    {
        base.Start();
        if (trigger != null)
        {
            trigger.onTriggerEnter2D += OnTriggerEnter2D;
			trigger.onCollisionEnter2D += OnCollisionEnter2D;
			trigger.onTriggerExit2D += OnTriggerExit2D;
			trigger.onCollisionExit2D += OnCollisionExit2D;
		}
        Singletons.noxState.onDeathTeleport += ResetOnDeath;
    }

	protected virtual void OnDestroy()
	{
		if (trigger != null)
		{
			trigger.onTriggerEnter2D -= OnTriggerEnter2D;
			trigger.onCollisionEnter2D -= OnCollisionEnter2D;
			trigger.onTriggerExit2D -= OnTriggerExit2D;
			trigger.onCollisionExit2D -= OnCollisionExit2D;
		}
		if (Singletons.noxState != null)
		{
			Singletons.noxState.onDeathTeleport -= ResetOnDeath;
		}
	}

	private void ResetOnDeath()
	{
		if (resetOnDeath)
		{
			DoReset();
		}
	}

	public override void DoReset()
	{
		// Measures the area with this object's own collider first and falls back to the proxy's
		// collider.
		Collider2D collider = cachedCollider ?? ((trigger != null && trigger.col != null) ? trigger.col : null);
		if (collider != null)
		{
			LightFallRect rect = (LightFallRect)collider.bounds;
			LightFallRect rect2 = (LightFallRect)Singletons.noxController.cachedCollider.bounds;
			// Overlap with a 0.001 tolerance gives the state that should hold. For example, if the
			// area is blocked but Nox respawned outside it, false != true, so one Activate
			// unblocks and replays the ambience.
			if (rect.Overlaps(rect2, 0.001f) != isInteracting)
			{
				Activate();
			}
		}
		else
		{
			base.DoReset();
		}
	}

	private void OnTriggerEnter2D(Collider2D col)
	{
		HandleTriggerEnter(col);
	}

	private void OnCollisionEnter2D(Collision2D col)
	{
		HandleTriggerEnter(col.collider);
	}

	private void OnTriggerExit2D(Collider2D col)
	{
		HandleTriggerExit(col);
	}

	private void OnCollisionExit2D(Collision2D col)
	{
		HandleTriggerExit(col.collider);
	}

	private void HandleTriggerEnter(Collider2D col)
	{
		if (col.CompareTag("Player"))
		{
			Block();
		}
	}

	private void HandleTriggerExit(Collider2D col)
	{
		if (col.CompareTag("Player"))
		{
			Unblock();
		}
	}

	public void Block()
	{
		// This guard stops repeated enter events, from both the trigger and the collision
		// callbacks, from toggling the block back off.
		if (!isInteracting)
		{
			Activate();
		}
	}

	public void Unblock()
	{
		if (isInteracting)
		{
			Activate();
		}
	}

    public override void Activate()
    {
        base.Activate();
        if (isInteracting)
        {
            AmbientAudioSource.StopGlobalAmbience();
        }
        else
        {
            AmbientAudioSource.PlayGlobalAmbience();
        }
    }
}
