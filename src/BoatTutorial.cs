using UnityEngine;

/// <summary>
/// Special tutorial for the Boat.
/// Does the same as free roam takedown, but also triggers
/// when the object is snapped into the boat.
/// </summary>
public class BoatTutorial : FreeRoamTutorial
{
	#region Fields

	/// <summary>
	/// Hashed once so every SetBool call avoids a string lookup.
	/// </summary>
	private static readonly int IS_SNAPPED_ANIM_PARAM = Animator.StringToHash("IsSnapped");

	public BoatMotor motor;
	public Animator spinButtons;

	private bool isSnapped;
	private TimerWrapper timer;

	#endregion

	#region Methods

	protected override void Awake()
	{
		base.Awake();
		timer = new TimerWrapper();
	}

	protected override void Start()
	{
		base.Start();
		if (motor != null)
		{
			motor.onSnap += OnSnapToMotor;
			motor.onUnsnap += OnUnsnapFromMotor;
			// The spin handler is only added when a motor is set; removal in OnDestroy is
			// unconditional and harmless.
			Blox.onSpinAnimStarted += OnBloxSpin;
		}
	}

	protected override void OnDestroy()
	{
		timer.SafeCancel();
		if (motor != null)
		{
			motor.onSnap -= OnSnapToMotor;
			motor.onUnsnap -= OnUnsnapFromMotor;
		}
		Blox.onSpinAnimStarted -= OnBloxSpin;
		StopSpinButtonAnim();
		base.OnDestroy();
	}

	public override void Activate()
	{
		base.Activate();
		if (isSnapped)
		{
			// We registered the snap event while the tutorial was inactive, do it now.
			StartSpinButtonAnim();
		}
	}

	public override void Deactivate()
	{
		timer.SafeCancel();
		StopSpinButtonAnim();
		base.Deactivate();
	}

	#endregion
	
	#region Events

	/// <summary>
	/// Event triggered when we successfully snap the Blox into the Motor.
	/// </summary>
	private void OnSnapToMotor(BloxSnappable snappable)
	{
		isSnapped = true;
		StartSpinButtonAnim();
	}

	/// <summary>
	/// Event triggered when we unsnap the Blox from the Motor.
	/// </summary>
	private void OnUnsnapFromMotor(BloxSnappable snappable)
	{
		isSnapped = false;
		StopSpinButtonAnim();
	}

	/// <summary>
	/// Event triggered whenever the Blox spins.
	/// </summary>
	private void OnBloxSpin(bool isClockwise)
	{
		if (!isActive) return;

		// If we are snapped into the motor, and we haven't started the timer yet, start it.
		if (isSnapped && !timer.IsRunningSafe())
		{
			timer.StartAutoTimer(3, Deactivate);
		}
	}

	#endregion

	#region Utility

	private void StartSpinButtonAnim()
	{
		// Nothing shows while the tutorial is inactive; Activate catches up from isSnapped.
		if (!isActive) return;

		if (spinButtons != null)
		{
			spinButtons.SetBool(IS_SNAPPED_ANIM_PARAM, true);
		}
	}

	private void StopSpinButtonAnim()
	{
		if (spinButtons != null)
		{
			spinButtons.SetBool(IS_SNAPPED_ANIM_PARAM, false);
		}
	}

	#endregion
}
