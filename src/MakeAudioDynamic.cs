using UnityEngine;

/// <summary>
/// Sets <see cref="AmbientAudioSource.isDynamic"/> of the given <see cref="AmbientAudioSource"/> to the active state of this toggle
/// </summary>
public class MakeAudioDynamic : InteractibleToggle
{	
	/// <summary>
	/// The <see cref="AmbientAudioSource"/> to affect
	/// </summary>
	public AmbientAudioSource audio;

	public bool doResetOnDeath = false;

	public MakeAudioDynamic() : base(false) { }

	protected override void Start()
	{
		base.Start();

		// Registered in Start, so Singletons.noxState must already exist by then.
		Singletons.noxState.onDeath += OnPlayerDeath;
	}

	protected virtual void OnDestroy()
	{
		if(Singletons.noxState != null)
			Singletons.noxState.onDeath -= OnPlayerDeath;
	}

	void OnPlayerDeath()
	{
		if(doResetOnDeath)
		{
			DoReset();
		}
	}

	/// <summary>
	/// Mark the Audio as dynamic while this toggle is active
	/// </summary>
	public override void Activate()
	{
		base.Activate();

		// Reads isInteracting after base.Activate has applied the toggle.
		if(audio != null)
			audio.isDynamic = isInteracting;
	}
}
