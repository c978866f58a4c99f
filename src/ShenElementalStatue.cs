/*
 * A statue bound to one element. It shows its broken state when ShenBlades calls Activate after a
 * matching hit, and after each death teleport it is restored unless the ShenBlades fight is
 * already complete.
 */
using UnityEngine;

public class ShenElementalStatue : AbstractActivable
{
	public ShenBlades.EElement elementToDestroy;

	[SerializeField]
	private string brokenAnimParam = "IsBroken";

	private Animator cachedAnimator;

	private void Start()
	{
		cachedAnimator = LightfallExtensions.GetComponentInHierarchy<Animator>(this);
		Singletons.noxState.onDeathTeleport += ResetOnDeath;
	}

	private void OnDestroy()
	{
		Singletons.noxState.onDeathTeleport -= ResetOnDeath;
	}

	private void ResetOnDeath()
	{
		if (!ShenBlades.wasCompleted && cachedAnimator != null)
		{
			cachedAnimator.SetBool(brokenAnimParam, false);
		}
	}

	public override void Activate()
	{
		if (cachedAnimator != null)
		{
			cachedAnimator.SetBool(brokenAnimParam, true);
		}
	}
}
