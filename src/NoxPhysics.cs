/*
 * Moves a 2D character on a Rigidbody2D through a fixed sequence of steps run in every
 * FixedUpdate. The steps read input through the direction and button properties, and read contacts
 * from a RectangularCollisionDetector. Gravity, wall sticking, movement, braking and the speed
 * clamp add into velocityOffset. Jumps and bounces push the body with AddForce, and drag is
 * written straight to the body. velocityOffset reaches the body only in LateRefresh, and
 * EarlyRefresh clears it, so callers must pair those two around the physics steps. Control is
 * blocked by registered sources or by the blox control mode, and ReachX overrides horizontal
 * direction until a target x is crossed.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Rewired;

public class NoxPhysics : MonoBehaviour, IMovingCharacter
{
	#region Variables
	
	/// <summary>
	/// This is an axis dead zone, and raw MoveX or MoveY must go beyond it before it counts as a
	/// direction.
	/// </summary>
	public const float DIRECTION_THRESHOLD = 0.2f;

	/// <summary>
	/// This drag is used in the air and on big slopes in place of the animated floor and wall
	/// curves.
	/// </summary>
	private const float MIN_DRAG = 1f;
	/// <summary>
	/// An upward speed above this blocks wall grabbing, so a rising character slides past walls.
	/// </summary>
	public const float STATIC_VELOCITY_TOLERANCE = 0.1f;

	public RectangularCollisionDetector colDetector {
		get {
			return collisionDetector;
		}
	}
	public bool isMovementInverted {
		get;
		set;
	}
	public Collider2D cachedCollider { get; private set; }
	[Header("Vertical Jump")]
	public float gravityForce = 1f;
	/// <summary>
	/// This is the number of fixed steps skipped between jump pushes. With 3, pushes land on every
	/// 4th step, because the counter is incremented before it is compared.
	/// </summary>
	public int addJumpForceFrameDelay = 3;
	/// <summary>
	/// earlyFloorJumpFrames is how long a jump press made in the air stays buffered, and
	/// lateFloorJumpFrames is how many steps after leaving the floor a press still jumps.
	/// </summary>
	public int earlyFloorJumpFrames = 4;
	public int lateFloorJumpFrames = 4;
	/// <summary>
	/// There is one push per entry while jump is held. The length caps the number of pushes, and a
	/// roof hit ends them at once.
	/// </summary>
	public int[] jumpForces;

	/// <summary>
	/// Control is allowed only while this list is empty. Entries are unique, so one RestoreControl
	/// releases a source.
	/// </summary>
	private List<PreventNoxControlSource> thosePreventingControl;
	private bool isGravityActive;
	private RectangularCollisionDetector collisionDetector;
	private int lateFloorJumpFramesCount;
	private int earlyFloorJumpFrameCount;
	private bool wantToFloorJump;
	[HideInInspector] public bool isAddingJumpForce;
	private int addJumpForceNbCount;
	private int addJumpForceFrameCount;
	private bool isJumpingFromBigSlope;
	private Vector2 previousFloorNormal;
	private int touchBloxCounter;

	private bool isBouncing;

	[Header("Wall Jump")]
	public float wallNormalJumpForce = 4500f;
	/// <summary>
	/// This is in seconds. It is how long the player must push away from a wall in the air before
	/// movement force resumes.
	/// </summary>
	public float wallDetachDelay = 0.3f;
	public int earlyWallJumpFrames = 4;
	private AnimatedFloat wallGravityCurve;
	/// <summary>
	/// This is a grace window, counted by offWallFrameCount, during which CanGrabWall stays true
	/// after losing wall contact.
	/// </summary>
	public int wallStickFrames = 5;

	private float wallWaitingTimeTime;
	private int earlyWallJumpFrameCount;
	private bool wantToWallJump;
	private int offWallFrameCount;

	[Header("Wall Slide")]
	public AnimationCurve wallDrag = AnimationCurve.Linear (0f, 50f, 1f, 50f);
	public AnimationCurve wallGravity = AnimationCurve.Linear (0f, 50f, 1f, 50f);
	private AnimatedFloat wallDragCurve;
	private bool wasStuckToWall;

	[HideInInspector]
	public bool isOnBigSlope;

	[HideInInspector] public bool isBreaking;

	[Header ("Ground Move")]
	public float sprintGroundAccelerationForce = 0.3f;
	public float groundAccelerationForce = 0.2f;
	public float groundBreakForce = 0.3f;
	public float sprintGroundMaxSpeed = 20f;
	public float groundMaxSpeed = 10f;
	public float bigSlopeMaxSpeed = 20f;
	/// <summary>
	/// The last value returned by maxSpeed. Reads ease from it toward the new target.
	/// </summary>
	private float previousMaxSpeed;
	public AnimationCurve moveDrag = AnimationCurve.Linear (0f, 50f, 1f, 50f);
	public AnimationCurve stopDrag = AnimationCurve.Linear (0f, 50f, 1f, 50f);
	private bool wasTouchingFloor;
	/// <summary>
	/// This is in degrees. Slopes steeper than this (from GetSlopeAngle) are checked by raycast to
	/// become big slopes.
	/// </summary>
	public float maxSlopeAngle = 15f;
	private AnimatedFloat moveDragCurve;
	private AnimatedFloat stopDragCurve;
	private AnimatedFloat currentFloorDragCurve;

	[Header("Air Move")]
	public float sprintAirAccelerationForce = 0.3f;
	public float airAccelerationForce = 0.2f;
	public float airBreakForce = 0.8f;
	public float sprintAirMaxSpeed = 20f;
	public float airMaxSpeed = 10f;

	/// <summary>
	/// Velocity change gathered over one physics pass and added to the body in LateRefresh.
	/// </summary>
	private Vector2 velocityOffset;

	private Rigidbody2D body;

	#endregion

	#region Unity Methods

	private void Awake ()
	{
		collisionDetector = GetComponent<RectangularCollisionDetector> ();
		thosePreventingControl = new List<PreventNoxControlSource> ();

		cachedCollider = GetComponent<Collider2D> ();
		body = GetComponent<Rigidbody2D> ();
	}

	// Use this for initialization
	private void Start ()
	{
		// The curve wrappers are built here from the inspector curves. The floor drag starts on
		// the move curve.
		isGravityActive = true;

		previousMaxSpeed = groundMaxSpeed;

		moveDragCurve = new AnimatedFloat (moveDrag);
		stopDragCurve = new AnimatedFloat (stopDrag);
		wallDragCurve = new AnimatedFloat (wallDrag);
		wallGravityCurve = new AnimatedFloat (wallGravity);

		currentFloorDragCurve = moveDragCurve;
	}

	public void EarlyRefresh ()
	{
		velocityOffset = Vector2.zero;
	}

	/// <summary>
	/// The order matters. Jumps start before AddVerticalPropultion, so the first push lands on the
	/// same step. HeadHitRoof sits between them to end pushes. ApplyDrag follows jump start, so
	/// CanAirDrag sees isAddingJumpForce. UpdateReachX runs before HorizontalMove, so a finished
	/// reach releases the direction at once.
	/// </summary>
	private void FixedUpdate ()
	{
		ApplyGravity ();
		CountOffWall ();
		StickToWall ();

		JumpFromFloor ();
		JumpFromWall ();
		HeadHitRoof ();

		ApplyDrag ();
		CheckBounce ();
		AddVerticalPropultion ();

		UpdateReachX ();
		HorizontalMove ();
		HorizontalBreak ();
		ClampSpeed ();
	}

	public void LateRefresh ()
	{
		if (!enabled) {
			return;
		}
		// The collision detector is refreshed before the offset is applied.
		collisionDetector.LateRefresh ();
		body.velocity += velocityOffset;
		Debug.DrawRay (transform.position.ToVector2 () + Vector2.up, body.velocity, Color.cyan);
	}
	#endregion

	private bool isReachingX;
	private float xToReach;
	private bool isXToReachOnRight;
	public Action onReachX;

	/// <summary>
	/// The side of the target is fixed at call time. The reach ends once the position passes x on
	/// that side, not when it is exactly equal.
	/// </summary>
	public void ReachX (float x)
	{
		isXToReachOnRight = x > transform.position.x;
		isReachingX = true;
		xToReach = x;
	}

	/// <summary>
	/// While isReachingX is set, the direction properties steer toward xToReach even without
	/// control. onReachX fires once when the target is passed.
	/// </summary>
	private void UpdateReachX ()
	{
		if (!isReachingX) {
			return;
		}
		if (isXToReachOnRight && transform.position.x > xToReach || !isXToReachOnRight && transform.position.x < xToReach) {
			isReachingX = false;
			if (onReachX != null) {
				onReachX ();
			}
		}
	}

	#region Pseudo Air Movement

	private void ApplyGravity ()
	{
		if (!isGravityActive) {
			return;
		}

		// The default pull is straight down with gravityForce.
		var fromGroundDirection = -Vector2.up;
		var gravityForceToUse = gravityForce;

		var floorDirection = GetMoveDirection ();
		// In the air, GetMoveDirection is horizontal, giving angle 0, so only a floor contact can
		// count as steep.
		var isSlopeTooSteep = GetSlopeAngle (floorDirection) > maxSlopeAngle;

		if (isSlopeTooSteep) {
			// This raycast looks 2 units down from 0.25 units ahead in the direction of horizontal
			// velocity. Any hit marks the character as on a big slope.
			var rayCastPos = new Vector2 (transform.position.x + Mathf.Sign (body.velocity.x) * 0.25f, transform.position.y);
			var hit = Physics2D.Raycast (rayCastPos, -Vector2.up, 2f);
			Debug.DrawRay (rayCastPos, Vector2.up * -2f, Color.white);
			isOnBigSlope = hit.collider != null;
		} else {
			isOnBigSlope = false;
		}

		if (isOnBigSlope) {
			// On a big slope, gravity runs along the surface, pointing downhill. For example, a
			// move direction of (0.7, 0.7) has a 45 degree angle and is flipped to (-0.7, -0.7).
			var angleFromSpeedDirection = Mathf.Atan2 (floorDirection.y, floorDirection.x) * Mathf.Rad2Deg;
			var gravityToTheFog = floorDirection;
			if (angleFromSpeedDirection > 0f) {
				gravityToTheFog = -gravityToTheFog;
			}
			fromGroundDirection = gravityToTheFog;
		} else if (isTouchingFloor) {
			// On ordinary floor, gravity pulls into the surface against the contact normal, which
			// holds the character on gentle slopes. This uses contacts[0] of the bottom collision.
			var info = collisionDetector.GetCollisionInfo (CollisionPosition2D.BOTTOM);
			fromGroundDirection = info.GetCollision ().contacts [0].normal;
			fromGroundDirection = -fromGroundDirection;
		}

		if (CanGrabWall ()) {
			var info = collisionDetector.GetCollisionInfo (isTouchingLeftWall ? CollisionPosition2D.LEFT : CollisionPosition2D.RIGHT);
			// While grabbing, the wall contact normal is turned by 90 degrees, with the sign set
			// by the side, and the magnitude comes from the wall gravity curve instead of
			// gravityForce.
			fromGroundDirection = info.GetContactNormal (transform.position.ToVector2 ());
			fromGroundDirection = fromGroundDirection.Rotate (isTouchingLeftWall ? -90f : 90f);
			wallGravityCurve.StartIfStopped ();
			gravityForceToUse = wallGravityCurve.value;
		} else {
			wallGravityCurve.Stop ();
		}

		var totalForce = fromGroundDirection * gravityForceToUse;
		velocityOffset += totalForce;
		Debug.DrawRay (transform.position, fromGroundDirection * gravityForceToUse * 5, Color.green);
	}

	private void CountOffWall ()
	{
		// This counts steps since the last grabbable wall contact, and stays 0 while touching one.
		offWallFrameCount++;
		if (isTouchingAnyWall) {
			offWallFrameCount = 0;
		}
	}

	private void StickToWall ()
	{
		if (CanGrabWall ()) {
			// Velocity is zeroed only on the first grabbing step. After that, each step adds the
			// contact normal turned 180 degrees to press the body toward the wall.
			if (!wasStuckToWall) {
				body.velocity = Vector2.zero;
			}
			wasStuckToWall = true;
			var info = collisionDetector.GetCollisionInfo (isTouchingLeftWall ? CollisionPosition2D.LEFT : CollisionPosition2D.RIGHT);
			var totalForce = info.GetContactNormal (transform.position.ToVector2 ()).Rotate (180f);
			velocityOffset += totalForce;
		} else {
			wasStuckToWall = false;
		}
	}

	/// <summary>
	/// This folds the direction's angle into 0 to 90 degrees from horizontal. For example, -120
	/// becomes 60 after adding 180, and 150 becomes 30 through 180 - angle.
	/// </summary>
	private float GetSlopeAngle (Vector2 floorDirection)
	{
		var angle = Mathf.Atan2 (floorDirection.y, floorDirection.x) * Mathf.Rad2Deg;
		if (angle < 0f) {
			angle += 180f;
		}
		if (angle > 90f) {
			angle = 180f - angle;
		}
		return angle;
	}

	/// <summary>
	/// Floor jumps are skipped while bouncing.
	/// </summary>
	private void JumpFromFloor ()
	{
		if (isBouncing) {
			return;
		}
		wasTouchingFloor = isTouchingFloor;
		if (!isTouchingFloor) {
			lateFloorJumpFramesCount++;
		} else {
			lateFloorJumpFramesCount = 0;
		}

		// A press in the air is buffered. With earlyFloorJumpFrames of 4, steps 1 to 3 after the
		// press keep it, and step 4 drops it before the landing check.
		if (!isTouchingFloor && wantToFloorJump) {
			earlyFloorJumpFrameCount++;
			wantToFloorJump = earlyFloorJumpFrameCount < earlyFloorJumpFrames;
		}

		if (pressedJumpInput) {
			wantToFloorJump = true;
			earlyFloorJumpFrameCount = 0;
		}

		// A buffered press jumps on touching the floor, except on Blox.
		if (wantToFloorJump && isTouchingFloor && !isTouchingBlox) {
			InitiateVerticalJump ();
		}

		// This covers a fresh press within lateFloorJumpFrames of leaving the floor, which
		// includes standing on it (count 0), unless pushes are already running.
		if (pressedJumpInput && lateFloorJumpFramesCount < lateFloorJumpFrames && !isAddingJumpForce) {
			InitiateVerticalJump ();
		}
	}

	private void InitiateVerticalJump ()
	{
		isJumpingFromBigSlope = isOnBigSlope;
		isAddingJumpForce = true;
		wantToFloorJump = false;
		addJumpForceNbCount = 0;
		// Setting the counter to the delay makes the first push happen on the next propulsion
		// call.
		addJumpForceFrameCount = addJumpForceFrameDelay;
	}

	private void AddVerticalPropultion ()
	{
		if (isBouncing) {
			return;
		}
		// Releasing jump ends the pushes for good. Holding it again does not resume them without a
		// new initiation.
		if (isPressingJumpInput) {
			AddVerticalJumpPropulation ();
		} else {
			isAddingJumpForce = false;
		}
	}

	private void AddVerticalJumpPropulation ()
	{
		if (!isAddingJumpForce) {
			return;
		}

		addJumpForceFrameCount++;
		if (addJumpForceFrameCount <= addJumpForceFrameDelay) {
			return;
		}

		addJumpForceFrameCount = 0;
		addJumpForceNbCount++;

		// Once every entry of jumpForces has been used, the pushes stop. For example, with 3
		// entries, the 4th pass clears isAddingJumpForce.
		if (addJumpForceNbCount > jumpForces.Length) {
			isAddingJumpForce = false;
			return;
		}

		var jumpDirection = GetJumpDirection ();

		body.AddForce (jumpDirection * jumpForces [addJumpForceNbCount - 1]);

		Debug.DrawRay (transform.position + Vector3.up * 1.25f, jumpDirection * jumpForces [addJumpForceNbCount - 1] * 0.0025f, Color.white, 0.2f);
	}

	private void StartBounce ()
	{
		isBouncing = true;
		isAddingJumpForce = false;
		wantToFloorJump = false;
	}

	/// <summary>
	/// The first bounce cancels any jump pushes and buffered floor jump. Floor jumps and propulsion
	/// then stay off until CheckBounce ends the bounce.
	/// </summary>
	public void DoBounce (float force)
	{
		if (!isBouncing) {
			StartBounce ();
		}

		body.AddForce (GetJumpDirection () * force);
	}

	private void CheckBounce ()
	{
		if (!isBouncing) {
			return;
		}

		var info = colDetector.GetCollisionInfo (CollisionPosition2D.BOTTOM);
		var collision = info.GetCollision ();
		// Bouncing ends on the first bottom contact with an object not tagged "Bounce".
		if (collision != null && collision.gameObject.tag != "Bounce") {
			isBouncing = false;
		}
	}

	private Vector2 GetJumpDirection ()
	{
		// The jump goes straight up, unless it started on a big slope. In that case it follows the
		// floor normal while touching, and otherwise the normal stored at the last touch.
		var jumpDirection = Vector2.up;
		if (isJumpingFromBigSlope) {
			if (isTouchingFloor) {
				var info = collisionDetector.GetCollisionInfo (CollisionPosition2D.BOTTOM);
				jumpDirection = info.GetContactNormal (transform.position.ToVector2 ());
				previousFloorNormal = jumpDirection;
			} else {
				jumpDirection = previousFloorNormal;
			}
		}
		return jumpDirection;
	}

	private void JumpFromWall ()
	{
		if (isTouchingFloor) {
			return;
		}

		// Wall jumps are buffered the same way as floor jumps, using earlyWallJumpFrames, while
		// away from any grabbable wall.
		if (!isTouchingAnyWall && wantToWallJump) {
			earlyWallJumpFrameCount++;
			wantToWallJump = earlyWallJumpFrameCount < earlyWallJumpFrames;
		}

		if (pressedJumpInput) {
			wantToWallJump = true;
			earlyWallJumpFrameCount = 0;
		}

		if (wantToWallJump && isTouchingAnyWall) {
			InitiateWallJump ();
		}
	}

	private void InitiateWallJump ()
	{
		// A wall jump clears velocity, pushes along the contact normal of the touched side (left
		// if touching it, otherwise right), then starts the usual held-jump pushes.
		body.velocity = Vector2.zero;

		var info = colDetector.GetCollisionInfo (isTouchingLeftWall ? CollisionPosition2D.LEFT : CollisionPosition2D.RIGHT);
		var reverseNormal = info.GetContactNormal (transform.position.ToVector2 ());
		body.AddForce (reverseNormal * wallNormalJumpForce);

		InitiateVerticalJump ();
		wantToWallJump = false;
	}

	private void HeadHitRoof ()
	{
		// Setting the count to the full length makes the next propulsion pass exceed it and stop
		// the pushes.
		if (isTouchingRoof) {
			addJumpForceNbCount = jumpForces.Length;
		}
	}

	private void HorizontalMove ()
	{
		if (!isDirectionOnLeft && !isDirectionOnRight) {
			return;
		}

		bool canSetToZero = true;
		// In the air against a wall, there is no move force. The exception is pushing away from a
		// wall for longer than wallDetachDelay. For example, with 0.3 s and a 0.02 s step, about
		// 15 steps must pass.
		if (isTouchingAnyWall && !isTouchingFloor) {
			canSetToZero = false;
			if ((isDirectionOnRight && collisionDetector.HasCollision (CollisionPosition2D.LEFT)) || (isDirectionOnLeft && collisionDetector.HasCollision (CollisionPosition2D.RIGHT))) {
				canSetToZero = wallWaitingTimeTime > wallDetachDelay;
				wallWaitingTimeTime += Time.fixedDeltaTime;
			}
		}

		if (!canSetToZero) {
			return;
		}
		// The detach timer resets whenever move force is applied.
		wallWaitingTimeTime = 0f;

		var moveDirection = GetMoveDirection ();
		// On a big slope, the move direction is turned to point downhill and zeroed if the input
		// points uphill, so input can only add downhill force there.
		if (isOnBigSlope) {
			var angleFromSpeedDirection = Mathf.Atan2 (moveDirection.y, moveDirection.x) * Mathf.Rad2Deg;
			if (angleFromSpeedDirection > 0f) {
				moveDirection = -moveDirection;
			}
			if (moveDirection.x < 0f && isDirectionOnRight) {
				moveDirection = Vector2.zero;
			} else if (moveDirection.x > 0f && isDirectionOnLeft) {
				moveDirection = Vector2.zero;
			}
		}
		velocityOffset += moveDirection.normalized * accelerationForce;
		Debug.DrawRay (transform.position, moveDirection.normalized * accelerationForce * 8, Color.red);
	}

	/// <summary>
	/// In the air this is horizontal. On the floor, the contact normal is turned 90 degrees toward
	/// the input side to run along the surface. With no input, it points left.
	/// </summary>
	public Vector2 GetMoveDirection ()
	{
		if (!isTouchingFloor) {
			return isDirectionOnRight ? Vector2.right : -Vector2.right;
		} else {
			var info = collisionDetector.GetCollisionInfo (CollisionPosition2D.BOTTOM);
			var angle = isDirectionOnRight ? -90f : 90f;
			return info.GetContactNormal (transform.position.ToVector2 ()).Rotate (angle);
		}
	}

	/// <summary>
	/// isBreaking is cleared every step and set only while input opposes horizontal velocity away
	/// from walls.
	/// </summary>
	private void HorizontalBreak ()
	{
		isBreaking = false;
		if (!isDirectionOnLeft && !isDirectionOnRight) {
			return;
		}
		if (isTouchingAnyWall) {
			return;
		}

		if ((body.velocity.x > 0f && isDirectionOnLeft) || (body.velocity.x < 0f && isDirectionOnRight)) {
			isBreaking = true;
			var preciseBreakForce = GetMoveDirection ();
			// The brake pushes toward the input side along the surface, scaled by breakForce.
			velocityOffset += preciseBreakForce * breakForce;
			Debug.DrawRay (transform.position + Vector3.up * 0.25f, preciseBreakForce * breakForce * 8, Color.yellow);
		}
	}

	private void ApplyDrag ()
	{
		// The checks are taken in priority order: wall grab, air or jump pushes, big slope, then
		// floor. The two floor cases together cover every floor step not caught by an earlier
		// check.
		if (!CanGrabWall ()) {
			wallDragCurve.Stop ();
		}
		if (CanGrabWall ()) {
			wallDragCurve.StartIfStopped ();
			body.drag = wallDragCurve.value;
		} else if (CanAirDrag ()) {
			body.drag = MIN_DRAG;
		} else if (isOnBigSlope) {
			body.drag = MIN_DRAG;
		} else if (CanMoveToStoppedDrag ()) {
			SetCurrentFloorDrag (stopDragCurve, true);
		} else if (CanStoppedToMoveDrag ()) {
			SetCurrentFloorDrag (moveDragCurve, false);
		}
	}

	private void SetCurrentFloorDrag (AnimatedFloat curve, bool isIncreasingCurve)
	{
		// When switching floor curves, the new curve gets the outgoing curve's current value
		// through SetTimeToValue, and the old curve is stopped.
		if (curve != currentFloorDragCurve) {
			curve.Start ();
			curve.SetTimeToValue (0.05f, currentFloorDragCurve.value, isIncreasingCurve);
			currentFloorDragCurve.Stop ();
			currentFloorDragCurve = curve;
		}
		body.drag = currentFloorDragCurve.value;
	}

	private bool CanStoppedToMoveDrag ()
	{
		if (!isTouchingFloor) {
			return false;
		}
		return isDirectionOnLeft || isDirectionOnRight;
	}

	private bool CanMoveToStoppedDrag ()
	{
		if (!isTouchingFloor) {
			return false;
		}
		return !isDirectionOnLeft && !isDirectionOnRight;
	}

	private bool CanAirDrag ()
	{
		return isAddingJumpForce || !isTouchingFloor;
	}

	/// <summary>
	/// Grabbing needs the character off the floor, with no jump pushes, and not rising faster than
	/// STATIC_VELOCITY_TOLERANCE. It also needs a grabbable wall or to be within wallStickFrames.
	/// With 5 frames, counts 1 to 4 after leaving still grab.
	/// </summary>
	private bool CanGrabWall ()
	{
		if (isTouchingFloor) {
			return false;
		}
		if (isAddingJumpForce) {
			return false;
		}
		if (body.velocity.y > STATIC_VELOCITY_TOLERANCE) {
			return false;
		}
		var stillCanGrabWall = isTouchingAnyWall;
		if (!stillCanGrabWall) {
			stillCanGrabWall = offWallFrameCount < wallStickFrames;
		}
		return stillCanGrabWall;
	}

	private void ClampSpeed ()
	{
		var dir = GetMoveDirection ().ToVector3 ();
		// Only the velocity component along the move direction is limited. For example, with
		// maxSpeed 10 and a parallel speed of 12, 2 is removed along that direction, and falling
		// speed in the air is untouched.
		var parallelSpeed = Vector3.Project (body.velocity.ToVector3 (), dir);
		if (parallelSpeed.magnitude > maxSpeed) {
			velocityOffset -= (parallelSpeed - parallelSpeed.normalized * maxSpeed).ToVector2 ();
		}
	}

	#endregion

	#region Set Methods

	public void PreventControl (PreventNoxControlSource id)
	{
		if (!thosePreventingControl.Contains (id)) {
			thosePreventingControl.Add (id);
		}
	}

	/// <summary>
	/// Removing a source that is not registered does nothing.
	/// </summary>
	public void RestoreControl (PreventNoxControlSource id)
	{
		thosePreventingControl.Remove (id);
	}

	/// <summary>
	/// Death blocks control, stops gravity, disables the collider and zeroes velocity. Ravive
	/// undoes all of these except the velocity.
	/// </summary>
	public void Die ()
	{
		PreventControl (PreventNoxControlSource.Death);
		isGravityActive = false;
		cachedCollider.enabled = false;
		body.velocity = Vector2.zero;
	}

	public void Ravive ()
	{
		RestoreControl (PreventNoxControlSource.Death);
		isGravityActive = true;
		cachedCollider.enabled = true;
	}

	#endregion

	#region Get Methods

	public Transform GetTransform() {
		return transform;
	}

	public Vector2 GetVelocity() {
		return velocity;
	}

	public Vector2 GetPosition() {
		return transform.position.ToVector2 ();
	}

	/// <summary>
	/// Raw input is fetched again on every read, not cached.
	/// </summary>
	private InputPoller input {
		get {
			return Singletons.inputController.GetRawInputQuick ();
		}
	}

	private float accelerationForce { get {
			if (isSprinting) {
				return isTouchingFloor ? sprintGroundAccelerationForce : sprintAirAccelerationForce;
			}
			return isTouchingFloor ? groundAccelerationForce : airAccelerationForce;
		}
	}

	private float breakForce { get {
			var breakForce = groundBreakForce;
			if (!isTouchingFloor) {
				// In the air after a big-slope jump, braking is zero.
				breakForce = isJumpingFromBigSlope ? 0 : airBreakForce;
			}
			return breakForce;
		}
	}

	/// <summary>
	/// Every read has a side effect: it moves previousMaxSpeed at most 0.35 toward the target.
	/// Going from 10 to 20 takes 29 reads, so extra reads speed up the easing.
	/// </summary>
	public float maxSpeed { get {
			var chosenMaxSpeed = isSprinting ? sprintAirMaxSpeed : airMaxSpeed;
			if (isTouchingFloor) {
				if (isOnBigSlope) {
					chosenMaxSpeed = bigSlopeMaxSpeed;
				} else {
					chosenMaxSpeed = isSprinting ? sprintGroundMaxSpeed : groundMaxSpeed;
				}
			}

			if (chosenMaxSpeed != previousMaxSpeed) {
				chosenMaxSpeed = Mathf.MoveTowards (previousMaxSpeed, chosenMaxSpeed, 0.35f);
			}

			previousMaxSpeed = chosenMaxSpeed;

			return chosenMaxSpeed;
		}
	}

	public bool isDirectionTowardsWall { get {
			return (isDirectionOnRight && collisionDetector.HasCollision (CollisionPosition2D.RIGHT)) ||
			(isDirectionOnLeft && collisionDetector.HasCollision (CollisionPosition2D.LEFT));
		}
	}

	public bool isTouchingLeftWall {
		get {
			var hasCollision = collisionDetector.HasCollision (CollisionPosition2D.LEFT);
			if (!hasCollision) {
				return false;
			}
			var collision = collisionDetector.GetCollision (CollisionPosition2D.LEFT);
			// Walls tagged "NoGrab" do not count as walls for grabbing, wall jumps or braking.
			if (collision.gameObject.tag == "NoGrab") {
				return false;
			}
			return true;
		}
	}

	public bool isTouchingRightWall {
		get {
			var hasCollision = collisionDetector.HasCollision (CollisionPosition2D.RIGHT);
			if (!hasCollision) {
				return false;
			}
			var collision = collisionDetector.GetCollision (CollisionPosition2D.RIGHT);
			if (collision.gameObject.tag == "NoGrab") {
				return false;
			}
			return true;
		}
	}

	public bool isTouchingAnyWall { get {
			return isTouchingLeftWall || isTouchingRightWall;
		}
	}

	public bool isTouchingFloor { get {
			return collisionDetector.HasCollision (CollisionPosition2D.BOTTOM);
		}
	}

	public bool isTouchingRoof { get {
			return collisionDetector.HasCollision (CollisionPosition2D.TOP);
		}
	}

	/// <summary>
	/// This is true if any currently grabbable contact (floor, right wall, left wall) belongs to a
	/// collider tagged "Blox".
	/// </summary>
	public bool isTouchingBlox { get {
			return (isTouchingFloor && collisionDetector.GetCollisionInfo (CollisionPosition2D.BOTTOM).GetCollider ().tag == "Blox")
				|| (isTouchingRightWall && collisionDetector.GetCollisionInfo (CollisionPosition2D.RIGHT).GetCollider ().tag == "Blox")
				|| (isTouchingLeftWall && collisionDetector.GetCollisionInfo (CollisionPosition2D.LEFT).GetCollider ().tag == "Blox");
		}
	}

	public bool isInTheAir { get {
			return !isTouchingFloor && !isTouchingAnyWall;
		}
	}

	public bool isSprinting { get {
			return canControl && input.GetButton ("Sprint");
		}
	}

	public bool releasedSprintInput { get {
			return canControl && input.GetButtonUp ("Sprint");
		}
	}

	public bool pressedJumpInput { get {
			return canControl && input.GetButtonDown ("Jump");
		}
	}

	public bool isPressingJumpInput { get {
			return canControl && input.GetButton ("Jump");
		}
	}

	public bool isDirectionOnLeft { get {
			// A reach in progress overrides input and canControl. Without a reach, inversion swaps
			// which sign of MoveX means left or right.
			if (isReachingX) {
				return isMovementInverted ? isXToReachOnRight : !isXToReachOnRight;
			}
			return canControl && (isMovementInverted ? input.GetAxisRaw ("MoveX") > DIRECTION_THRESHOLD : input.GetAxisRaw ("MoveX") < -DIRECTION_THRESHOLD);
		}
	}

	public bool isDirectionOnRight { get {
			if (isReachingX) {
				return isXToReachOnRight;
			}
			return canControl && (isMovementInverted ? input.GetAxisRaw ("MoveX") < -DIRECTION_THRESHOLD : input.GetAxisRaw ("MoveX") > DIRECTION_THRESHOLD);
		}
	}

	public bool isDirectionOnDown { get {
			return canControl && input.GetAxisRaw ("MoveY") < -DIRECTION_THRESHOLD;
		}
	}

	/// <summary>
	/// This is a rising edge: MoveY was below the threshold on the previous read and is above it
	/// now.
	/// </summary>
	public bool pressedDirectionUp { get {
			return canControl && input.GetAxisRawPrev ("MoveY") < DIRECTION_THRESHOLD && isDirectionOnUp;
		}
	}

	public bool isDirectionOnUp { get {
			return canControl && input.GetAxisRaw ("MoveY") > DIRECTION_THRESHOLD;
		}
	}

	public bool canControl { get {
			// Control is also lost while the blox is in FreeControl mode.
			return thosePreventingControl.Count == 0 && !(Singletons.noxBlox.blox.controlMode == BloxControlMode.FreeControl);
		}
	}

	public Vector2 velocity { get { return body.velocity; }}

	#endregion
}
