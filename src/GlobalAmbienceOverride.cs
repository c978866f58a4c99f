/*
 * Swaps the global ambience to the clip named in ambience while the Player-tagged collider is
 * inside an area, and restores the startup global ambience once the player leaves. The toggle's
 * isInteracting flag means overriding. Enter and exit events come from the optional
 * CollisionProxy, wired in Start and unwired in OnDestroy. After Nox's death teleport, DoReset
 * works out the state again from whether the area bounds overlap Nox's collider.
 */
using UnityEngine;

public class GlobalAmbienceOverride : InteractibleToggle
{
    public CollisionProxy trigger;

    public string ambience = string.Empty;

    public bool resetOnDeath = true;

	public Collider2D cachedCollider { get; private set; }

    public GlobalAmbienceOverride()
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
		Collider2D collider = cachedCollider ?? ((trigger != null && trigger.col != null) ? trigger.col : null);
		if (collider != null)
		{
			LightFallRect rect = (LightFallRect)collider.bounds;
			LightFallRect rect2 = (LightFallRect)Singletons.noxController.cachedCollider.bounds;
			// Toggles only when the overlap test (0.001 tolerance) and isInteracting disagree. For
			// example, if overriding is on but Nox respawned outside the area, false != true, so
			// one Activate restores the default.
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
			StartOverriding();
		}
	}

	private void HandleTriggerExit(Collider2D col)
	{
		if (col.CompareTag("Player"))
		{
			StopOverriding();
		}
	}

	public void StartOverriding()
	{
		// This guard makes repeated enters harmless; without it, a second enter would toggle back
		// to the default ambience.
		if (!isInteracting)
		{
			Activate();
		}
	}

	public void StopOverriding()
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
            AmbientAudioSource.SetGlobalAmbience(ambience, false);
        }
        else
        {
            // Restores Singletons.startup.globalAmbience rather than a remembered previous value,
            // so leaving any override returns to the startup ambience even if another override
            // area still holds the player.
            AmbientAudioSource.SetGlobalAmbience(Singletons.startup.globalAmbience, false);
        }
    }
}
