/*
 * Teleports whatever enters a trigger to teleportTo. It uses the proxy's event when trigger is
 * assigned, and this object's own trigger otherwise. Colliders are filtered by tag, the player is
 * moved through its controller, and the camera follows with a shake and a sound. With
 * disableOnContact, repeat teleports are blocked until DoReset, which a death teleport invokes
 * when resetOnDeath is set.
 */
using UnityEngine;

public class TeleportOnContact : MonoBehaviour 
{
	public Transform 		teleportTo;
	public bool				disableOnContact;
	public CollisionProxy	trigger;
	public bool				resetOnDeath = true;
	public CameraShakeParams	shake = new CameraShakeParams();
	public PlayAudioParams 	sound = new PlayAudioParams();

	[Header("Triggers")]
	public string[] 		collisionTags 	= new []{"Player"};
    public bool wasActivated { get; private set; }

	private void Start()
	{
		if(trigger != null)
		{
			trigger.onTriggerEnter2D += HandleTriggerEnter;
		}
		
		Singletons.noxState.onDeathTeleport += ResetOnDeath;
	}
	
	private void OnDestroy()
	{
		shake.Stop();
		if(trigger != null)
		{
			trigger.onTriggerEnter2D -= HandleTriggerEnter;
		}
        if (Singletons.noxState != null)
        {
            Singletons.noxState.onDeathTeleport -= ResetOnDeath;
        }
	}

	private void ResetOnDeath()
	{
		if(resetOnDeath == true)
		{
			DoReset();
		}
	}
	
	public void DoReset()
	{
		wasActivated = false;
		shake.Stop();
	}

	private void OnTriggerEnter2D(Collider2D col)
	{
		// Own trigger contacts are used only when no proxy is assigned, so a contact is not
		// handled twice.
		if(trigger == null)
		{
			HandleTriggerEnter(col);
		}
	}
	
	private void HandleTriggerEnter(Collider2D col)
	{
		// wasActivated is set on a valid contact, so disableOnContact stops repeat teleports
		// until reset.
		if(wasActivated == true && disableOnContact == true)
			return;
		
		if(IsValidCollider(col) == false)
			return;
		
		wasActivated = true;
		DoTeleport(col.transform);
	}
	
	public bool IsValidCollider(Collider2D col)
	{
		// A null or empty tag list accepts any collider; otherwise a null collider fails and the
		// tag must match one entry.
		if(collisionTags != null && collisionTags.Length > 0)
		{
			if(col == null)
			{
				return false;
			}
			for(int i = 0; i < collisionTags.Length; ++i)
			{
				if(col.CompareTag(collisionTags[i]))
				{
					return true;
				}
			}
			
			return false;
		}
		return true;
	}
	
	public void DoTeleport(Transform obj)
	{
		// The player goes through the controller's TeleportTo with a 2D position; other objects
		// are moved directly.
		if(obj == Singletons.noxController.transform)
		{
			Singletons.noxController.TeleportTo(teleportTo.position.ToVector2());
		}
		else
		{
			obj.position = teleportTo.position;
		}
		
		Singletons.camera2d.TeleportTo(teleportTo.position);
		
		shake.Start ();
		sound.PlayFromStart();
	}
}
