/*
 * Runs a breakable object through a stepped break as the base interaction advances. Each
 * intermediate step plays a partial-break sound and writes the step number into every breakable
 * Animator. The final interaction plays the break sound, sets the animators to the full step count
 * and turns off colliders here and on the relatives. The breakable objects are then deactivated
 * either at once or, when waitForBreakAnim is set, from a game-update handler that polls until the
 * break state has played through. A death reset drops that handler, clears the particles and
 * restores the objects, colliders and animator parameter.
 */
using UnityEngine;

public class BreakOnSnapAndSpin : SnapAndSpin
{
	[SerializeField]
	private GameObject[]		breakableObjects;
	[SerializeField]
	private ParticleSystem[]	interactionParticles;

	[SerializeField]
	private string	animParameter	= "Interaction";
	[SerializeField]
	private int		breakAnimLayer;
	[SerializeField]
	private bool	waitForBreakAnim		= true;
	[SerializeField]
	private string	breakAnimStateName	= "Break";

	[SerializeField]
	private bool					autoFindRelativesIfEmpty = true;
	[SerializeField]
	private BreakOnSnapAndSpin[]	relatives;
	[SerializeField]
	private string[]				partialBreakSfx;
	[SerializeField]
	private string					breakSfx;

	/// <summary>
	/// Parallel to breakableObjects by index; a null object or one without an Animator leaves a
	/// null entry here.
	/// </summary>
	private Animator[] breakableAnimators;


	#region Operations

	protected override bool doesControlBlox
	{
		get { return true; }
	}
	protected override bool releaseControlOnInteraction
	{
		get { return true; }
	}

	protected override void Start()
	{
		base.Start();

		// Null arrays become empty so the loops below and in later callbacks need no null checks.
		if (breakableObjects == null)
			breakableObjects = new GameObject[0];
		if (interactionParticles == null)
			interactionParticles = new ParticleSystem[0];

		breakableAnimators = new Animator[breakableObjects.Length];
		for (int i = 0; i < breakableObjects.Length; i++)
			breakableAnimators[i] = breakableObjects[i] != null ? breakableObjects[i].GetComponent<Animator>() : null;

		// An empty relatives list is filled from every BreakOnSnapAndSpin under this object's
		// parent, or under this object when it has none; this component is itself among the
		// results.
		if (autoFindRelativesIfEmpty)
		{
			if (relatives == null || relatives.Length < 1)
			{
				var root = transform.parent != null ? transform.parent : transform;
				relatives = root.GetComponentsInChildren<BreakOnSnapAndSpin>();
			}
		}
		// Keeps relatives non-null when auto-finding is off and nothing was assigned.
		if (relatives == null)
			relatives = new BreakOnSnapAndSpin[0];
	}

	protected override void OnDestroy()
	{
		// A pending wait for the break animation would otherwise keep calling into this destroyed
		// component.
		Singletons.gameUpdate.onUpdate -= DisableAfterAnimationFinish;
		base.OnDestroy();
	}

	protected override void ResetOnDeath()
	{
		base.ResetOnDeath();
		if (doResetOnDeath)
		{
			// Cancels a pending deactivation so the restored objects are not switched off after
			// the reset.
			Singletons.gameUpdate.onUpdate -= DisableAfterAnimationFinish;

			for (int i = 0; i < interactionParticles.Length; i++)
				if (interactionParticles[i] != null && interactionParticles[i].isPlaying)
				{
					// Clear removes the particles already emitted, so nothing lingers once Stop
					// halts emission.
					interactionParticles[i].Clear();
					interactionParticles[i].Stop();
				}

			EnableBreakableObjects();
			EnableRegisteredColliders(true);
		}
	}

	protected override void OnStartInteraction()
	{
		for (int i = 0; i < interactionParticles.Length; i++)
			if (interactionParticles[i] != null)
				interactionParticles[i].Play();
	}
	protected override void OnStopInteraction()
	{
		for (int i = 0; i < interactionParticles.Length; i++)
			if (interactionParticles[i] != null)
			{
				interactionParticles[i].Clear();
				interactionParticles[i].Stop();
			}
	}

	protected override void OnInteractionStep()
	{
		if (partialBreakSfx != null && partialBreakSfx.Length > 0)
		{
			// Step n uses entry n-1 when the array has at least n entries, otherwise entry 0; with
			// three sounds, step 2 plays entry 1 and step 4 plays entry 0.
			string sfxId = partialBreakSfx.Length >= currentInteractionStep
				? partialBreakSfx[currentInteractionStep - 1]
				: partialBreakSfx[0];
			Singletons.audio.PlaySound(sfxId);
		}

		for (int i = 0; i < breakableAnimators.Length; i++)
			if (breakableAnimators[i] != null)
				breakableAnimators[i].SetInteger(animParameter, currentInteractionStep);
	}
	protected override void Interact()
	{
		Singletons.audio.PlaySound(breakSfx);

		// Sets the parameter to the full step count, which is one past the last intermediate
		// value.
		for (int i = 0; i < breakableAnimators.Length; i++)
			if (breakableAnimators[i] != null)
				breakableAnimators[i].SetInteger(animParameter, interactionSteps);

		// Colliders go off on this object and on each relative at once.
		EnableRegisteredColliders(false);
		for (int i = 0; i < relatives.Length; i++)
			if (relatives[i] != null)
				relatives[i].EnableRegisteredColliders(false);

		if (waitForBreakAnim)
			Singletons.gameUpdate.onUpdate += DisableAfterAnimationFinish;
		else
			DisableBreakableObjects();
	}

	/// <summary>
	/// Runs every game update until every non-null animator is in the break state past its end on
	/// breakAnimLayer. A single animator that is not there yet keeps the handler subscribed for the
	/// next frame. With no animators it finishes on the first call.
	/// </summary>
	private void DisableAfterAnimationFinish(float deltaTime)
	{
		bool isBreakAnimFinished = true;
		for (int i = 0; i < breakableAnimators.Length; i++)
		{
			if (breakableAnimators[i] == null)
				continue;

			// IsName matches the full path "LayerName.StateName" here.
			string animName = breakableAnimators[i].GetLayerName(breakAnimLayer) + "." + breakAnimStateName;
			var anim = breakableAnimators[i].GetCurrentAnimatorStateInfo(breakAnimLayer);
			// The 0.001 tolerance keeps a time just under or at 1 from counting as finished.
			if (!anim.IsName(animName) || LightfallUtilities.IsApproxOrLess(anim.normalizedTime, 1, 0.001f))
			{
				isBreakAnimFinished = false;
				break;
			}
		}

		if (isBreakAnimFinished)
		{
			Singletons.gameUpdate.onUpdate -= DisableAfterAnimationFinish;
			DisableBreakableObjects();
		}
	}

	private void DisableBreakableObjects()
	{
		for (int i = 0; i < breakableObjects.Length; i++)
			if (breakableObjects[i] != null)
				breakableObjects[i].SetActive(false);
	}
	/// <summary>
	/// Reactivating this GameObject and re-enabling the component happen inside the loop, so they
	/// run only when at least one breakable entry is non-null.
	/// </summary>
	private void EnableBreakableObjects()
	{
		for (int i = 0; i < breakableObjects.Length; i++)
		{
			if (breakableObjects[i] == null)
				continue;

			if (!breakableObjects[i].activeSelf)
				breakableObjects[i].SetActive(true);

			if (!gameObject.activeSelf)
				gameObject.SetActive(true);

			if (!isActiveAndEnabled)
				enabled = true;
		}
		// Returns each animator's parameter to 0, before the first step.
		for (int i = 0; i < breakableAnimators.Length; i++)
			if (breakableAnimators[i] != null)
				breakableAnimators[i].SetInteger(animParameter, 0);
	}

	#endregion
}
