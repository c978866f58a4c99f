/*
 * On activation, moves the player and the 2D camera to teleportTo, then starts a camera shake and
 * plays a sound. disableOnActivation allows only one teleport until DoReset, which a death
 * teleport triggers when resetOnDeath is set.
 */
using UnityEngine;

public class TeleportOnActivation : AbstractActivable 
{
	public Transform 			teleportTo;
	public bool					disableOnActivation;
	public bool					resetOnDeath = true;
	public CameraShakeParams	shake = new CameraShakeParams();
	public PlayAudioParams 		sound = new PlayAudioParams();

    public bool wasActivated { get; private set; }

	private void Start()
	{
		Singletons.noxState.onDeathTeleport += ResetOnDeath;
	}
	
	private void OnDestroy()
	{
		shake.Stop();
        if (Singletons.noxState != null)
        {
            Singletons.noxState.onDeathTeleport -= ResetOnDeath;
        }
	}

	private void ResetOnDeath()
    {
        if (resetOnDeath == true)
        {
            DoReset();
        }
    }
	
	public void DoReset()
	{
		wasActivated = false;
		shake.Stop();
	}
	
	override public void Activate()
	{
		if(wasActivated == true && disableOnActivation == true)
			return;

		wasActivated = true;

		DoTeleport(Singletons.noxController.transform);
	}
	
	public void DoTeleport(Transform obj)
	{
		// The player is moved through its controller using the 2D position; any other transform
		// gets its position set directly.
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
