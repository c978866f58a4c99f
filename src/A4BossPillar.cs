/*
 * Shows a warning marker, then after a delay raises either a pillar or a soldier child, and hides
 * everything once its lifetime runs out. Spawn starts two independent timers: the warning timer
 * swaps the warning for the pillar, and the life timer starts the animated hide. An animated hide
 * fires a Despawn trigger and deactivates the object only when the animator reaches its next
 * state. An instant hide cancels every timer and pending wait and deactivates at once.
 */
using UnityEngine;

/// <summary>
/// Manages the spawning and despawning of a pillar or soldier that can come out of the ground.
/// Everything conveniently grouped up in the same exact location are nicely placed as children.
/// </summary>
public class A4BossPillar : MonoBehaviour
{
	private const int ANIM_LAYER = 0;
	private const string SPAWN_ANIM_TRIGGER = "Spawn";
	private const string DESPAWN_ANIM_TRIGGER = "Despawn";

	public GameObject pillar;
	public GameObject soldier;
	public GameObject warning;

	private Animator pillarAnim;
	private Animator soldierAnim;
	private Animator warningAnim;

	private TimerWrapper warningTimer;
	private TimerWrapper lifeTimer;

	/// <summary>
	/// Pending waits are kept so that a later Spawn or Hide can cancel a deactivation that would
	/// otherwise hit a freshly shown object.
	/// </summary>
	private UnhandledOperation.Wrapper warningAnimWaitOp;
	private UnhandledOperation.Wrapper pillarAnimWaitOp;

	// Is this a pillar or soldier?
	public bool isSoldier { get; private set; }

	private void Awake()
	{
		pillarAnim = pillar.GetComponentInHierarchy<Animator>();
		soldierAnim = soldier.GetComponentInHierarchy<Animator>();
		warningAnim = warning.GetComponentInHierarchy<Animator>();

		warningTimer = new TimerWrapper();
		lifeTimer = new TimerWrapper();

		warningAnimWaitOp = new UnhandledOperation.Wrapper();
		pillarAnimWaitOp = new UnhandledOperation.Wrapper();
	}

	private void Start()
	{
		// Hiding instantly makes the warning, pillar and soldier all start inactive.
		Hide();
	}

	private void OnDestroy()
	{
		warningTimer.SafeCancel();
		lifeTimer.SafeCancel();
		warningAnimWaitOp.SafeCancel();
		pillarAnimWaitOp.SafeCancel();
	}

	public void Spawn(bool isSoldier, float warningTime, float lifetime)
	{
		// Cancel anything in progress
		warningAnimWaitOp.SafeCancel();
		pillarAnimWaitOp.SafeCancel();
		// Only the pillar and soldier are cleared here; ShowWarning reactivates the warning and
		// restarts its animation.
		HidePillar_Internal();

		// Save the isSoldier value first, because ShowPillar uses it
		this.isSoldier = isSoldier;

		// Raise the warning, and start the timer
		ShowWarning();
		warningTimer.StartAutoTimer(warningTime, HideWarningAndShowPillar);
		// Lifetime counts from Spawn, not from when the pillar appears: with warningTime 1 and
		// lifetime 3, the pillar stands about 2 seconds before despawning.
		lifeTimer.StartAutoTimer(lifetime, ExpireAfterLifetime);
	}

    public void Hide(bool instantaneous = true)
    {
			if (instantaneous)
			{
				warningTimer.SafeCancel();
				lifeTimer.SafeCancel();
				warningAnimWaitOp.SafeCancel();
				pillarAnimWaitOp.SafeCancel();
				HideWarning_Internal();
				HidePillar_Internal();
			}
			else
			{
				HideWarning();
				HidePillar();
			}
    }

	private void HideWarningAndShowPillar()
	{
		HideWarning();
		ShowPillar();
	}

	private void ExpireAfterLifetime()
	{
		Hide(false);
	}

	private void ShowWarning()
	{
		warning.SetActive(true);

		warningAnim.SetTrigger(SPAWN_ANIM_TRIGGER);

		Singletons.audio.PlaySound("FinalBoss_Pillars_Warning");
	}

	private void HideWarning()
	{
		warningTimer.SafeCancel();
		warningAnimWaitOp.SafeCancel();

		// Without an active animator no next state would ever arrive, so the warning is
		// deactivated directly.
		if (warningAnim && warningAnim.isActiveAndEnabled)
		{
			warningAnimWaitOp = warningAnim.WaitForNextAnimation(ANIM_LAYER, null, HideWarning_Internal);

			warningAnim.SetTrigger(DESPAWN_ANIM_TRIGGER);
		}
		else
		{
			HideWarning_Internal();
		}
	}

	private void ShowPillar()
	{
		// Only one of pillar and soldier is active at a time.
		pillar.SetActive(!isSoldier);
		soldier.SetActive(isSoldier);

		if (isSoldier)
			soldierAnim.SetTrigger(SPAWN_ANIM_TRIGGER);
		else
			pillarAnim.SetTrigger(SPAWN_ANIM_TRIGGER);

		Singletons.audio.PlaySound("FinalBoss_Pillars_Pop");
	}

	private void HidePillar()
	{
		warningTimer.SafeCancel();
		// If lifetime is shorter than warningTime, the warning timer is cancelled here, so the
		// pillar is never shown.
		lifeTimer.SafeCancel();
		warningAnimWaitOp.SafeCancel();

		Animator anim = isSoldier ? soldierAnim : pillarAnim;

		pillarAnimWaitOp.SafeCancel();

		if (anim && anim.isActiveAndEnabled)
		{
			pillarAnimWaitOp = anim.WaitForNextAnimation(ANIM_LAYER, null, HidePillar_Internal);

			anim.SetTrigger(DESPAWN_ANIM_TRIGGER);
		}
		else
		{
			HidePillar_Internal();
		}
	}

	private void HideWarning_Internal()
	{
		warning.SetActive(false);
	}

	private void HidePillar_Internal()
	{
		pillar.SetActive(false);
		soldier.SetActive(false);
	}
}
