using UnityEngine;
using System;
using LightF = LightfallExtensions;

/// <summary>
/// A puzzle consisting of aligning one or multiple GameObjects / Sprites.
/// </summary>
public class RotationPuzzle : MonoBehaviour
{
	#region Internal Classes

	public enum EUpdateMode
	{
		Update,
		Fixed,
		Late
	}

	[Serializable]
	public class Info
	{
        public GameObject obj;
		public float targetRotation;
	}

	#endregion

	#region Events

	/// <summary>
	/// Event triggered when the puzzle has successfully been completed and was not yet completed.
	/// </summary>
	public event Action<RotationPuzzle> onCompleted;

	/// <summary>
	/// Event triggered when the puzzle was previously completed, and is not completed anymore.
	/// </summary>
	public event Action<RotationPuzzle> onBecomeIncomplete;
	
	#endregion

	#region Properties
	
	/// <summary>
	/// Whether the puzzle was completed or not.
	/// </summary>
	public bool wasCompleted { get; private set; }
	
	#endregion

	#region Setup

	[Header("Puzzle")]
	public bool resetOnDeath = false;

	[Header("Completion")]
	public bool updateAfterCompletion = false;
	public AbstractActivable activateOnCompletion = null;
	public AbstractActivable activateOnBecomeIncomplete = null;
	public float angleTolerance = 5.0f;
	public Info[] objects = new Info[0];
	public EUpdateMode updateMode = EUpdateMode.Fixed;
	
	#endregion

	#region Methods

	private void Start()
	{
		Singletons.noxState.onDeathTeleport += ResetOnDeath;
	}

	private void OnDestroy()
	{
		// The guard covers teardown order, where noxState may already be gone.
		if (Singletons.noxState != null)
		{
    		Singletons.noxState.onDeathTeleport -= ResetOnDeath;
		}
	}

	private void ResetOnDeath()
	{
		if (resetOnDeath)
		{
			ResetCompletion();
		}
	}
	
	/// <summary>
	/// "Uncompletes" the puzzle.
	/// </summary>
	private void ResetCompletion()
	{
		// Returning early keeps the reset toggle and the onBecomeIncomplete event from firing
		// twice for one loss of completion.
		if (!wasCompleted) return;
		
		wasCompleted = false;

		// Only an InteractibleToggle target is activated again on reset, which flips it back;
		// other activables stay as they are.
		InteractibleToggle toggle = activateOnCompletion as InteractibleToggle;
		if (toggle != null)
		{
			toggle.Activate();
		}

		if (activateOnBecomeIncomplete != null)
		{
			activateOnBecomeIncomplete.Activate();
		}

		LightF.SafeInvoke(onBecomeIncomplete, this);
	}

	private void Update()
	{
		if (updateMode != EUpdateMode.Update) return;
		CheckCompletion();
	}

	private void FixedUpdate()
	{
		if (updateMode != EUpdateMode.Fixed) return;
		CheckCompletion();
	}

	private void LateUpdate()
	{
		if (updateMode != EUpdateMode.Late) return;
		CheckCompletion();
	}
	
	/// <summary>
	/// Checks whether the puzzle has been perfectly completed.
	/// </summary>
	private void CheckCompletion()
	{
		// With updateAfterCompletion off, a completed puzzle stops checking and stays completed
		// even if objects rotate away.
		if (wasCompleted && !updateAfterCompletion) return;

		if (AreAllObjectsAligned())
		{
			Complete();
		}
		else
		{
			ResetCompletion();
		}
	}

	/// <summary>
	/// Returns true if all the objects are aligned correctly.
	/// </summary>
	private bool AreAllObjectsAligned()
	{
		for (int i = 0, iMax = objects.Length; i < iMax; ++i)
		{
			// Entries with no object are skipped, so an empty or all-null list counts as aligned
			// and completes on the first check.
			if (objects[i].obj == null) continue;
			
            // Compares the z euler angle against the target within angleTolerance degrees.
            if (!LightfallUtilities.IsAngleEqual(objects[i].obj.transform.eulerAngles.z, objects[i].targetRotation, angleTolerance))
				return false;
		}
		return true;
	}
	
	/// <summary>
	/// "Finishes" the completion of the puzzle by setting it to a completed state.
	/// </summary>
	private void Complete()
	{
		// Guards against activating activateOnCompletion and raising onCompleted again while
		// already completed.
		if (wasCompleted) return;

		wasCompleted = true;

		if (activateOnCompletion != null)
		{
			activateOnCompletion.Activate();
		}

		LightF.SafeInvoke(onCompleted, this);
	}

	#endregion
}
