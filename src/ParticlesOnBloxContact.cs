/*
 * Particle contact handling limited to blox contacts: colliders count only while the blox is
 * spinning, if required, and pass the base checks, and each accepted "Blox" contact records a
 * snapshot of the blox's current layer and modes. The record is cleared on a matching collision
 * exit or when the blox unspawns.
 */
using UnityEngine;

public class ParticlesOnBloxContact : ParticlesOnContact {
	[Header( "Blox" )]
	[SerializeField]
	bool requireSpinning = true;
	
	BloxCollision bloxCollision;

	protected override void Start()
	{
		base.Start();

		// Paired with the removal in OnDestroy so the blox's unspawn event stops reaching this
		// component once it is destroyed.
		Singletons.noxBlox.blox.onUnspawn += OnBloxDespawn;
	}

	protected override void OnDestroy()
	{
		Singletons.noxBlox.blox.onUnspawn -= OnBloxDespawn;

		base.OnDestroy();
	}

	void OnBloxDespawn()
	{
		bloxCollision = null;
	}

	protected override void HandleCollisionExit( Collider2D col )
	{
		base.HandleCollisionExit( col );

		if ( col.CompareTag( "Blox" ) && bloxCollision != null && bloxCollision.layer == Singletons.noxBlox.blox.gameObject.layer )
			bloxCollision = null;
	}

	protected override bool IsValidCollider( Collider2D col )
	{
		if ( requireSpinning && !Singletons.noxBlox.blox.IsBloxInstanceSpinning( col ) )
			return false;
		if ( !base.IsValidCollider( col ) )
			return false;
		if ( col.CompareTag( "Blox" ) )
		{
			// While a recorded contact from a different blox layer is held, further blox contacts
			// are rejected.
			if ( bloxCollision != null && bloxCollision.layer != Singletons.noxBlox.blox.gameObject.layer )
				return false;
			
			bloxCollision = new BloxCollision() { layer = Singletons.noxBlox.blox.gameObject.layer, control = Singletons.noxBlox.blox.controlMode, spawn = Singletons.noxBlox.blox.initialSpawnMode, collider = col, time = Time.time };
		}

		return true;
	}
}
