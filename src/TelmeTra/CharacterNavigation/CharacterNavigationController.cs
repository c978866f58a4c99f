/*
 * Moves a 2D character by combining several force accumulators into one velocity and handing that
 * velocity to an AreaNavigator, which performs the swept movement against navigation surfaces.
 * Each force type has an untagged vector plus a map of named tagged forces, and rawVelocity is
 * always the sum of all of them. Move runs one step in a fixed order: friction, impulse decay,
 * gravity, input filtering by the current surface, acceleration or deceleration, then the
 * navigator move and safe-position tracking. Navigator events raised during a step call back into
 * handlers that clear or redirect forces and can mark the position unsafe. Awake must run before
 * Start, because Start and every Move use the navigator that Awake builds.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace TelmeTra.CharacterNavigation
{
	/// <summary>
	/// Awake reads the required Collider2D and gives it to the navigator, so the component cannot
	/// work without one.
	/// </summary>
	[RequireComponent(typeof(Collider2D))]
	public class CharacterNavigationController : MonoBehaviour
	{
		public enum EDirection
		{
			None,
			Up,
			Down,
			Left,
			Right
		}

		/// <summary>
		/// Each value selects one untagged accumulator (gravityForce, movementForce, impulseForces
		/// or constantForces) and one tagged list in taggedForces.
		/// </summary>
		public enum EForceType
		{
			GravityRelated,
			Movement,
			Impulse,
			Constant
		}

		/// <summary>
		/// A reference type, so helpers that rewrite force through a list entry change the stored
		/// value in place.
		/// </summary>
		public class TaggedForce
		{
			public string tag;
			public Vector2 force;
		}

		/// <summary>
		/// Pairs a tagged gravity force with its weight so the gravity step can split a frame's
		/// gravity among several forces in proportion.
		/// </summary>
		internal class ForceBufferData
		{
			public TaggedForce force;
			public float weight;
		}

		public class TaggedForceAxisSpeed
		{
			public TaggedForce force;
			public float speed;
			public float absSpeed;

			public TaggedForceAxisSpeed(TaggedForce force, float speed)
			{
				this.force = force;
				this.speed = speed;
				absSpeed = Mathf.Abs(speed);
			}
		}

		/// <summary>
		/// Projects the untagged force and the tagged forces onto one axis, keeping the signed
		/// values; Left and Right both read x, and Up and Down both read y.
		/// </summary>
		public class AxisSpeedData
		{
			public float speed;
			public List<TaggedForceAxisSpeed> taggedSpeeds;
			public float taggedTotal;
			public float total;
			public float absSpeed;
			public float absTaggedTotal;
			public float absTotal;

			/// <summary>
			/// A null taggedForces list counts as empty, so speed and total then come only from
			/// force.
			/// </summary>
			public AxisSpeedData(EDirection direction, Vector2 force, List<TaggedForce> taggedForces)
			{
				var count = taggedForces != null ? taggedForces.Count : 0;
				taggedSpeeds = new List<TaggedForceAxisSpeed>(count);
				switch (direction)
				{
					case EDirection.Left:
					case EDirection.Right:
						speed = force.x;
						total = speed;
						taggedTotal = 0;
						for (var i = 0; i < count; i++)
						{
							var horizontalSpeed = taggedForces[i].force.x;
							taggedSpeeds.Add(new TaggedForceAxisSpeed(taggedForces[i], horizontalSpeed));
							taggedTotal += horizontalSpeed;
							total += horizontalSpeed;
						}
						break;
					case EDirection.Up:
					case EDirection.Down:
						speed = force.y;
						total = speed;
						taggedTotal = 0;
						for (var i = 0; i < count; i++)
						{
							var verticalSpeed = taggedForces[i].force.y;
							taggedSpeeds.Add(new TaggedForceAxisSpeed(taggedForces[i], verticalSpeed));
							taggedTotal += verticalSpeed;
							total += verticalSpeed;
						}
						break;
					// For None every value stays zero and taggedSpeeds stays empty.
					default:
						speed = 0;
						total = 0;
						taggedTotal = 0;
						break;
				}

				absSpeed = Mathf.Abs(speed);
				absTaggedTotal = Mathf.Abs(taggedTotal);
				absTotal = Mathf.Abs(total);
			}
		}

		#region stats
		/// <summary>
		/// Read only in Start to choose which game-update event drives OnTick.
		/// </summary>
		public bool isFixedUpdate = true;
		public float maxMovementSpeed = 10;
		/// <summary>
		/// Speed gained per second while input holds a direction, applied as acceleration *
		/// deltaTime in each step.
		/// </summary>
		public float acceleration = 16;
		/// <summary>
		/// Speed removed per second when input reverses, stops, or the speed is above
		/// maxMovementSpeed.
		/// </summary>
		public float deceleration = 20;
		public float gravityScale = 1;
		/// <summary>
		/// Per-second damping used only while the navigator reports a surface contact; the factor
		/// per step is Clamp01(1 - friction * dt).
		/// </summary>
		public float friction = 0.02f;
		/// <summary>
		/// Total impulse length removed per second, shared evenly among the untagged impulse and
		/// each tagged impulse.
		/// </summary>
		public float impulseReduction = 5;
		/// <summary>
		/// Base strength of the impulse pushed along the surface normal when the navigator reports
		/// a surface-type change.
		/// </summary>
		public float surfaceChangeForce = 4;
		#endregion

		#region comp properties
		public Collider2D cachedCollider { get; private set; }
		#endregion

		/// <summary>
		/// Sum of all forces.
		/// </summary>
		protected Vector2 rawVelocity => movementForce + gravityForce + impulseForces + constantForces + GetTotalTaggedForce();
		protected Vector2 movementForce { get; private set; }
		protected Vector2 gravityForce { get; private set; }
		protected Vector2 impulseForces { get; private set; }
		protected Vector2 constantForces { get; private set; }

		public bool arePhysicsEnabled { get; private set; }
		public Vector2 velocity { get; private set; }

		#region navigation
		protected AreaNavigator navigator { get; private set; }
		#endregion

		[Header("Controller")]
		public AreaNavigator.Config config;
		public bool goBackWhenStuck;
		/// <summary>
		/// Reset to zero before each navigator move; OnLedge adds the extra displacement it applies
		/// directly to the transform.
		/// </summary>
		Vector2 interalMvtAdded;
		/// <summary>
		/// Position recorded at the end of every Move that stayed safe; goBackWhenStuck snaps back
		/// to it.
		/// </summary>
		private Vector3 lastSafePosition;
		private bool isInSafePosition;
		/// <summary>
		/// Limits the snap-back to one attempt until a safe step clears it, so consecutive unsafe
		/// steps do not teleport repeatedly.
		/// </summary>
		private bool justTriedGoingBackFromUnsafePosition;
		/// <summary>
		/// Named forces per type; tags are compared ordinally, and AddTaggedForce keeps at most one
		/// entry per tag within a type.
		/// </summary>
		private MultiMap<EForceType, TaggedForce> taggedForces;
		/// <summary>
		/// Reused scratch lists that avoid allocating on each gravity or force-split step.
		/// </summary>
		private List<ForceBufferData> forcesBuffer;
		private List<float> lenBuffer;

		#region events
		public event Action<AreaNavigator.SweepHitWrapper> onHit;
		public event Action<List<NavAABBOverlapHit>> onOverlaps;
		public event Action<ContainmentHit> onStuckInsideArea;
		public event Action onTouchGround;
		public event Action onGrabWall;
		protected void InvokeOnHit(AreaNavigator.SweepHitWrapper hit) => onHit.SafeInvoke(hit);
		protected void InvokeOnOverlaps(List<NavAABBOverlapHit> overlaps) => onOverlaps.SafeInvoke(overlaps);
		protected void InvokeOnStuckInsideArea(ContainmentHit hit) => onStuckInsideArea.SafeInvoke(hit);
		protected void InvokeOnTouchGround() => onTouchGround.SafeInvoke();
		protected void InvokeOnGrabWall() => onGrabWall.SafeInvoke();
		#endregion

		#region unity methods
		/// <summary>
		/// Builds the navigator from the collider and config and subscribes every navigator event;
		/// OnDestroy removes the same set of handlers.
		/// </summary>
		protected virtual void Awake()
		{
			cachedCollider = GetComponent<Collider2D>();

			taggedForces = new MultiMap<EForceType, TaggedForce>();
			forcesBuffer = new List<ForceBufferData>();
			lenBuffer = new List<float>();

			arePhysicsEnabled = true;

			navigator = new AreaNavigator(cachedCollider, config, CanNavigatorLeaveNavigation);
			navigator.onTouchedGround += OnTouchGround;
			navigator.onTouchedWall += OnTouchWall;
			navigator.onHit += OnNavigationHit;
			navigator.onResolvedOverlaps += OnResolvedOverlaps;
			navigator.onFailedToResolveOverlaps += OnFailedToResolveOverlaps;
			navigator.onResolvedContainment += OnResolvedContainment;
			navigator.onFailedToResolveContainment += OnFailedToResolveContainment;
			navigator.onLedge += OnLedge;
			navigator.onLostControl += OnNavigatorReleasedControl;
			navigator.onHookToMovableNavigation += OnHookToMovableNavigation;
			navigator.onCantKeepMoving += OnNavigatorCantKeepMoving;
			navigator.onOutOfBounds += OnOutOfBounds;
			navigator.onSurfaceTypeChanged += OnSurfaceTypeChanged;
		}

		/// <summary>
		/// The starting position counts as safe, so goBackWhenStuck always has a target.
		/// </summary>
		protected virtual void Start()
		{
			lastSafePosition = transform.position;
			isInSafePosition = true;

			if (isFixedUpdate)
				Singletons.gameUpdate.onFixedUpdate += OnTick;
			else
				Singletons.gameUpdate.onUpdate += OnTick;
		}
		/// <summary>
		/// Unsubscribes from both update events, so the cleanup is correct whichever one Start
		/// picked.
		/// </summary>
		protected virtual void OnDestroy()
		{
			navigator.onTouchedGround -= OnTouchGround;
			navigator.onTouchedWall -= OnTouchWall;
			navigator.onHit -= OnNavigationHit;
			navigator.onResolvedOverlaps -= OnResolvedOverlaps;
			navigator.onFailedToResolveOverlaps -= OnFailedToResolveOverlaps;
			navigator.onResolvedContainment -= OnResolvedContainment;
			navigator.onFailedToResolveContainment -= OnFailedToResolveContainment;
			navigator.onLedge -= OnLedge;
			navigator.onLostControl -= OnNavigatorReleasedControl;
			navigator.onHookToMovableNavigation -= OnHookToMovableNavigation;
			navigator.onCantKeepMoving -= OnNavigatorCantKeepMoving;
			navigator.onOutOfBounds -= OnOutOfBounds;
			navigator.onSurfaceTypeChanged -= OnSurfaceTypeChanged;

			if (Singletons.gameUpdate != null)
			{
				Singletons.gameUpdate.onFixedUpdate -= OnTick;
				Singletons.gameUpdate.onUpdate -= OnTick;
			}
		}
		#endregion

		#region enable/disable physics
		public void EnablePhysics()
		{
			arePhysicsEnabled = true;
		}

		/// <summary>
		/// Clears impulse and constant forces, both untagged and tagged, but keeps movement and
		/// gravity, so existing motion still decays through Move.
		/// </summary>
		public void DisablePhysics()
		{
			impulseForces = Vector2.zero;
			constantForces = Vector2.zero;
			RemoveTaggedForces(EForceType.Impulse);
			RemoveTaggedForces(EForceType.Constant);

			arePhysicsEnabled = false;
		}
		#endregion

		#region override methods
		/// <summary>
		/// Subclasses override these getters to change tuning at runtime; Move and the movement
		/// helpers read them instead of the fields.
		/// </summary>
		public virtual float GetMaxSpeed() => maxMovementSpeed;
		public virtual float GetAcceleration() => acceleration;
		public virtual float GetDeceleration() => deceleration;
		public virtual float GetGravityScale() => gravityScale;
		public virtual float GetFriction() => friction;
		public virtual float GetImpulseReduction() => impulseReduction;
		#endregion

		#region update
		/// <summary>
		/// Empty here; Start subscribes it to the game update loop, and an override decides what
		/// runs each tick.
		/// </summary>
		protected virtual void OnTick(float dt)
		{
		}

		/// <summary>
		/// Runs one navigation step. While physics is disabled, friction, impulse decay and gravity
		/// are skipped and input is ignored, but the movement still decelerates and the navigator
		/// still moves by rawVelocity.
		/// </summary>
		public void Move(EDirection direction, float deltaTime)
		{
			// Assumed safe until a failed overlap or containment handler clears the flag during
			// the navigator move below.
			isInSafePosition = true;
			if (arePhysicsEnabled)
			{
				// compute friction
				if (navigator.IsTouchingAnySurface())
				{
					// Gravity is left undamped here; only the movement, impulse and constant
					// forces, untagged and tagged, are scaled.
					var frameFriction = Mathf.Clamp01(1 - GetFriction() * deltaTime);
					Func<Vector2, Vector2> applyFrameFriction = (currentForce) => currentForce * frameFriction;

					movementForce *= frameFriction;
					ForEachTaggedForce(EForceType.Movement, applyFrameFriction);
					impulseForces *= frameFriction;
					ForEachTaggedForce(EForceType.Impulse, applyFrameFriction);
					constantForces *= frameFriction;
					ForEachTaggedForce(EForceType.Constant, applyFrameFriction);
				}
				// compute max impulse reduction length
				var maxImpulseLen = GetImpulseReduction() * deltaTime;
				// The untagged impulse takes a share of the decay budget only when it is not near
				// zero.
				var hasImpulseForce = !impulseForces.IsApproxEqual(Vector2.zero);
				var impulseTaggedForces = taggedForces.GetValues(EForceType.Impulse);
				if (impulseTaggedForces != null && impulseTaggedForces.Count > 0)
				{
					// Example: impulseReduction 5 and dt 0.1 give a budget of 0.5; with a nonzero
					// untagged impulse and one tagged impulse, each shrinks by up to 0.25 along
					// its own direction and never past zero.
					var impulseCount = (hasImpulseForce ? 1 : 0) + impulseTaggedForces.Count;
					var lenPerImpulse = impulseCount > 0 ? (maxImpulseLen / impulseCount) : 0;

					// reduce impulses
					if (hasImpulseForce)
					{
						var impulseLen = impulseForces.magnitude;
						var deltaImpulseLen = Mathf.Min(impulseLen, lenPerImpulse);
						impulseForces -= (impulseForces / impulseLen * deltaImpulseLen);
					}

					for (var i = 0; i < impulseTaggedForces.Count; i++)
					{
						// Near-zero tagged impulses are dropped; the post-decrement keeps the
						// index on the next entry after RemoveAt.
						if (impulseTaggedForces[i].force.IsApproxEqual(Vector2.zero))
						{
							impulseTaggedForces.RemoveAt(i--);
							continue;
						}

						var impulseLen = impulseTaggedForces[i].force.magnitude;
						var deltaImpulseLen = Mathf.Min(impulseLen, lenPerImpulse);
						impulseTaggedForces[i].force -= (impulseTaggedForces[i].force / impulseLen * deltaImpulseLen);
					}
				}
				else if (hasImpulseForce)
				{
					var impulseLen = impulseForces.magnitude;
					var deltaImpulseLen = Mathf.Min(impulseLen, maxImpulseLen);
					impulseForces -= (impulseForces / impulseLen * deltaImpulseLen);
				}
				// gravity
				var trueGravityForce = !navigator.IsTouchingGround();
				var frameGravity = Physics2D.gravity * GetGravityScale() * deltaTime;
				// With tagged gravity forces, the frame's gravity is split among them; without
				// any, frameGravity goes straight to gravityForce when airborne or when
				// gravityForce points upward.
				var gravityTaggedForces = taggedForces.GetValues(EForceType.GravityRelated);
				if (gravityTaggedForces != null && gravityTaggedForces.Count > 0)
				{
					forcesBuffer.Clear();
					var forcedGravityMagnitude = frameGravity.magnitude;
					if (forcedGravityMagnitude > 0)
					{
						// Positive only when the untagged gravity force points against gravity,
						// measured with the full Physics2D.gravity rather than the frame's amount.
						var trueGravityWeight = Mathf.Max(0, -Vector2.Dot(gravityForce, Physics2D.gravity));
						var gravityTotalWeight = trueGravityWeight;

						for (var i = 0; i < gravityTaggedForces.Count; i++)
						{
							// ignore if gravity in wrong direction
							var weight = Vector2.Dot(gravityTaggedForces[i].force, Physics2D.gravity);
							// A tagged force that no longer opposes gravity is removed, so gravity
							// stops acting on it once it has turned downward.
							if (weight.IsApproxOrMore(0))
							{
								gravityTaggedForces.RemoveAt(i--);
								continue;
							}

							// debuff force
							weight = -weight;
							gravityTotalWeight += weight;
							forcesBuffer.Add(new ForceBufferData { force = gravityTaggedForces[i], weight = weight });
						}

						// add forced gravity according to weights
						var delta = (gravityTotalWeight / forcedGravityMagnitude);
						// Example: gravity (0,-9.81), scale 1 and dt 0.1 give frameGravity
						// (0,-0.981); a gravityForce of (0,2) weighs 19.62 and a tagged force of
						// (0,1) weighs 9.81, so delta is 30 and they receive (0,-0.654) and
						// (0,-0.327).
						if (delta > 1)
						{
							// if combined weights is bigger than total gravity, ensure it goes towards impossibility
							for (var i = 0; i < forcesBuffer.Count; i++)
								forcesBuffer[i].force.force += (frameGravity * forcesBuffer[i].weight / gravityTotalWeight);
							if (trueGravityWeight > 0)
								gravityForce += (frameGravity * trueGravityWeight / gravityTotalWeight);
						}
						else
						{
							// else we need to redistribute the gravity len
							var leftGravity = frameGravity;

							// redistribute others weights
							if (gravityTotalWeight > 0)
							{
								// redistribute forcedGravity
								for (var i = 0; i < forcesBuffer.Count; i++)
								{
									// The shares always add up to frameGravity when the total
									// weight is positive, so leftGravity stays nonzero only when
									// the total weight is zero.
									var gravityAdd = (frameGravity * forcesBuffer[i].weight / gravityTotalWeight);
									leftGravity -= gravityAdd;
									forcesBuffer[i].force.force += gravityAdd;
								}
								// redistribute trueGravity
								if (trueGravityWeight > 0)
								{
									var gravityAdd = (frameGravity * trueGravityWeight / gravityTotalWeight);
									leftGravity -= gravityAdd;
									gravityForce += gravityAdd;
								}
							}
							// redistribute gravity
							if (trueGravityForce || trueGravityWeight > 0)
								gravityForce += leftGravity;
						}
					}
				}
				else if (trueGravityForce || Vector2.Dot(gravityForce, Physics2D.gravity) < 0)
					gravityForce += frameGravity;
				// Touching a wall at the start of the step cancels the input direction.
				if (navigator.currentNavigationData != null && navigator.currentNavigationData.hit.type == AreaNavigator.EHitType.Wall)
				{
					direction = EDirection.None;
				}
			}
			else
				direction = EDirection.None;

			// On ground or ceiling, vertical input is dropped. On a grabbable wall, horizontal
			// input is dropped; on any other wall, only input pushing into that wall is dropped.
			if (direction != EDirection.None && navigator.currentNavigationData != null)
			{
				if (navigator.currentNavigationData.isGround || navigator.currentNavigationData.isCeiling)
				{
					if (direction == EDirection.Up || direction == EDirection.Down)
						direction = EDirection.None;
				}
				else if (navigator.currentNavigationData.isWall)
				{
					// canGrabWall is read from the same hit data that IsTouchingWall checks.
					if (navigator.currentNavigationData.hit.canGrabWall)
					{
						if (direction == EDirection.Left || direction == EDirection.Right)
							direction = EDirection.None;
					}
					else if ((navigator.currentNavigationData.hit.isLeftWall && direction == EDirection.Left)
					         || (!navigator.currentNavigationData.hit.isLeftWall && direction == EDirection.Right))
						direction = EDirection.None;
				}
			}

			// apply self movement
			if (CanMove() && direction != EDirection.None)
			{
				// Both axes are always handled: the axis matching the direction accelerates, and
				// the other one falls to its zero-input branch and decelerates its leftover speed.
				HandleHorizontalMovement(direction, deltaTime);
				HandleVerticalMovement(direction, deltaTime);
			}
			else
			{
				// no movement, trigger standards as zero movement so it can reduce speed
				HandleHorizontalMovement(EDirection.None, deltaTime);
				HandleVerticalMovement(EDirection.None, deltaTime);
			}

			// move with navigator
			var axisDir = navigator.GetDirectionFromVector(rawVelocity);
			// Cleared before the navigator move so it holds only what OnLedge adds during this
			// step.
			interalMvtAdded = Vector2.zero;
			if (CanNavigatorProcessMovement())
			{
				// The navigator returns the displacement to apply to the transform and reports the
				// achieved delta, which becomes the velocity. That delta falls back to rawVelocity
				// when dt is zero and to zero when rawVelocity is zero. When
				// CanNavigatorProcessMovement is false, the velocity keeps its last value.
				var maxDelta = navigator.Move(rawVelocity * deltaTime, axisDir, out var navigatorDelta);
				transform.position += maxDelta.ToVector3();
				// update velocity
				if (rawVelocity.IsApproxEqual(Vector2.zero))
					velocity = Vector2.zero;
				else if (!deltaTime.IsApproxEqual(0))
					velocity = navigatorDelta / deltaTime;
				else
					velocity = rawVelocity;
			}
			else
			{
				// don't process nav movement
			}

			// Unsafe steps come from the failed overlap or containment handlers, which also clear
			// every force.
			if (isInSafePosition)
			{
				justTriedGoingBackFromUnsafePosition = false;
				lastSafePosition = transform.position;
			}
			else if (goBackWhenStuck && !justTriedGoingBackFromUnsafePosition)
			{
				// try going back to last safe position
				justTriedGoingBackFromUnsafePosition = true;
				// Moves straight to the stored position without going through the navigator.
				transform.position = lastSafePosition;
			}
		}

		/// <summary>
		/// Ignored while physics is disabled. With isOffNavigation the navigator first releases
		/// control, so the force can carry the character away from the surface it follows.
		/// </summary>
		public void AddForce(Vector2 force, EForceType type, bool isOffNavigation = false)
		{
			if (!arePhysicsEnabled)
				return;
			if (isOffNavigation)
			{
				navigator.ReleaseControl();
			}

			switch (type)
			{
				case EForceType.GravityRelated:
					gravityForce += force;
					break;
				case EForceType.Movement:
					movementForce += force;
					break;
				case EForceType.Impulse:
					impulseForces += force;
					break;
				case EForceType.Constant:
					constantForces += force;
					break;
			}
		}

		/// <summary>
		/// Releases navigator control before moving so the navigator does not keep following the
		/// old surface.
		/// </summary>
		public void TeleportTo(Vector2 position)
		{
			if (Singletons.ghost != null)
				Singletons.ghost.SyncTeleport(transform.position.ToVector2(), position);
			navigator.ReleaseControl();
			transform.position = position.ToVector3();
		}
		#endregion

		#region force helpers
		/// <summary>
		/// Returns true only when the direction is horizontal. With another direction, it
		/// decelerates any remaining horizontal movement toward zero.
		/// </summary>
		private bool HandleHorizontalMovement(EDirection direction, float deltaTime)
		{
			if (direction == EDirection.Left || direction == EDirection.Right)
			{
				var axisDirection = DirectionToNavigationDirection(direction);
				float speedLeft;
				var tfs = taggedForces.GetValues(EForceType.Movement);
				// Reversing means the summed movement force on this axis points against the
				// requested direction.
				var isReversing = IsReverse(direction, movementForce, tfs, out var axisSpeeds);
				if (isReversing)
				{
					// reduce the reverse speed first
					var reverseLen = Mathf.Min(axisSpeeds.absTotal, GetDeceleration() * deltaTime);
					IncrementForce(navigator.GetVectorFromDirection(axisDirection).vector * reverseLen,
						EForceType.Movement, true);
					// Example: absTotal 3, deceleration 20 and dt 0.1 give reverseLen 2; speedLeft
					// is 3 - 2 + 10 = 11, so the acceleration in the same step is min(1.6, 11) =
					// 1.6.
					speedLeft = axisSpeeds.absTotal - reverseLen + GetMaxSpeed();
				}
				else
					speedLeft = GetMaxSpeed() - GetSpeedInDirection(direction);

				// When not reversing and already above the maximum, speedLeft is negative; a speed
				// of 12 with a maximum of 10 removes up to min(deceleration * dt, 2).
				if (speedLeft > 0)
				{
					var accelerationLen = Mathf.Min(GetAcceleration() * deltaTime, speedLeft);
					IncrementForce(navigator.GetVectorFromDirection(axisDirection).vector * accelerationLen,
						EForceType.Movement);
				}
				else if (!isReversing)
				{
					// above max speed, decelerate back towards it
					var decelerationLen = Mathf.Min(GetDeceleration() * deltaTime, -speedLeft);
					DecrementForce(navigator.GetVectorFromDirection(axisDirection).vector * decelerationLen,
						EForceType.Movement, true);
				}

				return true;
			}

			// no direction (zero)	
			if ((direction = GetHorizontalDirection(movementForce + GetTaggedForce(EForceType.Movement))) != EDirection.None)
			{
				// trigger natural leftover
				var decelerationLen = Mathf.Min(GetSpeedInDirection(EDirection.Left), GetDeceleration() * deltaTime);
				// The amount is the movement speed along the navigator's Left axis vector, capped
				// by deceleration * dt. DecrementForce applies it only to forces moving in the
				// detected direction, so the speed cannot overshoot past zero.
				if (decelerationLen > 0)
				{
					DecrementForce(navigator.GetVectorFromDirection(DirectionToNavigationDirection(direction))
						.vector * decelerationLen, EForceType.Movement, true);
				}
				return false;
			}

			return false;
		}

		/// <summary>
		/// Returns the absolute projection of the total movement force, untagged plus tagged, onto
		/// the navigator's axis vector; None returns 0 before any mapping.
		/// </summary>
		public float GetSpeedInDirection(EDirection direction)
		{
			switch (direction)
			{
				case EDirection.Up:
				case EDirection.Down:
				case EDirection.Left:
				case EDirection.Right:
					var total = movementForce + GetTaggedForce(EForceType.Movement);
					var axisDirection = DirectionToNavigationDirection(direction);
					return Mathf.Abs(Vector2.Dot(total, navigator.GetVectorFromDirection(axisDirection).vector));
				default:
					return 0;
			}
		}

		/// <summary>
		/// Always builds the axis data, even for None, so callers can read the totals whatever the
		/// result.
		/// </summary>
		public bool IsReverse(EDirection direction, Vector2 force, List<TaggedForce> taggedForces, out AxisSpeedData speed)
		{
			speed = new AxisSpeedData(direction, force, taggedForces);
			switch (direction)
			{
				case EDirection.Left:
					return speed.total > 0;
				case EDirection.Right:
					return speed.total < 0;
				case EDirection.Down:
					return speed.total > 0;
				case EDirection.Up:
					return speed.total < 0;
				default:
					return false;
			}
		}

		public EDirection GetReverseDirection(EDirection direction)
		{
			switch (direction)
			{
				case EDirection.Left:
					return EDirection.Right;
				case EDirection.Right:
					return EDirection.Left;
				case EDirection.Up:
					return EDirection.Down;
				case EDirection.Down:
					return EDirection.Up;
				default:
					return EDirection.None;
			}
		}

		/// <summary>
		/// Vertical twin of HandleHorizontalMovement with the same reverse, accelerate and cap
		/// steps on the Up and Down axis.
		/// </summary>
		private bool HandleVerticalMovement(EDirection direction, float deltaTime)
		{
			if (direction == EDirection.Up || direction == EDirection.Down)
			{
				var axisDirection = DirectionToNavigationDirection(direction);
				float speedLeft;
				var tfs = taggedForces.GetValues(EForceType.Movement);
				var isReversing = IsReverse(direction, movementForce, tfs, out var axisSpeeds);
				if (isReversing)
				{
					// reduce the reverse speed first
					var reverseLen = Mathf.Min(axisSpeeds.absTotal, GetDeceleration() * deltaTime);
					IncrementForce(navigator.GetVectorFromDirection(axisDirection).vector * reverseLen,
						EForceType.Movement, true);
					speedLeft = axisSpeeds.absTotal - reverseLen + GetMaxSpeed();
				}
				else
					speedLeft = GetMaxSpeed() - GetSpeedInDirection(direction);

				if (speedLeft > 0)
				{
					var accelerationLen = Mathf.Min(GetAcceleration() * deltaTime, speedLeft);
					IncrementForce(navigator.GetVectorFromDirection(axisDirection).vector * accelerationLen,
						EForceType.Movement);
				}
				else if (!isReversing)
				{
					// above max speed, decelerate back towards it
					var decelerationLen = Mathf.Min(GetDeceleration() * deltaTime, -speedLeft);
					DecrementForce(navigator.GetVectorFromDirection(axisDirection).vector * decelerationLen,
						EForceType.Movement, true);
				}

				return true;
			}

			// no direction (zero)	
			if ((direction = GetVerticalDirection(movementForce + GetTaggedForce(EForceType.Movement))) != EDirection.None)
			{
				// trigger natural leftover
				var decelerationLen = Mathf.Min(GetSpeedInDirection(EDirection.Up), GetDeceleration() * deltaTime);
				if (decelerationLen > 0)
				{
					DecrementForce(navigator.GetVectorFromDirection(DirectionToNavigationDirection(direction))
						.vector * decelerationLen, EForceType.Movement, true);
				}

				return false;
			}

			return false;
		}

		protected virtual bool CanMove()
		{
			return arePhysicsEnabled;
		}

		/// <summary>
		/// A time scale of zero or below skips the navigator move entirely, leaving the position
		/// and velocity unchanged.
		/// </summary>
		protected virtual bool CanNavigatorProcessMovement()
		{
			return !Time.timeScale.IsApproxOrLess(0);
		}

		public void ResetAllVelocities() => ResetVelocity();

		/// <summary>
		/// Clears velocity and every force, untagged and tagged, of all four types.
		/// </summary>
		protected void ResetVelocity()
		{
			velocity = Vector2.zero;
			movementForce = Vector2.zero;
			gravityForce = Vector2.zero;
			impulseForces = Vector2.zero;
			constantForces = Vector2.zero;
			RemoveTaggedForces(EForceType.Movement);
			RemoveTaggedForces(EForceType.GravityRelated);
			RemoveTaggedForces(EForceType.Impulse);
			RemoveTaggedForces(EForceType.Constant);
		}

		/// <summary>
		/// Off walls, every x component becomes zero. On a wall, x components are instead scaled by
		/// the wall's movementDirection.x. Gravity is only touched when doIncludeGravity is set.
		/// </summary>
		protected void ResetHorizontalVelocity(bool doIncludeGravity = false)
		{
			if (navigator.currentNavigationData == null || !navigator.currentNavigationData.isWall)
			{
				velocity = new Vector2(0, velocity.y);
				movementForce = new Vector2(0, movementForce.y);
				impulseForces = new Vector2(0, impulseForces.y);
				constantForces = new Vector2(0, constantForces.y);
				if (doIncludeGravity)
					gravityForce = new Vector2(0, gravityForce.y);
				ForEachTaggedForce((ftype, ftag, f) =>
				{
					if (doIncludeGravity || ftype != EForceType.GravityRelated)
						return new Vector2(0, f.y);
					else return f;
				});
			}
			else
			{
				// maintain wall related velocities
				var frac = navigator.currentNavigationData.movementDirection.x;
				// Example: with movementDirection.x of 0.5, a velocity of (4,-2) becomes (2,-2).
				velocity = new Vector2(velocity.x * frac, velocity.y);
				movementForce = new Vector2(movementForce.x * frac, movementForce.y);
				impulseForces = new Vector2(impulseForces.x * frac, impulseForces.y);
				constantForces = new Vector2(constantForces.x * frac, constantForces.y);
				if (doIncludeGravity)
					gravityForce = new Vector2(gravityForce.x * frac, gravityForce.y);
				ForEachTaggedForce((ftype, ftag, f) =>
				{
					if (doIncludeGravity || ftype != EForceType.GravityRelated)
						return new Vector2(f.x * frac, f.y);
					else return f;
				});
			}
		}

		/// <summary>
		/// Zeroes y components; gravity is included by default, unlike ResetHorizontalVelocity.
		/// </summary>
		protected void ResetVerticalVelocity(bool doIncludeGravity = true)
		{
			velocity = new Vector2(velocity.x, 0);
			movementForce = new Vector2(movementForce.x, 0);
			impulseForces = new Vector2(impulseForces.x, 0);
			constantForces = new Vector2(constantForces.x, 0);
			if (doIncludeGravity)
				gravityForce = new Vector2(gravityForce.x, 0);
			ForEachTaggedForce((ftype, ftag, f) =>
			{
				if (doIncludeGravity || ftype != EForceType.GravityRelated)
					return new Vector2(f.x, 0);
				else return f;
			});
		}

		/// <summary>
		/// Removes each force's component along the normal. By default it only removes components
		/// pointing into the surface (negative dot), so motion leaving the surface is kept.
		/// </summary>
		protected void ResetVelocityAccordingToNormal(Vector2 normal, bool doIncludeGravity = true,
			bool onlyIfVelocityGoesOppositeFromNormal = true)
		{
			var vel = Vector2.Dot(normal, velocity);
			var mvtF = Vector2.Dot(normal, movementForce);
			var impF = Vector2.Dot(normal, impulseForces);
			var cstF = Vector2.Dot(normal, constantForces);

			if (onlyIfVelocityGoesOppositeFromNormal)
			{
				if (vel < 0)
					velocity -= normal * vel;
				if (mvtF < 0)
					movementForce -= normal * mvtF;
				if (impF < 0)
					impulseForces -= normal * impF;
				if (cstF < 0)
					constantForces -= normal * cstF;
			}
			else
			{
				velocity -= normal * vel;
				movementForce -= normal * mvtF;
				impulseForces -= normal * impF;
				constantForces -= normal * cstF;
			}

			if (doIncludeGravity)
			{
				var g = Vector2.Dot(normal, gravityForce);
				if (!onlyIfVelocityGoesOppositeFromNormal || g < 0)
				{
					// The x part of what remains of gravity moves into movementForce, and
					// gravityForce keeps only y. Example: normal (0.6,0.8) and gravity (0,-5) give
					// g = -4 and remainder (2.4,-1.8), so movement gains (2.4,0) and gravity
					// becomes (0,-1.8).
					var newGravity = gravityForce - normal * g;
					movementForce += new Vector2(newGravity.x, 0);
					newGravity = new Vector2(0, newGravity.y);
					gravityForce = newGravity;
				}
			}

			ForEachTaggedForce((ftype, ftag, f) =>
			{
				if (doIncludeGravity || ftype != EForceType.GravityRelated)
				{
					var proj = Vector2.Dot(normal, f);
					if (!onlyIfVelocityGoesOppositeFromNormal || proj < 0)
						return f - normal * proj;
					else return f;
				}
				else return f;
			});
		}

		protected void ResetGravity()
		{
			gravityForce = Vector2.zero;
			RemoveTaggedForces(EForceType.GravityRelated);
		}

		protected void ResetConstantForces()
		{
			constantForces = Vector2.zero;
			RemoveTaggedForces(EForceType.Constant);
		}

		/// <summary>
		/// Writes to the entry with the same tag, or adds a new one. When doOverride is false and
		/// the tag exists, nothing changes and control is not released.
		/// </summary>
		public void AddTaggedForce(Vector2 force, EForceType type, string tag, bool isOffNavigation, bool doOverride = true)
		{
			if (!arePhysicsEnabled)
				return;
			var foundIndex = taggedForces.FindValue(type, (d) => string.Equals(d.tag, tag, StringComparison.Ordinal));
			bool doAdd;
			if (foundIndex < 0)
			{
				doAdd = true;
				taggedForces.AddValue(type, new TaggedForce {tag = tag, force = force});
			}
			else
			{
				if (doOverride)
				{
					doAdd = true;
					taggedForces.GetValuesUnchecked(type)[foundIndex].force = force;
				}
				else doAdd = false;
			}

			if (doAdd && isOffNavigation)
			{
				navigator.ReleaseControl();
			}
		}

		/// <summary>
		/// Sums the tagged forces of one type; an absent list yields zero.
		/// </summary>
		public Vector2 GetTaggedForce(EForceType type)
		{
			var totalF = Vector2.zero;
			var list = taggedForces.GetValues(type);
			if (list != null)
			{
				for (var i = 0; i < list.Count; i++)
				{
					totalF += list[i].force;
				}
			}

			return totalF;
		}

		/// <summary>
		/// Returns the force of the first entry matching the tag, or zero when none matches.
		/// </summary>
		public Vector2 GetTaggedForce(EForceType type, string tag)
		{
			var index = taggedForces.FindValue(type, (d) => IsForceTagEqual(d.tag, tag));
			return index >= 0 ? taggedForces.GetValuesUnchecked(type)[index].force : Vector2.zero;
		}

		/// <summary>
		/// Walks every type's list; rawVelocity calls this on each read.
		/// </summary>
		public Vector2 GetTotalTaggedForce()
		{
			var totalF = Vector2.zero;
			foreach (var kVal in taggedForces)
			{
				// process each type of force
				for (var i = 0; i < kVal.Value.Count; i++)
				{
					totalF += kVal.Value[i].force;
				}
			}

			return totalF;
		}

		public void RemoveTaggedForce(EForceType type, String tag)
		{
			var index = taggedForces.FindValue(type, (d) => IsForceTagEqual(d.tag, tag));
			if (index >= 0)
				taggedForces.GetValuesUnchecked(type).RemoveAt(index);
		}

		/// <summary>
		/// Removes matching entries from every type.
		/// </summary>
		public void RemoveTaggedForces(String tag)
		{
			taggedForces.RemoveAll((key, val) => IsForceTagEqual(val.tag, tag));
		}

		/// <summary>
		/// Empties the list but keeps the key in the map.
		/// </summary>
		public void RemoveTaggedForces(EForceType type)
		{
			var force = taggedForces.GetValues(type);
			if (force != null)
				force.Clear();
		}

		public void ForEachTaggedForce(EForceType type, Func<Vector2, Vector2> operation)
		{
			if (operation == null)
				return;
			var forces = taggedForces.GetValues(type);
			if (forces != null)
			{
				for (var i = 0; i < forces.Count; i++)
				{
					forces[i].force = operation(forces[i].force);
				}
			}
		}

		public void ForEachTaggedForce(String tag, Func<Vector2, Vector2> operation)
		{
			if (operation == null)
				return;
			foreach (var kVal in taggedForces)
			{
				// process each type of force
				for (var i = 0; i < kVal.Value.Count; i++)
				{
					if (IsForceTagEqual(kVal.Value[i].tag, tag))
						kVal.Value[i].force = operation(kVal.Value[i].force);
				}
			}
		}

		/// <summary>
		/// The operation receives type, tag and current force and returns the replacement; the
		/// reset helpers use it to keep gravity unchanged unless asked to change it.
		/// </summary>
		public void ForEachTaggedForce(Func<EForceType, String, Vector2, Vector2> operation)
		{
			if (operation == null)
				return;
			foreach (var kVal in taggedForces)
			{
				// process each type of force
				for (var i = 0; i < kVal.Value.Count; i++)
				{
					kVal.Value[i].force = operation(kVal.Key, kVal.Value[i].tag, kVal.Value[i].force);
				}
			}
		}

		/// <summary>
		/// Negates the vector, so with onlyIfReversing it hits only forces already moving along the
		/// original vector.
		/// </summary>
		private void DecrementForce(Vector2 total, EForceType type, bool onlyIfReversing = false)
		{
			IncrementForce(-total, type, onlyIfReversing);
		}

		/// <summary>
		/// Splits total among the untagged accumulator and the tagged list of one type, in
		/// proportion to each force's full magnitude. With onlyIfReversing, only forces whose
		/// projection on total is negative take part. The four cases repeat this pattern for each
		/// accumulator.
		/// </summary>
		private void IncrementForce(Vector2 total, EForceType type, bool onlyIfReversing = false)
		{
			if (total.IsApproxEqual(Vector2.zero))
				return;

			float totalLen;
			var tfs = taggedForces.GetValues(type);
			switch (type)
			{
				case EForceType.Movement:
					if (onlyIfReversing)
					{
						var totalDir = total.normalized;
						var projection = Vector2.Dot(movementForce, totalDir);
						if (tfs != null && tfs.Count > 0)
						{
							// Participation uses the sign of the projection, but the share uses
							// the full magnitude, not the projected length.
							var selfNegativeLen = projection < 0 ? movementForce.magnitude : 0;
							totalLen = selfNegativeLen;
							lenBuffer.Clear();
							for (var i = 0; i < tfs.Count; i++)
							{
								var tfProjection = Vector2.Dot(tfs[i].force, totalDir);
								var tfLen = tfs[i].force.magnitude;

								// Zero-length entries are removed before Add, so lenBuffer indices
								// stay aligned with the surviving entries of tfs.
								if (tfLen.IsApproxEqual(0))
								{
									tfs.RemoveAt(i--);
									continue;
								}

								var checkedLen = tfProjection < 0 ? tfLen : 0;
								lenBuffer.Add(checkedLen);
								totalLen += checkedLen;
							}

							// Example: movementForce (3,0), one tagged (1,0) and total (-2,0) give
							// lengths 3 and 1, so the shares are (-1.5,0) and (-0.5,0), leaving
							// (1.5,0) and (0.5,0).
							if (totalLen > 0)
							{
								movementForce += (total * selfNegativeLen / totalLen);
								for (var i = 0; i < tfs.Count; i++)
								{
									tfs[i].force += (total * lenBuffer[i] / totalLen);
								}
							}
						}
						else if (projection < 0)
						{
							movementForce += total;
						}
					}
					else if (tfs != null && tfs.Count > 0)
					{
						// Non-reversing split: every nonzero force takes a share by magnitude, so
						// larger forces absorb more of the change.
						var selfLen = movementForce.magnitude;
						totalLen = selfLen;
						lenBuffer.Clear();
						for (var i = 0; i < tfs.Count; i++)
						{
							var tfLen = tfs[i].force.magnitude;

							if (tfLen.IsApproxEqual(0))
							{
								tfs.RemoveAt(i--);
								continue;
							}

							lenBuffer.Add(tfLen);
							totalLen += tfLen;
						}

						if (totalLen > 0)
						{
							movementForce += (total * selfLen / totalLen);
							for (var i = 0; i < tfs.Count; i++)
							{
								tfs[i].force += (total * lenBuffer[i] / totalLen);
							}
						}
					}
					else
					{
						movementForce += total;
					}

					break;
				// Same split as the movement case, applied to gravityForce and the tagged gravity
				// list.
				case EForceType.GravityRelated:
					if (onlyIfReversing)
					{
						var totalDir = total.normalized;
						var projection = Vector2.Dot(gravityForce, totalDir);

						if (tfs != null && tfs.Count > 0)
						{
							var selfNegativeLen = projection < 0 ? gravityForce.magnitude : 0;
							totalLen = selfNegativeLen;
							lenBuffer.Clear();
							for (var i = 0; i < tfs.Count; i++)
							{
								var tfProjection = Vector2.Dot(tfs[i].force, totalDir);
								var tfLen = tfs[i].force.magnitude;

								if (tfLen.IsApproxEqual(0))
								{
									tfs.RemoveAt(i--);
									continue;
								}

								var checkedLen = tfProjection < 0 ? tfLen : 0;
								lenBuffer.Add(checkedLen);
								totalLen += checkedLen;
							}

							if (totalLen > 0)
							{
								gravityForce += (total * selfNegativeLen / totalLen);
								for (var i = 0; i < tfs.Count; i++)
								{
									tfs[i].force += (total * lenBuffer[i] / totalLen);
								}
							}
						}
						else if (projection < 0)
						{
							gravityForce += total;
						}
					}
					else if (tfs != null && tfs.Count > 0)
					{
						var selfLen = gravityForce.magnitude;
						totalLen = selfLen;
						lenBuffer.Clear();
						for (var i = 0; i < tfs.Count; i++)
						{
							var tfLen = tfs[i].force.magnitude;

							if (tfLen.IsApproxEqual(0))
							{
								tfs.RemoveAt(i--);
								continue;
							}

							lenBuffer.Add(tfLen);
							totalLen += tfLen;
						}

						if (totalLen > 0)
						{
							gravityForce += (total * selfLen / totalLen);
							for (var i = 0; i < tfs.Count; i++)
							{
								tfs[i].force += (total * lenBuffer[i] / totalLen);
							}
						}
					}
					else
					{
						gravityForce += total;
					}

					break;
				// Same split as the movement case, applied to impulseForces and the tagged
				// impulses.
				case EForceType.Impulse:
					if (onlyIfReversing)
					{
						var totalDir = total.normalized;
						var projection = Vector2.Dot(impulseForces, totalDir);
						if (tfs != null && tfs.Count > 0)
						{
							var selfNegativeLen = projection < 0 ? impulseForces.magnitude : 0;
							totalLen = selfNegativeLen;
							lenBuffer.Clear();
							for (var i = 0; i < tfs.Count; i++)
							{
								var tfProjection = Vector2.Dot(tfs[i].force, totalDir);
								var tfLen = tfs[i].force.magnitude;

								if (tfLen.IsApproxEqual(0))
								{
									tfs.RemoveAt(i--);
									continue;
								}

								var checkedLen = tfProjection < 0 ? tfLen : 0;
								lenBuffer.Add(checkedLen);
								totalLen += checkedLen;
							}

							if (totalLen > 0)
							{
								impulseForces += (total * selfNegativeLen / totalLen);
								for (var i = 0; i < tfs.Count; i++)
								{
									tfs[i].force += (total * lenBuffer[i] / totalLen);
								}
							}
						}
						else if (projection < 0)
						{
							impulseForces += total;
						}
					}
					else if (tfs != null && tfs.Count > 0)
					{
						var selfLen = impulseForces.magnitude;
						totalLen = selfLen;
						lenBuffer.Clear();
						for (var i = 0; i < tfs.Count; i++)
						{
							var tfLen = tfs[i].force.magnitude;

							if (tfLen.IsApproxEqual(0))
							{
								tfs.RemoveAt(i--);
								continue;
							}

							lenBuffer.Add(tfLen);
							totalLen += tfLen;
						}

						if (totalLen > 0)
						{
							impulseForces += (total * selfLen / totalLen);
							for (var i = 0; i < tfs.Count; i++)
							{
								tfs[i].force += (total * lenBuffer[i] / totalLen);
							}
						}
					}
					else
					{
						impulseForces += total;
					}

					break;
				// Same split as the movement case, applied to constantForces and the tagged
				// constant forces.
				case EForceType.Constant:
					if (onlyIfReversing)
					{
						var totalDir = total.normalized;
						var projection = Vector2.Dot(constantForces, totalDir);
						if (tfs != null && tfs.Count > 0)
						{
							var selfNegativeLen = projection < 0 ? constantForces.magnitude : 0;
							totalLen = selfNegativeLen;
							lenBuffer.Clear();
							for (var i = 0; i < tfs.Count; i++)
							{
								var tfProjection = Vector2.Dot(tfs[i].force, totalDir);
								var tfLen = tfs[i].force.magnitude;

								if (tfLen.IsApproxEqual(0))
								{
									tfs.RemoveAt(i--);
									continue;
								}

								var checkedLen = tfProjection < 0 ? tfLen : 0;
								lenBuffer.Add(checkedLen);
								totalLen += checkedLen;
							}

							if (totalLen > 0)
							{
								constantForces += (total * selfNegativeLen / totalLen);
								for (var i = 0; i < tfs.Count; i++)
								{
									tfs[i].force += (total * lenBuffer[i] / totalLen);
								}
							}
						}
						else if (projection < 0)
						{
							constantForces += total;
						}
					}
					else if (tfs != null && tfs.Count > 0)
					{
						var selfLen = constantForces.magnitude;
						totalLen = selfLen;
						lenBuffer.Clear();
						for (var i = 0; i < tfs.Count; i++)
						{
							var tfLen = tfs[i].force.magnitude;

							if (tfLen.IsApproxEqual(0))
							{
								tfs.RemoveAt(i--);
								continue;
							}

							lenBuffer.Add(tfLen);
							totalLen += tfLen;
						}

						if (totalLen > 0)
						{
							constantForces += (total * selfLen / totalLen);
							for (var i = 0; i < tfs.Count; i++)
							{
								tfs[i].force += (total * lenBuffer[i] / totalLen);
							}
						}
					}
					else
					{
						constantForces += total;
					}

					break;
			}
		}
		#endregion

		#region nav helpers

		public bool IsTouchingGround()
		{
			return navigator.IsTouchingGround();
		}

		/// <summary>
		/// Reports only grabbable walls; the overload below reports any wall and its side.
		/// </summary>
		public bool IsTouchingWall()
		{
			return navigator.IsTouchingWall() && navigator.currentNavigationData.hit.canGrabWall;
		}

		public bool IsTouchingWall(out bool isLeftWall)
		{
			if (navigator.IsTouchingWall())
			{
				isLeftWall = navigator.currentNavigationData.hit.isLeftWall;
				return true;
			}

			isLeftWall = false;
			return false;
		}

		public bool IsTouchingCeiling()
		{
			return navigator.IsTouchingCeiling();
		}

		public bool IsTouchingAnySurface()
		{
			return navigator.IsTouchingAnySurface();
		}

		public bool IsHookedToMovableNavigation()
		{
			return navigator.IsHookedToMovableNavigation();
		}

		public void HookToMovableNavigation()
		{
			navigator.HookToMovableNavigation();
		}

		public void DetachFromMovableNavigation()
		{
			navigator.DetachFromMovableNavigation();
		}
		#endregion

		#region on navigation events
		/// <summary>
		/// Keeps untagged vertical gravity in the vertical reset, then ResetGravity clears all
		/// gravity, tagged included.
		/// </summary>
		protected virtual void OnTouchGround()
		{
			ResetVerticalVelocity(false);
			ResetGravity();

			InvokeOnTouchGround();
		}

		/// <summary>
		/// A grabbable wall stops all motion through OnGrabWall; any other wall only resets
		/// horizontal velocity, scaled along the wall.
		/// </summary>
		protected virtual void OnTouchWall()
		{
			if (navigator.currentNavigationData.hit.canGrabWall)
				OnGrabWall();
			else
			{
				ResetHorizontalVelocity();
			}
		}

		/// <summary>
		/// Clears every force so the character stays still on the wall.
		/// </summary>
		protected virtual void OnGrabWall()
		{
			ResetVelocity();

			InvokeOnGrabWall();
		}

		/// <summary>
		/// Upward movement is cut and gravity is cleared only when the summed gravity points
		/// against Physics2D.gravity, so a falling character keeps its fall on a ceiling hit.
		/// </summary>
		protected virtual void OnNavigationHit(AreaNavigator.SweepHitWrapper hit)
		{
			Action resetGravityIfUp = () =>
			{
				if (Vector2.Dot(rawVelocity, navigator.config.up) > 0)
					ResetVerticalVelocity(false);
				var totalForce = gravityForce + GetTaggedForce(EForceType.GravityRelated);
				if (Vector2.Dot(Physics2D.gravity, totalForce) < 0)
					ResetGravity();
			};
			// Repeated hits from the surface already being followed are ignored unless they are
			// ceilings.
			if (navigator.currentNavigationData != null && navigator.currentNavigationData.hit.hit.nav == hit.hit.nav)
			{
				// another hit from same surface
				if (hit.type == AreaNavigator.EHitType.Ceiling)
				{
					// special case => we are interested in false ceilings
					resetGravityIfUp();
				}
			}
			else
			{
				// a new hit
				if (hit.type == AreaNavigator.EHitType.Ceiling)
				{
					resetGravityIfUp();
				}
				else if (IsTouchingGround())
				{
					// While grounded, ground hits change nothing; walls reset horizontal velocity
					// and then, like other non-ground hits, remove the motion going into the
					// normal.
					if (hit.type == AreaNavigator.EHitType.Wall)
						ResetHorizontalVelocity(false);
					if (hit.type != AreaNavigator.EHitType.Ground)
						ResetVelocityAccordingToNormal(hit.hit.normal, true);
				}
				else
				{
					ResetVelocityAccordingToNormal(hit.hit.normal, true);
				}
			}

			InvokeOnHit(hit);
		}

		protected virtual void OnResolvedOverlaps(Vector2 offset)
		{
		}

		/// <summary>
		/// Marks the step unsafe, which lets Move snap back when goBackWhenStuck is set.
		/// </summary>
		protected virtual void OnFailedToResolveOverlaps(List<NavAABBOverlapHit> overlaps)
		{
			isInSafePosition = false;
			ResetVelocity();
			InvokeOnOverlaps(overlaps);
		}

		protected virtual void OnResolvedContainment(Vector2 offset)
		{
		}

		protected virtual void OnFailedToResolveContainment(ContainmentHit hit)
		{
			isInSafePosition = false;
			ResetVelocity();
			InvokeOnStuckInsideArea(hit);
		}

		/// <summary>
		/// Turns the motion at a ledge toward a chosen direction while keeping the speed, then
		/// moves the remaining distance and releases the navigator.
		/// </summary>
		protected virtual void OnLedge(Vector2 dir, float distanceLeft)
		{
			Vector2 useDir;
			var len = rawVelocity.magnitude;
			var finalVel = len.IsApproxEqual(0) ? rawVelocity : rawVelocity / len;

			// bind direction to (velocity, dir, -gravity) by always going in or slightly going in the same 
			if (velocity.IsApproxEqual(Vector2.zero))
			{
				if (dir.IsApproxEqual(Vector2.zero))
					useDir = finalVel;
				else
					useDir = dir;
			}
			else if (dir.IsApproxEqual(Vector2.zero))
			{
				if (velocity.IsApproxEqual(Vector2.zero))
					useDir = finalVel;
				else
					useDir = velocity.normalized;
			}
			else
			{
				// more gravity affinity
				var velDir = velocity.normalized;
				// Of the current velocity direction and the ledge direction, picks the one
				// pointing more along gravity.
				var velGrav = Vector2.Dot(velDir, Physics2D.gravity);
				var moveGrav = Vector2.Dot(dir, Physics2D.gravity);
				if (velGrav > moveGrav)
					useDir = velDir;
				else
					useDir = dir;
			}

			// correct direction
			var finalVelocity = useDir * len;
			// Example: rawVelocity (3,0) and useDir (0.6,-0.8) give finalVelocity (1.8,-2.4) and a
			// delta of (-1.2,-2.4); y goes to gravityForce along config.up and x to movementForce
			// along config.right.
			var velocityDelta = finalVelocity - rawVelocity;
			if (!velocityDelta.IsApproxEqual(Vector2.zero))
			{
				var y = velocityDelta.y;
				var x = velocityDelta.x;
				gravityForce += config.up * y;
				movementForce += config.right * x;
			}

			// use up the rest of the distance to avoid slow moving feel
			var addedMove = useDir * distanceLeft;
			// This displacement bypasses the navigator, so it is recorded separately from the
			// navigator's reported delta.
			interalMvtAdded += addedMove;
			transform.position += addedMove.ToVector3();
			navigator.ReleaseControl();
		}

		protected virtual void OnNavigatorReleasedControl()
		{
		}

		/// <summary>
		/// Hooking onto a moving area only holds while on ground or a grabbable wall; otherwise it
		/// detaches at once.
		/// </summary>
		protected virtual void OnHookToMovableNavigation()
		{
			if (!IsTouchingGround() && !IsTouchingWall())
			{
				navigator.DetachFromMovableNavigation();
			}
		}

		/// <summary>
		/// Always allows leaving and continues the remaining distance along rawVelocity; a zero
		/// rawVelocity normalizes to zero, giving no offset.
		/// </summary>
		protected virtual bool CanNavigatorLeaveNavigation(float distanceLeft, out Vector2 movementOffNavigation)
		{
			movementOffNavigation = rawVelocity.normalized * distanceLeft;
			return true;
		}

		protected virtual void OnNavigatorCantKeepMoving()
		{
			ResetVelocity();
		}

		protected virtual void OnOutOfBounds(LightFallRect bounds)
		{
		}

		/// <summary>
		/// Pushes the character off the surface along the hit normal as an off-navigation impulse,
		/// which releases navigator control.
		/// </summary>
		protected virtual void OnSurfaceTypeChanged(AreaNavigator.NavigationMovementData data)
		{
			if (data == null)
				return;
			var useForce = surfaceChangeForce;
			// A MovableNavigationArea on the hit surface adds its pushBackForce to the base
			// strength.
			var movingArea = data.hit.hit.nav != null && data.hit.hit.nav.transform != null ? data.hit.hit.nav.transform.GetComponent<MovableNavigationArea>() : null;
			if (movingArea != null)
			{
				useForce += movingArea.pushBackForce;
			}

			AddForce(data.hit.hit.normal * useForce, EForceType.Impulse, true);
		}

		#endregion

		#region getters
		public static bool IsForceTagEqual(string a, string b)
		{
			return String.Equals(a, b, StringComparison.Ordinal);
		}

		public AreaNavigator.Config GetNavigatorConfig()
		{
			return navigator.config;
		}

		/// <summary>
		/// Ties favor the horizontal axis, and x = 0 counts as Right. Example: (2,-2) gives Right
		/// and (1,-3) gives Down.
		/// </summary>
		public EDirection GetDirectionFromVector(Vector2 v)
		{
			if (v.IsApproxEqual(Vector2.zero))
			{
				return EDirection.None;
			}
			else if (Mathf.Abs(v.x) >= Mathf.Abs(v.y))
			{
				if (v.x >= 0f)
				{
					return EDirection.Right;
				}
				else
				{
					return EDirection.Left;
				}
			}
			else
			{
				if (v.y <= 0f)
				{
					return EDirection.Down;
				}
				else
				{
					return EDirection.Up;
				}
			}
		}

		/// <summary>
		/// An x value within 0.001 of zero counts as no horizontal direction, so tiny leftovers do
		/// not trigger deceleration.
		/// </summary>
		public EDirection GetHorizontalDirection(Vector2 v)
		{
			if (v.IsApproxEqual(Vector2.zero))
			{
				return EDirection.None;
			}
			else if (v.x.IsApproxEqual(0, 0.001f))
			{
				return EDirection.None;
			}
			else
			{
				if (v.x < 0)
				{
					return EDirection.Left;
				}
				else
				{
					return EDirection.Right;
				}
			}
		}

		public EDirection GetVerticalDirection(Vector2 v)
		{
			if (v.IsApproxEqual(Vector2.zero))
			{
				return EDirection.None;
			}
			else if (v.y.IsApproxEqual(0, 0.001f))
			{
				return EDirection.None;
			}
			else
			{
				if (v.y < 0)
				{
					return EDirection.Down;
				}
				else
				{
					return EDirection.Up;
				}
			}
		}


		/// <summary>
		/// Anything other than Up, Down or Left maps to Right, None included.
		/// </summary>
		public AreaNavigator.EDirection DirectionToNavigationDirection(EDirection direction)
		{
			switch (direction)
			{
				case EDirection.Up:
					return AreaNavigator.EDirection.Up;
				case EDirection.Down:
					return AreaNavigator.EDirection.Down;
				case EDirection.Left:
					return AreaNavigator.EDirection.Left;
				default:
					return AreaNavigator.EDirection.Right;
			}
		}
		#endregion
	}
}
