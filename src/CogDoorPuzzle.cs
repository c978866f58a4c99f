/*
 * Treats the puzzle as complete when every assigned cog's average door offset is close to its
 * target angle. It checks again on each onRotationChanged from its cogs. Completion can lock the
 * cogs, activates activateOnCompletion and raises onCompleted. Losing completion, or a reset on
 * death when resetOnDeath is set, unlocks the cogs, calls Activate again only if the target is an
 * InteractibleToggle and raises onBecomeIncomplete.
 */
using UnityEngine;

public class CogDoorPuzzle : MonoBehaviour
{
	#region Fields & Properties

	[Header("Puzzle")]
	public bool		resetOnDeath;
	public float	targetRotation;
	public bool		allSameRotation = true;

	public AbstractActivable	activateOnCompletion;
	[Header("Completion")]
	public bool					lockCogsOnCompletion = true;

	public event System.Action<CogDoorPuzzle>	onBecomeIncomplete;
	public event System.Action<CogDoorPuzzle>	onCompleted;

	/// <summary>
	/// Per-cog targets are used only when allSameRotation is false.
	/// </summary>
	public Info[]	cogs = new Info[0];

	public bool wasCompleted { get; private set; }

	#endregion




	#region Event Handling

	private void Start()
	{
		for (int i = 0; i < cogs.Length; i++)
		{
			if (cogs[i].cog == null)
				continue;

			cogs[i].cog.onRotationChanged += OnRotationChanged;
		}
		Singletons.noxState.onDeathTeleport += ResetOnDeath;
	}

	private void OnDestroy()
	{
		for (int i = 0; i < cogs.Length; i++)
		{
			if (cogs[i].cog == null)
				continue;

			cogs[i].cog.onRotationChanged -= OnRotationChanged;
		}
		if (Singletons.noxState != null)
			Singletons.noxState.onDeathTeleport -= ResetOnDeath;
	}

	private void ResetOnDeath()
	{
		if (resetOnDeath)
			ResetCompletion();
	}

	private void ResetCompletion()
	{
		if (wasCompleted)
		{
			wasCompleted = false;

			if (lockCogsOnCompletion)
			{
				for (int i = 0; i < cogs.Length; i++)
				{
					if (cogs[i].cog != null)
						cogs[i].cog.UnlockRotation();
				}
			}

			var toggle = activateOnCompletion as InteractibleToggle;
			if (toggle != null)
				toggle.Activate();

			onBecomeIncomplete.SafeInvoke(this);
		}
	}

	private void OnRotationChanged(CogDoor cog)
	{
		// Once completed with locking on, changes are ignored, and only a death reset can undo
		// completion.
		if (wasCompleted && lockCogsOnCompletion)
			return;

		if (AreAllRotationsCorrect())
			Complete();
		else
			ResetCompletion();
	}

	/// <summary>
	/// Null cogs are skipped, so an empty or all-null list counts as correct.
	/// </summary>
	private bool AreAllRotationsCorrect()
	{
		for (int i = 0; i < cogs.Length; i++)
		{
			if (cogs[i].cog == null)
				continue;

			float targetCogRotation = allSameRotation ? targetRotation : cogs[i].targetRotation;

			float avgPrev, avgCur, avgReal, avgRotPerSpin;
			cogs[i].cog.GetAverageRotations(out avgPrev, out avgCur, out avgReal, out avgRotPerSpin);

			// The tolerance is half the average per-spin angle, 15 for doors turning 30 per spin;
			// the offset excludes the door's starting angle.
			if (!LightfallUtilities.IsAngleEqual(avgCur, targetCogRotation, avgRotPerSpin / 2))
				return false;
		}

		return true;
	}

	private void Complete()
	{
		// Repeated completions do not re-lock or re-activate.
		if (wasCompleted)
			return;

		wasCompleted = true;

		if (lockCogsOnCompletion)
		{
			for (int i = 0; i < cogs.Length; i++)
			{
				if (cogs[i].cog != null)
					cogs[i].cog.LockRotation();
			}
		}


		if (activateOnCompletion != null)
			activateOnCompletion.Activate();

		onCompleted.SafeInvoke(this);
	}

	#endregion




	[System.Serializable]
	public class Info
	{
		public CogDoor	cog;
		public float	targetRotation;
	}
}
