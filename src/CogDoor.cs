/*
 * A cog the Blox snaps to and spins. Each spin turns the cog by cogRotationPerSpin and each linked
 * door by that door's rotationPerSpin, both shown with BackEaseOut tweens. Static tables shared by
 * all cogs link each door object to every cog that drives it and each tweened object to its
 * running tween id. Through them a door shared by several cogs keeps one rotation state, and a new
 * spin replaces the old tween. A successful spin blocks spins and locks rotation for
 * rotationTweenDuration. Rotation changes raise a flag that the LateUpdater hooks turn into one
 * onRotationChanged call per hook.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// A rotating cog.  Rotating it also affect the rotation of all the doors it's linked to.
/// </summary>
public class CogDoor : BloxSnappable
{
	#region Fields & Properties

	[Header("Cog Door")]
	public DoorInfo[]			doors					= new DoorInfo[0];

	public float				cogRotationPerSpin		= 180;
	public float				rotationTweenDuration	= 0.2f;
	public int					numShakesPerSpin		= 1;
	public bool					clampAnglesForSpins		= true;

	[SerializeField]
	private string				spinAnimTrigger		= "Spin";
	[SerializeField]
	private string				blockedAnimTrigger	= "Blocked";

	[SerializeField]
	private PlayAudioParams		spinSound		= new PlayAudioParams("Blox_SpinCog");
	[SerializeField]
	private PlayAudioParams		blockedSound	= new PlayAudioParams("Blox_SpinCog");

	public event System.Action<CogDoor>	onRotationChanged;	// Called when any of the linked doors rotation change.
	public event System.Action<CogDoor>	onLockChanged;
	/// <summary>
	/// When true, spins and SetAllDoorsRotation only play the blocked effects.
	/// </summary>
	public bool isLocked { get; private set; }

	// Mover Animator
	private Animator			cachedAnimator;
	/// <summary>
	/// Offsets relative to the cog's starting angle; see RotationData.
	/// </summary>
	private RotationData		cogRotation;

	// Rotation updater
	private bool				hasRotationChanged;

	/// <summary>
	/// Records whether this cog set canSpin false, so UnblockSpins restores only a block it made
	/// itself.
	/// </summary>
	private bool				isBlockingSpins			= false;
	/// <summary>
	/// Remembers a pending block so Snapped can reapply it if the Blox snaps again while the tween
	/// window is still open.
	/// </summary>
	private bool				wantsToBlockSpins		= false;
	private TimerWrapper		tweenTimer;

	/// <summary>
	/// Keyed by door GameObject; one door linked from several cogs has one entry per cog.
	/// </summary>
	private static MultiMap<GameObject,CogAndDoor>	s_RegisteredCogsPerObject	= new MultiMap<GameObject,CogAndDoor>();
	/// <summary>
	/// Keyed by the tweened object, cog or door; -1 means no tween is running for it.
	/// </summary>
	private static Dictionary<GameObject,int>		s_TweenIds					= new Dictionary<GameObject, int>();


	public float cogRotationZ
	{
		// Starting world angle plus the target offset, not the angle currently shown by the tween.
		get { return LightfallUtilities.ClampAngle(cogRotation.initial + cogRotation.current); }
	}

	public override EInteractionTarget interactionTargetType { get { return EInteractionTarget.Puzzle_CogDoor; } }

	protected virtual void Awake()
	{
		tweenTimer = new TimerWrapper();
	}

	protected override void Start()
	{
		base.Start();

		cachedAnimator = GetComponent<Animator>();

		cogRotation			= new RotationData();
		// Only the z Euler angle is kept, and later rotations are rebuilt as AngleAxis about
		// forward, which replaces any x or y tilt.
		cogRotation.initial	= transform.eulerAngles.z;
		for (int i = 0; i < doors.Length; i++)
		{
			if (doors[i].door == null)
				continue;

			// Each registration gives the shared door this cog's own DoorInfo, whose RotationData
			// is kept in step through CogAndDoor.
			s_RegisteredCogsPerObject.AddValue(doors[i].door, new CogAndDoor(this, doors[i]));

			doors[i].anim					= doors[i].door.GetComponent<Animator>();
			doors[i].rotation.initial		= doors[i].door.transform.eulerAngles.z;
		}

		LateUpdater.onFixedUpdate += FireOnRotationChanged;
		LateUpdater.onUpdate += FireOnRotationChanged;
		LateUpdater.onLateUpdate += FireOnRotationChanged;
		Singletons.noxState.onDeathTeleport += ResetOnDeath;
	}

	protected virtual void OnDestroy()
	{
		wantsToBlockSpins = false;
		tweenTimer.SafeCancel();
		UnblockSpins();

		StopAllTweens();
		LateUpdater.onFixedUpdate -= FireOnRotationChanged;
		LateUpdater.onUpdate -= FireOnRotationChanged;
		LateUpdater.onLateUpdate -= FireOnRotationChanged;
		Blox.onSpinAnimStarted -= OnSpin;
		Blox.onSpinAnimFinished -= OnStopSpinning;
		if (Singletons.noxBlox != null && Singletons.noxBlox.blox != null)
			Singletons.noxBlox.blox.onUnspawn -= OnBloxDespawn;
		if (Singletons.noxState != null)
			Singletons.noxState.onDeathTeleport -= ResetOnDeath;
	}

	/// <summary>
	/// The lock and spin block are cleared whatever the difficulty. Only Hard also puts the cog and
	/// its doors back to their starting angles, without a tween.
	/// </summary>
	protected virtual void ResetOnDeath()
	{
		wantsToBlockSpins = false;
		UnblockSpins();

		UnlockRotation();
		tweenTimer.SafeCancel();

		if (Singletons.gameMode.difficulty == EDifficulty.Hard)
		{
			transform.rotation		= Quaternion.AngleAxis(cogRotation.initial, Vector3.forward);
			cogRotation.current		= 0;
			cogRotation.previous	= 0;
			cogRotation.realtime	= 0;
			for (int i = 0; i < doors.Length; i++)
			{
				if (doors[i].door != null)
				{
					doors[i].door.transform.rotation	= Quaternion.AngleAxis(doors[i].rotation.initial, Vector3.forward);
					doors[i].rotation.current			= 0;
					doors[i].rotation.previous			= 0;
					doors[i].rotation.realtime			= 0;
				}
			}
		}

		// Unsnaps last, after the lock and block state is cleared.
		UnSnap();
	}

	private void StopAllTweens()
	{
		// This stops the running tweens in the shared table that belong to this cog and its doors.
		foreach (var kvp in new List<KeyValuePair<GameObject,int>>(s_TweenIds))
			if (kvp.Value >= 0 && IsOwnTweenTarget(kvp.Key))
			{
				Tween.Stop(kvp.Value);
				// The loop runs over a copy, so assigning to the table does not disturb it.
				if (kvp.Key != null)
					s_TweenIds[kvp.Key] = -1;
			}
	}

	/// <summary>
	/// True for this cog's GameObject or any door it links.
	/// </summary>
	private bool IsOwnTweenTarget(GameObject obj)
	{
		if (obj == gameObject)
			return true;
		for (int i = 0; i < doors.Length; i++)
			if (doors[i].door == obj)
				return true;
		return false;
	}

	protected override bool doesControlBlox { get { return true; } }

	protected override bool enableCollidersOnUnsnap { get { return true; } }

	public override void SnapStarted()
	{
		base.SnapStarted();
		// A despawned Blox unsnaps the cog, which removes this subscription again.
		Singletons.noxBlox.blox.onUnspawn += OnBloxDespawn;
	}

	public override void Snapped()
	{
		base.Snapped();

		// Reapplies a block that was still pending when the Blox unsnapped, while the earlier
		// spin's timer is running.
		if (wantsToBlockSpins)
			BlockSpins();

		Blox.onSpinAnimStarted += OnSpin;
		Blox.onSpinAnimFinished += OnStopSpinning;

		Singletons.noxBlox.bloxAsset.canTilt = false;
		Singletons.noxBlox.blox.controlMode = BloxControlMode.StaticSpin;
	}

	protected override void UnSnap()
	{
		Singletons.noxBlox.bloxAsset.canTilt = true;
		Singletons.noxBlox.blox.onUnspawn -= OnBloxDespawn;
		Blox.onSpinAnimStarted -= OnSpin;
		Blox.onSpinAnimFinished -= OnStopSpinning;
		UnblockSpins();
		base.UnSnap();
	}

	private void OnBloxDespawn()
	{
		UnSnap();
	}

	/// <summary>
	/// Clockwise adds each door's rotationPerSpin and counter-clockwise subtracts it; with the
	/// default of -30 a clockwise spin turns a door to -30. The cog turns only if at least one door
	/// moved. Otherwise only the cog plays the blocked effects, while a locked cog plays them on
	/// every door too.
	/// </summary>
	protected virtual void OnSpin(bool isClockwise)
	{
		if (isLocked)
		{
			PlayBlockedFXs(true);
			return;
		}

		int countSpun = 0;
		for (int i = 0; i < doors.Length; i++)
			if (SetDoorRotation(doors[i], doors[i].rotation.zRotation + (isClockwise ? doors[i].rotationPerSpin : -doors[i].rotationPerSpin)))
				countSpun++;

		if (countSpun > 0)
		{
			SpinCog(isClockwise);

			// Blocks spins and locks rotation until the timer below fires OnTweenTimeFinished.
			wantsToBlockSpins = true;
			BlockSpins();
			LockRotation();
			tweenTimer.StartAutoTimer(rotationTweenDuration, OnTweenTimeFinished);

			// Let state objects know we've interacted.
			Blox.NotifyOfInteraction(this, interactionTargetType, EInteractionMode.Activate);
		}
		else
		{
			PlayBlockedFXs();
		}
	}

	protected virtual void OnStopSpinning(bool wasClockwise)
	{
	}

	private void UpdateCogTween(AbstractTween tween)
	{
		FloatTween t = (FloatTween) tween;
		cogRotation.realtime = t.value;
		transform.rotation = Quaternion.AngleAxis(cogRotation.initial + cogRotation.realtime, Vector3.forward);
	}
	private void OnCogTweenCompleted(AbstractTween tween)
	{
		CogDoor cog = (CogDoor) tween.meta;
		s_TweenIds[cog.gameObject] = -1;
	}

	/// <summary>
	/// The tween value goes into the realtime of every cog's record for this door, and the door is
	/// drawn from the starting cog's record.
	/// </summary>
	private void UpdateDoorTween(AbstractTween tween)
	{
		FloatTween t = (FloatTween) tween;
		DoorInfo doorInfo = (DoorInfo) t.meta;

		var allAssociatedCogs = s_RegisteredCogsPerObject.GetValues(doorInfo.door);
		for (int i = 0; i < allAssociatedCogs.Count; i++)
			allAssociatedCogs[i].AdjustRealtimeRotation(t.value);

		doorInfo.door.transform.rotation = Quaternion.AngleAxis(doorInfo.rotation.initial + doorInfo.rotation.realtime, Vector3.forward);
	}
	private void OnDoorTweenComplete(AbstractTween tween)
	{
		DoorInfo doorInfo = (DoorInfo) tween.meta;

		s_TweenIds[doorInfo.door] = -1;

		// Without clamping, deltas are raw, so offsets can keep growing over many spins; they are
		// wrapped once the tween has ended.
		if (!clampAnglesForSpins)
		{
			doorInfo.rotation.previous	= LightfallUtilities.ClampAngle(doorInfo.rotation.previous);
			doorInfo.rotation.realtime	= LightfallUtilities.ClampAngle(doorInfo.rotation.realtime);
			doorInfo.rotation.current	= LightfallUtilities.ClampAngle(doorInfo.rotation.current);
		}
	}

	private void OnTweenTimeFinished()
	{
		wantsToBlockSpins = false;
		UnblockSpins();
		UnlockRotation();
	}

	private void BlockSpins()
	{
		if (isBlockingSpins)
			return;
		isBlockingSpins = true;

		Singletons.noxBlox.blox.canSpin = false;
	}
	private void UnblockSpins()
	{
		if (isBlockingSpins)
		{
			isBlockingSpins = false;
			Singletons.noxBlox.blox.canSpin = true;
		}
	}

	public void LockRotation()
	{
		SetRotationLock(true);
	}
	public void UnlockRotation()
	{
		SetRotationLock(false);
	}
	/// <summary>
	/// onLockChanged fires only when the state actually changes.
	/// </summary>
	public void SetRotationLock(bool isLocked)
	{
		if (this.isLocked == isLocked)
			return;

		this.isLocked = isLocked;
		onLockChanged.SafeInvoke(this);
	}

	/// <summary>
	/// Averages starting angle plus previous offset over the non-null doors; two doors at 30 and 90
	/// give 60, and no doors give 0.
	/// </summary>
	public float GetAveragePreviousDoorRotation()
	{
		int countCounted = 0;
		float sumRotations = 0;

		for (int i = 0; i < doors.Length; i++)
		{
			if (doors[i].door == null)
				continue;

			sumRotations += LightfallUtilities.ClampAngle(doors[i].rotation.initial + doors[i].rotation.previous);
			countCounted++;
		}

		if (countCounted > 0)
		{
			return sumRotations / countCounted;
		}

		return 0;
	}
	public float GetAverageDoorRotation()
	{
		int countCounted = 0;
		float sumRotations = 0;

		for (int i = 0; i < doors.Length; i++)
		{
			if (doors[i].door == null)
				continue;

			sumRotations += LightfallUtilities.ClampAngle(doors[i].rotation.initial + doors[i].rotation.current);
			countCounted++;
		}

		if (countCounted > 0)
		{
			return sumRotations / countCounted;
		}

		return 0;
	}
	public float GetAverageRotationPerSpin()
	{
		int countCounted = 0;
		float sumRotations = 0;

		for (int i = 0; i < doors.Length; i++)
		{
			if (doors[i].door == null)
				continue;

			sumRotations += LightfallUtilities.ClampAngle(doors[i].rotationPerSpin);
			countCounted++;
		}

		if (countCounted > 0)
		{
			return sumRotations / countCounted;
		}

		return 0;
	}
	/// <summary>
	/// Unlike the getters above, these average the offsets alone, without the starting angles.
	/// </summary>
	public void GetAverageRotations(out float previous, out float current, out float realtime, out float rotationPerSpin)
	{
		previous			= 0;
		current				= 0;
		realtime			= 0;
		rotationPerSpin	= 0;

		int countCounted = 0;
		for (int i = 0; i < doors.Length; i++)
		{
			if (doors[i].door == null)
				continue;

			previous			+= LightfallUtilities.ClampAngle(doors[i].rotation.previous);
			current				+= LightfallUtilities.ClampAngle(doors[i].rotation.current);
			realtime			+= LightfallUtilities.ClampAngle(doors[i].rotation.realtime);
			rotationPerSpin	+= LightfallUtilities.ClampAngle(doors[i].rotationPerSpin);
			countCounted++;
		}

		if (countCounted > 0)
		{
			previous			/= countCounted;
			current				/= countCounted;
			realtime			/= countCounted;
			rotationPerSpin	/= countCounted;
		}
	}

	/// <summary>
	/// Turns each door toward the same world angle and picks the cog's direction from the sign of
	/// the summed deltas. Deltas of -30 and -60 sum to -90, which spins clockwise. Unlike OnSpin it
	/// neither blocks spins nor locks rotation.
	/// </summary>
	public void SetAllDoorsRotation(float zRotation)
	{
		if (isLocked)
		{
			PlayBlockedFXs(true);
			return;
		}

		float avgDelta = 0;
		int countUpdated = 0;
		for (int i = 0; i < doors.Length; i++)
		{
			float delta;
			if (SetDoorRotation(doors[i], zRotation, out delta))
			{
				avgDelta += delta;
				countUpdated++;
			}
		}

		if (countUpdated > 0)
			SpinCog(avgDelta <= 0);
		else
			PlayBlockedFXs();
	}

	private bool SetDoorRotation(DoorInfo door, float zRotation)
	{
		float delta;
		return SetDoorRotation(door, zRotation, out delta);
	}
	private bool SetDoorRotation(DoorInfo door, float zRotation, out float delta)
	{
		if (isLocked || door.door == null)
		{
			delta = 0;
			return false;
		}

		// With clamping the raw difference is passed through ClampAngle180; without it the raw
		// difference is used.
		delta = clampAnglesForSpins ? LightfallUtilities.ClampAngle180(zRotation - door.rotation.zRotation) : zRotation - door.rotation.zRotation;

		// See if we limit rotation
		if (door.doLimitRotation)
		{
			// The limits apply to the offset from the starting angle: current 80 with delta 30 and
			// max 90 gives newRot 90, so delta becomes 10.
			float newRot = Mathf.Clamp(door.rotation.current + delta, door.rotationLimits.min, door.rotationLimits.max);
			delta = newRot - door.rotation.current;
		}

		// Is this a redundant call??
		if (LightfallUtilities.IsApproxEqual(delta, 0, 0.001f))
		{
			// A door already at the target, or pinned at a limit, plays the blocked trigger and
			// counts as not moved.
			if (door.anim != null)
				door.anim.SetTrigger(blockedAnimTrigger);
			return false;
		}

		float prev = door.rotation.current;
		float cur = door.rotation.current + delta;

		// Update all the cogs with the new rotation values.
		var cogs = s_RegisteredCogsPerObject.GetValuesSafe(door.door);
		for (int i = 0; i < cogs.Count; i++)
			cogs[i].AdjustCurrentRotation(prev, cur);

		if (!s_TweenIds.ContainsKey(door.door))
			s_TweenIds.Add(door.door, -1);

		int curTweenId = s_TweenIds[door.door];
		// An interrupted tween restarts from the angle it was showing, so the door does not jump
		// back to the old target's start.
		if (curTweenId >= 0)
		{
			Tween.Stop(curTweenId);
			door.rotation.previous = door.rotation.realtime;
		}

		s_TweenIds[door.door] = Tween.StartTween(TweenFunctions.BackEaseOut, UpdateDoorTween, door.rotation.previous, door.rotation.current, rotationTweenDuration, OnDoorTweenComplete, door);

		if (door.anim != null)
			door.anim.SetTrigger(spinAnimTrigger);
		return true;
	}
	private void SpinCog(bool isClockwise)
	{
		// Same restart rule as for doors: a running tween is stopped and the new one begins at the
		// shown angle.
		cogRotation.previous = cogRotation.current;
		if (isClockwise)
			cogRotation.current += cogRotationPerSpin;
		else
			cogRotation.current -= cogRotationPerSpin;
		if (!s_TweenIds.ContainsKey(gameObject))
			s_TweenIds.Add(gameObject, -1);

		int curTweenId = s_TweenIds[gameObject];
		if (curTweenId >= 0)
		{
			Tween.Stop(curTweenId);
			cogRotation.previous = cogRotation.realtime;
		}

		s_TweenIds[gameObject] = Tween.StartTween(TweenFunctions.BackEaseOut, UpdateCogTween, cogRotation.previous, cogRotation.current, rotationTweenDuration, OnCogTweenCompleted, this);

		if (cachedAnimator != null)
			cachedAnimator.SetTrigger(spinAnimTrigger);
		spinSound.PlayFromStart();
		Singletons.camera2d.Shake(false, 1, 1, numShakesPerSpin);
		// The change itself is reported later by FireOnRotationChanged.
		hasRotationChanged = true;
	}
	private void PlayBlockedFXs(bool animAllDoors = false)
	{
		if(cachedAnimator != null)
			cachedAnimator.SetTrigger(blockedAnimTrigger);

		if (animAllDoors)
		{
			for (int i = 0; i < doors.Length; i++)
				if (doors[i].anim != null)
					doors[i].anim.SetTrigger(blockedAnimTrigger);
		}

		// The blocked sound plays in both cases; the door triggers depend on animAllDoors.
		blockedSound.PlayFromStart();
	}

	private void OnDoorRotationChanged(CogAndDoor data)
	{
		hasRotationChanged = true;
	}
	/// <summary>
	/// Registered on three LateUpdater hooks; the flag is cleared first, so each change fires the
	/// event once.
	/// </summary>
	private void FireOnRotationChanged(float deltaTime)
	{
		if (!hasRotationChanged)
			return;

		hasRotationChanged = false;
		onRotationChanged.SafeInvoke(this);
	}

	#endregion




	#region Internal Classes

	/// <summary>
	/// initial is the starting world angle; current is the target offset, previous the offset the
	/// latest tween starts from, and realtime the offset it is showing now.
	/// </summary>
	internal class RotationData
	{
		public float	initial;
		public float	previous;
		public float	current;
		public float	realtime;

		// The angle in the world space.
		public float	zRotation	{ get { return initial + current; } }
	}

	[System.Serializable]
	public class DoorInfo
	{
		/// <summary>
		/// May be null, in which case the entry is skipped by every loop.
		/// </summary>
		public GameObject			door;

		public float				rotationPerSpin = -30;

		public bool					doLimitRotation;

		public MinMax				rotationLimits = new MinMax(-90, 90);

		internal Animator			anim;
		internal RotationData		rotation = new RotationData();
	}

	/// <summary>
	/// Links a cog to its own record of a door, so a change made by any cog reaches every cog that
	/// shares the door.
	/// </summary>
	internal class CogAndDoor
	{
		public CogDoor	cog;
		public DoorInfo	door;

		public CogAndDoor(CogDoor cog, DoorInfo door)
		{
			this.cog	= cog;
			this.door	= door;
		}

		public void AdjustCurrentRotation(float prev, float current)
		{
			if (cog != null && door != null)
			{
				door.rotation.previous	= prev;
				door.rotation.current	= current;

				cog.OnDoorRotationChanged(this);
			}
		}
		public void AdjustRealtimeRotation(float rot)
		{
			if (door != null)
				door.rotation.realtime = rot;
		}
	}

	#endregion
}
