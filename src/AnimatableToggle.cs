/*
 * Mirrors the inherited toggle state (isInteracting) into an Animator bool and starts the shake
 * for the new state on each activation; a death teleport flips it back to startActive without
 * shaking.
 */
using UnityEngine;

public class AnimatableToggle : InteractibleToggle
{
	[SerializeField] Animator anim;
	public string animParam = "IsActive";
	public bool resetOnDeath = true;

	[SerializeField] CameraShakeParams shakeToggleOn = new CameraShakeParams();
	[SerializeField] CameraShakeParams shakeToggleOff = new CameraShakeParams();

	protected virtual void Awake() { }

	protected override void Start()
	{
		base.Start();
		
		if(anim == null)
			anim = this.GetComponentInHierarchy<Animator>();

		if(anim != null)
			anim.SetBool(animParam, isInteracting);

		Singletons.noxState.onDeathTeleport += ResetOnDeath;
	}

	protected virtual void OnDestroy()
	{
		shakeToggleOn.Stop();
		shakeToggleOff.Stop();

		Singletons.noxState.onDeathTeleport -= ResetOnDeath;
	}

	protected virtual void ResetOnDeath()
	{
		// Runs only when the state differs from startActive, reusing the base.Activate path of a
		// normal activation but with the shake suppressed.
		if(resetOnDeath && isInteracting != startActive)
			ActivateInternal(false);
	}

	public override void Activate()
	{
		ActivateInternal(true);
	}

	void ActivateInternal(bool withShake)
	{
		base.Activate();

		if(anim != null)
			anim.SetBool(animParam, isInteracting);

		if(withShake)
		{
			if(isInteracting)
				shakeToggleOn.Start();
			else
				shakeToggleOff.Start();
		}
	}
}
