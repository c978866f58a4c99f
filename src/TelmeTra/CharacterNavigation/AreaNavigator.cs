using System;
using System.Collections.Generic;
using UnityEngine;

namespace TelmeTra.CharacterNavigation
{
	/// <summary>
	/// One navigator per collider; it never moves the collider itself but returns offsets from Move
	/// for the caller to apply.
	/// </summary>
	public class AreaNavigator
	{
		/// <summary>
		/// The leave callback is required, because IsValid returns false without it and Move then
		/// just passes the input movement through.
		/// </summary>
		public AreaNavigator(Collider2D collision, Config cfg, CanLeaveNavDelegate onShouldLeaveNavigation)
		{
			// Reused buffer that is cleared and refilled before each sweep that must skip the
			// current and previous nav points.
			sweepIgnorePoints = new List<NavPoint>();
			overlapCache =
				new List<OverlapCacheData>();
			// Throttles containment checks, so they run at most once per configured interval.
			containmentCheckTimer = new TimerWrapper();

			isProcessingMvtInternal = false;
			checkLeaveNavCallback = onShouldLeaveNavigation;
			preFinishMovementCallback = null;
			processMovementCallback = null;

			config = cfg;
			collider = collision;

			// Needs config to be assigned first, because this dereferences it.
			RefreshConfig();
		}

		#region Variables

		/// <summary>
		/// Backing field for isProcessingMovement; the property setter is what flushes the queued
		/// actions.
		/// </summary>
		private bool isProcessingMvtInternal;
		/// <summary>
		/// Actions queued by SafeAction during the walking phase, combined in call order and
		/// cleared after they run.
		/// </summary>
		private Action processMovementCallback { get; set; }

		private CanLeaveNavDelegate checkLeaveNavCallback { get; set; }
		/// <summary>
		/// Set by MoveRecursively when the box should leave its surface; Move invokes it once after
		/// walking and then clears it.
		/// </summary>
		private FinishMovementDelegate preFinishMovementCallback { get; set; }

		/// <summary>
		/// Makes Move attempt HookToMovable only once per surface; it is reset whenever navigation
		/// data is reset or an unhookable surface is registered.
		/// </summary>
		private bool triedHookingToMovable;
		/// <summary>
		/// Transform matrix of the movable surface from the previous frame, used to turn the
		/// contact point into local space before the surface moved.
		/// </summary>
		private Matrix4x4 movableLastMatrix;
		/// <summary>
		/// Surface position from the previous frame; a step contact is released when the surface
		/// has moved since then.
		/// </summary>
		private Vector2 movableLastPos;

		private List<NavPoint> sweepIgnorePoints;
		/// <summary>
		/// Per-overlap line data, kept index-aligned with the unresolved overlap list while the
		/// overlap solver picks its push direction.
		/// </summary>
		private List<OverlapCacheData> overlapCache;

		/// <summary>
		/// Overlap buffers start null and are passed by reference to the overlap test, which fills
		/// them.
		/// </summary>
		private List<int> overlapGridCells;
		private List<NavPoint> overlapNavPoints;
		private List<NavAABBOverlapHit> unresolvedOverlaps;

		/// <summary>
		/// Containment buffers start null; CheckContainment creates them on first use and clears
		/// them on later calls.
		/// </summary>
		private List<int> containmentGridCells;
		private List<NavPoint> containmentNavPoints;
		private List<NavArea> containmentNavAreas;
		private List<LineAndDistance> containmentLinesBuffer;
		private List<LineDistanceAndCorner> unresolvedContainmnetLines;
		private TimerWrapper containmentCheckTimer;
		#endregion

		#region Events

		/// <summary>
		/// Raised with the direction of travel and the distance still left when the walk runs off a
		/// ledge or leaves an outward spike.
		/// </summary>
		public event Action<Vector2, float> onLedge;

		public event Action<Vector2> onResolvedOverlaps;
		/// <summary>
		/// Raised with the list of overlaps the solver could not clear; the list is reused, so
		/// handlers should not keep it.
		/// </summary>
		public event Action<List<NavAABBOverlapHit>> onFailedToResolveOverlaps;

		public event Action<Vector2> onResolvedContainment;
		/// <summary>
		/// Raised with the area that still contains the box and the lines that were found for it.
		/// </summary>
		public event Action<ContainmentHit> onFailedToResolveContainment;

		public event Action onTouchedGround;
		public event Action onTouchedWall;

		/// <summary>
		/// Raised for each classified contact, including contacts that were not taken as the
		/// current surface.
		/// </summary>
		public event Action<SweepHitWrapper> onHit;
		/// <summary>
		/// Raised after the navigation data has been cleared, possibly deferred until the walking
		/// phase ends.
		/// </summary>
		public event Action onLostControl;
		public event Action onHookToMovableNavigation;

		/// <summary>
		/// Raised when the walk stops at the end of a line that is not a ledge and cannot be
		/// continued.
		/// </summary>
		public event Action onCantKeepMoving;
		/// <summary>
		/// Receives the rectangle returned by the grid check when the box lies outside the
		/// navigation grid; the move yields no offset in that case.
		/// </summary>
		public event Action<LightFallRect> onOutOfBounds;
		/// <summary>
		/// Raised with the data whose hit type changed while riding a movable surface, after
		/// control has already been released.
		/// </summary>
		public event Action<NavigationMovementData> onSurfaceTypeChanged;
		#endregion

		/// <summary>
		/// Picks which way to walk along a line from the sign of its direction against the
		/// requested axis. Example: line direction (1,1) with axis right (1,0) gives a dot of 1 and
		/// returns about (0.707,0.707) with start=from; axis left gives -1 and returns about
		/// (-0.707,-0.707) with start=to; a vertical line with axis right gives 0 and returns zero.
		/// </summary>
		public static Vector2 GetMovementDirectionAlongLine(DirectionAndVector direction, LineSegment line,
			out Vector2 lineDirection, out Vector2 start, out Vector2 end)
		{
			lineDirection = line.direction;

			float dot = Vector2.Dot(lineDirection, direction.vector);

			if (dot.IsApproxEqual(0))
			{
				start = line.from;
				end = line.to;
				return Vector2.zero;
			}
			else if (dot > 0)
			{
				start = line.from;
				end = line.to;
				return lineDirection.normalized;
			}
			else
			{
				start = line.to;
				end = line.from;
				return -lineDirection.normalized;
			}
		}

		/// <summary>
		/// Flat means the normal is perpendicular or parallel to the axis within 0.005. Example:
		/// normal (0,1) moving right gives a dot of 0, which is flat; normal (0.707,0.707) gives
		/// 0.707, which is not flat.
		/// </summary>
		public static bool IsFlatSurface(Vector2 normal, DirectionAndVector direction)
		{
			float dot = Vector2.Dot(normal, direction.vector);
			return dot.IsApproxEqual(0, 0.005f) || Mathf.Abs(dot).IsApproxEqual(1, 0.005f);
		}

		/// <summary>
		/// Ascending means the normal faces against the direction of travel. Example: normal
		/// (-0.707,0.707) while moving right gives -0.707, which is ascending; a dot of exactly 0
		/// also counts as ascending.
		/// </summary>
		public static bool IsAscendingSlope(Vector2 normal, DirectionAndVector direction)
		{
			return Vector2.Dot(normal, direction.vector).IsApproxOrLess(0);
		}

		/// <summary>
		/// Queued callbacks run only on the true-to-false transition, then the queue is dropped, so
		/// each queued action runs at most once.
		/// </summary>
		public bool isProcessingMovement
		{
			get => isProcessingMvtInternal;
			private set
			{
				if (isProcessingMvtInternal != value)
				{
					isProcessingMvtInternal = value;
					if (!isProcessingMvtInternal)
					{
						processMovementCallback.SafeInvoke();
						processMovementCallback = null;
					}
				}
			}
		}
		
		/// <summary>
		/// Defers the action while a walk is in progress so the state MoveRecursively reads does
		/// not change under it; otherwise it runs at once.
		/// </summary>
		public void SafeAction(Action callback)
		{
			if (isProcessingMovement) processMovementCallback += callback;
			else callback.SafeInvoke();
		}

		public Config config { get; private set; }
		public Collider2D collider { get; private set; }

		/// <summary>
		/// Null while the box is free; every walking step assumes it is set.
		/// </summary>
		public NavigationMovementData currentNavigationData { get; private set; }
		public bool isHookedToMovable { get; private set; }
		/// <summary>
		/// Shared singleton; when it is null, IsValid fails and Move passes movement through
		/// unchanged.
		/// </summary>
		public NavData data => NavData.Instance;

		public void RefreshConfig()
		{
			config.RefreshCachedData();
		}

		/// <summary>
		/// The collider is dereferenced here rather than null-checked; a zero-width or zero-height
		/// box counts as invalid.
		/// </summary>
		public bool IsValid()
		{
			return data != null &&
			       config != null &&
			       checkLeaveNavCallback != null &&
			       collider.bounds.size.x > 0 &&
			       collider.bounds.size.y > 0;
		}

		/// <summary>
		/// Clearing both hook flags lets the next registered surface try to hook again.
		/// </summary>
		private void ResetNavigationData()
		{
			SafeAction(() =>
			{
				currentNavigationData = null;
				isHookedToMovable = false;
				triedHookingToMovable = false;
			});
		}

		/// <summary>
		/// The reset and the event are queued in that order, so listeners always see cleared data
		/// whether the calls run now or at the end of the walk.
		/// </summary>
		public void ReleaseControl()
		{
			ResetNavigationData();
			SafeAction(() =>
			{
				onLostControl.SafeInvoke();
			});
		}
		
		/// <summary>
		/// Hooks only when a surface with a transform is held, no hook is active yet, and the
		/// surface can ever be moved.
		/// </summary>
		public void HookToMovableNavigation()
		{
			SafeAction(() =>
			{
				if(currentNavigationData == null) return;
				if (currentNavigationData.hit.hit.nav.transform == null || isHookedToMovable)
					return;

				if (currentNavigationData.hit.hit.nav.canEverBeMoved)
				{
					HookToMovable();
				}
			});
		}

		public void DetachFromMovableNavigation()
		{
			// The flag is read now, while clearing it may be deferred until the walk ends.
			if(isHookedToMovable == false) return;

			SafeAction(() =>
			{
				isHookedToMovable = false;
			});
		}
		
		/// <summary>
		/// Records the surface's current position and matrix so the next Move can measure how far
		/// the surface has moved; it assumes a surface with a transform is held.
		/// </summary>
		private void HookToMovable()
		{
			triedHookingToMovable = true;
			isHookedToMovable = true;

			movableLastPos = currentNavigationData.hit.hit.nav.position;
			movableLastMatrix = currentNavigationData.hit.hit.nav.transform.localToWorldMatrix;
			onHookToMovableNavigation.SafeInvoke();
		}
		
		public Vector2 Move(Vector2 movement, EDirection direction, out Vector2 velocityMovement)
		{
			// Public entry point; the overlap check follows the config setting.
			return Move(movement, direction, config.checkOverlaps, out velocityMovement);
		}

		/// <summary>
		/// Returns the offset to apply to the collider this frame and, through velocityMovement,
		/// the part of it that came from real travel rather than corrections. Stages run in a fixed
		/// order: grid check, movable surface, containment, overlaps, free sweep, walk, leave
		/// callback.
		/// </summary>
		private Vector2 Move(Vector2 movement, EDirection direction, bool checkOverlaps, out Vector2 velocityMovement)
		{
			if (!IsValid())
			{
				velocityMovement = movement;
				return movement;
			}

			velocityMovement = Vector3.zero;
			Vector2 result = Vector2.zero;
			// Every later position is this starting box translated by the accumulated result.
			LightFallRect original = collider.bounds;
			if (!data.IsInNavigationGrid(original, out LightFallRect clampedRect))
			{
				onOutOfBounds.SafeInvoke(clampedRect);
				return result;
			}

			// Surfaces that were deactivated are dropped; isProcessingMovement is only set further
			// down, so this release normally takes effect at once.
			if (currentNavigationData != null)
			{
				if (currentNavigationData.hit.hit.nav.isActive == false)
				{
					ReleaseControl();
				}
			}

			//Offset current position based on collider and sweep result
			if (currentNavigationData != null)
			{
				// Snaps the box onto the stored contact point before anything else, so the later
				// stages start from a box that touches its line.
				result += original.OffsetFromColliderToHitTarget(currentNavigationData.hit.hit.point);
			}

			if (currentNavigationData != null)
			{
				// A new requested direction re-derives the walking direction; otherwise a held
				// surface whose line is perpendicular to the old axis takes the dominant axis of
				// the input movement.
				if (direction != currentNavigationData.generalDirection.direction)
				{
					currentNavigationData.SetDirection(this, direction);
				}
				else if (movement.IsApproxEqual(Vector2.zero) == false &&
				         currentNavigationData.movementDirection.IsApproxEqual(Vector2.zero))
				{
					currentNavigationData.SetDirection(this, GetDirectionFromVector(movement));
				}
			}

			if (currentNavigationData != null)
			{
				// The old type and slope flags are kept so the changes caused by the surface's
				// movement can be detected after it is refreshed.
				if (currentNavigationData.hit.hit.nav.isCurrentlyMovable)
				{
					EHitType prevType = currentNavigationData.hit.type;
					bool prevFlat = currentNavigationData.isFlat;
					bool prevAscending = currentNavigationData.isAscending;

					LightFallRect posBeforeMovableSweep = original.TranslateNew(result);
					currentNavigationData.RefreshMovableNavigation(this, posBeforeMovableSweep);

					// A surface that turned, for example, from ground into wall is released, and
					// the new data is passed to listeners, captured before the release clears it.
					if (currentNavigationData.hit.type != prevType)
					{
						NavigationMovementData newData = currentNavigationData;
						ReleaseControl();
						onSurfaceTypeChanged.SafeInvoke(newData);
					}
					else
					{
						// When the slope flipped between ascending and descending, the box has to
						// touch the line with a different corner, so the target point is
						// recomputed with the orientation flag set and the box is shifted by the
						// difference.
						if (prevFlat != currentNavigationData.isFlat ||
						    prevAscending != currentNavigationData.isAscending)
						{
							RectLocalSpacePoint newPt = GetTargetSpaceForNavigationData(currentNavigationData,
								posBeforeMovableSweep.size, movement, true);
							if (!newPt.space.IsApproxEqual(currentNavigationData.hit.hit.point.space) ||
							    !newPt.world.IsApproxEqual(currentNavigationData.hit.hit.point.world))
							{
								Vector2 offset =
									LightfallUtilities.OffsetBetweenPoints(currentNavigationData.hit.hit.point, newPt);
								posBeforeMovableSweep.Translate(offset);
								result += offset;
								CheckForSpikeAndCavityStateChangeUnsafe(movement,
									() => { currentNavigationData.RefreshHitPositionAndLedge(this, posBeforeMovableSweep, newPt, true, false); });
							}
						}

						if (currentNavigationData != null)
						{
							// The first frame on a surface with a transform hooks to it once.
							if (triedHookingToMovable == false &&
							    currentNavigationData.hit.hit.nav.transform != null)
							{
								HookToMovable();
							}

							// Following: the contact point is taken into the surface's old local
							// space, brought back out with the new matrix, and projected back onto
							// the line clamped to its ends.
							if (isHookedToMovable && currentNavigationData.hit.hit.nav.isHookable)
							{
								Vector3 localHitPoint =
									movableLastMatrix
										.inverse //Use previous matrix here cause we want the position in local space before the movement
										.MultiplyPoint3x4(currentNavigationData.hit.hit.point.world);
								movableLastMatrix = currentNavigationData.hit.hit.nav.transform.localToWorldMatrix;
								Vector2 newWorldPos =
									movableLastMatrix.MultiplyPoint3x4(localHitPoint).ToVector2();

								//Perform a clamped projection to the line incase the movable nav transform rotates against the normal of the aabb
								newWorldPos = currentNavigationData.hitLine.ClosestPointOnLine(newWorldPos, true);

								Vector2 maybeMvment = newWorldPos - currentNavigationData.hit.hit.point.world;
								float sqDist = maybeMvment.sqrMagnitude;
								// A jump at or beyond the configured squared distance (100*100 by
								// default, that is 100 units) releases the surface instead of
								// following it.
								if (sqDist >= config.maxSqDistToFollowMovable)
								{
									ReleaseControl();
								}
								else if (!maybeMvment.IsApproxEqual(Vector2.zero))
								{
									// When sweeping is on, the follow motion is swept; a hit
									// shortens it and may register a new surface.
									if (config.sweepMovableMovement &&
									    SweepMovement(posBeforeMovableSweep, maybeMvment, out var moveHit,
										    out Vector2 moveMvt, out bool canKeepMoving))
									{
										maybeMvment = moveMvt;
										newWorldPos = currentNavigationData.hit.hit.point.world + maybeMvment;
										if (moveHit.hit.nav == currentNavigationData.hit.hit.nav)
										{
											result += moveMvt;
											CheckForSpikeAndCavityStateChangeUnsafe(movement,
												() =>
												{
													currentNavigationData.RefreshHitPositionAndLedge(this,
														original.TranslateNew(result),
														new RectLocalSpacePoint()
														{
															pos = currentNavigationData.hit.hit.point.pos,
															space = currentNavigationData.hit.hit.point.space,
															world = currentNavigationData.hit.hit.point.world + moveMvt
														}, true, false);
												});
										}
										else
										{
											result += moveMvt;
											LightFallRect moveNewPos = original.TranslateNew(result);
											CheckForSpikeAndCavityStateChangeUnsafe(movement,
												() =>
												{
													currentNavigationData.RefreshHitPositionAndLedge(this,
														moveNewPos,
														new RectLocalSpacePoint()
														{
															pos = currentNavigationData.hit.hit.point.pos,
															space = currentNavigationData.hit.hit.point.space,
															world = currentNavigationData.hit.hit.point.world + moveMvt
														}, true, false);
												});
										}

										// If the follow motion carried the contact past the line's
										// ends, the surface is released.
										if (!currentNavigationData.hitLine.IsPointOnLineClamped(
											    currentNavigationData.hit.hit.point.world))
										{
											ReleaseControl();
										}
									}
									else
									{
										// With no sweep or no hit, the full follow motion is
										// applied and the contact moves to the transformed point,
										// without ledge detection.
										result += maybeMvment;
										CheckForSpikeAndCavityStateChangeUnsafe(movement,
											() =>
											{
												currentNavigationData.RefreshHitPosition(this, original.TranslateNew(result),
													new RectLocalSpacePoint()
													{
														pos = currentNavigationData.hit.hit.point.pos,
														space = currentNavigationData.hit.hit.point.space,
														world = newWorldPos
													}, true, false);
											});
									}
								}
							}
							else
							{
								//If we're stuck in the current navData area then release control
								if (!posBeforeMovableSweep.IntersectsOrContains(currentNavigationData.hitLine.from,
									currentNavigationData.hitLine.to))
								{
									ReleaseControl();
								}
								else
								{
									// Step contacts are released as soon as the stepped surface
									// has moved since the last frame.
									if (currentNavigationData.hit.isStep)
									{
										if (!currentNavigationData.hit.hit.nav.position.IsApproxEqual(movableLastPos))
										{
											ReleaseControl();
										}
									}
								}
							}

							if (currentNavigationData != null)
							{
								// Recorded every frame so the step check compares against the
								// latest position.
								movableLastPos = currentNavigationData.hit.hit.nav.position;
							}
						}
					}
				}
			}


			//CONTAINMENT CHECK
			bool solvedContainment;
			bool solvedOrNotFailedContainment;
			// Containment runs only when enabled and when the throttle timer has expired; the
			// timer is restarted after each check.
			if (config.checkContainment)
			{
				if (!containmentCheckTimer.IsRunningSafe())
				{
					if (config.doAttemptToResolveContainment)
					{
						solvedContainment =
							AttemptToResolveContainment(original.TranslateNew(result), out Vector2 offsetContain,
								out var failedAreaContain, ref unresolvedContainmnetLines);
						// Treated as fine when no containing area remains or it has no lines;
						// otherwise the failure is reported.
						solvedOrNotFailedContainment = failedAreaContain == null || unresolvedContainmnetLines.Count < 1;

						if (!solvedOrNotFailedContainment)
						{
							onFailedToResolveContainment.SafeInvoke(new ContainmentHit(failedAreaContain,
								unresolvedContainmnetLines));
						}
						else if (solvedContainment)
						{
							onResolvedContainment.SafeInvoke(offsetContain);
						}

						result += offsetContain;
					}
					else
					{
						Vector2 offsetContain = Vector2.zero;
						// Check-only mode: a containing area that has a polygon and lines is
						// reported as a failure and no offset is applied.
						NavArea failedAreaContain = CheckContainment(original.TranslateNew(result),
							ref unresolvedContainmnetLines,
							ref containmentGridCells, ref containmentNavPoints, ref containmentNavAreas,
							ref containmentLinesBuffer,
							out ComplexPolygon containPoly);
						solvedContainment = failedAreaContain != null && containPoly != null &&
						                    unresolvedContainmnetLines.Count > 0;
						if (solvedContainment)
						{
							solvedOrNotFailedContainment = false;
							onFailedToResolveContainment.SafeInvoke(new ContainmentHit(failedAreaContain,
								unresolvedContainmnetLines));
						}
						else
						{
							solvedOrNotFailedContainment = true;
						}
					}

					// Uses fixed time or regular time depending on how the grid updates its cells.
					containmentCheckTimer.StartAutoTimer(config.containmentCheckInterval, null, true,
						data.updateCellsOnFixedUpdate
							? GameUpdate.ETimerType.FixedTime
							: GameUpdate.ETimerType.Time);
				}
				else
				{
					solvedContainment = false;
					solvedOrNotFailedContainment = true;
				}
			}
			else
			{
				solvedContainment = false;
				solvedOrNotFailedContainment = true;
			}

			if (!solvedOrNotFailedContainment)
			{
				// A containment failure ends the frame here; overlaps and movement are skipped.
				return result;
			}
			
			//OVERLAP CHECK
			bool hasAttemptedOverlap;
			bool resolvedOrNotFailed;

			if (checkOverlaps)
			{
				// The solver's offset is applied even when overlaps remain, so a partial push
				// still counts.
				hasAttemptedOverlap = AttemptToResolveOverlaps(original.TranslateNew(result), out Vector2 offset,
					out SweepHitWrapper sweepHit, ref unresolvedOverlaps);
				resolvedOrNotFailed = unresolvedOverlaps.Count < 1;
				result += offset;

				if (!resolvedOrNotFailed)
				{
					onFailedToResolveOverlaps.SafeInvoke(unresolvedOverlaps);
				}
				else if (hasAttemptedOverlap)
				{
					if (sweepHit != null && sweepHit.hit.hasHit)
					{
						// The solver reset the navigation data, so the contact it found is
						// registered again at the pushed position.
						RegisterHitForNavigationMovement(sweepHit, original.TranslateNew(result), direction);
					}

					onResolvedOverlaps.SafeInvoke(offset);
				}
			}
			else
			{
				hasAttemptedOverlap = false;
				resolvedOrNotFailed = true;
			}

			if (!resolvedOrNotFailed)
			{
				// Unresolved overlaps end the frame before any movement.
				return result;
			}
			
			//MOVEMENT
			if (currentNavigationData != null && (currentNavigationData.isGround == false) &&
			    (currentNavigationData.isWall == false || !currentNavigationData.hit.canGrabWall))
			{
				if (!Vector2.Dot(currentNavigationData.hit.hit.normal, movement).IsApproxOrLess(0f))
				{
					ReleaseControl();
				}
			}

			// Free box: sweep the whole movement; a hit consumes part of it and may register a new
			// surface, so the leftover can be walked along it.
			if (currentNavigationData == null)
			{
				LightFallRect sweepPos = original.TranslateNew(result);
				if (SweepOffNavigation(sweepPos, movement, direction, out SweepHitWrapper data, out Vector2 sweepMvt,
					    out bool sweepCanKeepMoving))
				{
					result += sweepMvt;
					velocityMovement += sweepMvt;
					movement -= sweepMvt;
					if (sweepCanKeepMoving == false)
					{
						// The sweep asked to stop, for example when moving straight into a floor
						// from above.
						return result;
					}
				}
				else
				{
					// No contact at all: the full movement is both the offset and the velocity.
					velocityMovement += movement;
					return movement + result;
				}
			}

			// A hit that was not accepted as a surface, such as ground above step height, leaves
			// the box free at the contact.
			if (currentNavigationData == null)
			{
				return result;
			}

			// From here until the flag is cleared, SafeAction calls are queued instead of run.
			isProcessingMovement = true;

			//Move across the navigation line
			float distance = Mathf.Abs(Vector2.Dot(movement, currentNavigationData.generalDirection.vector));
			float spikeDistance = Mathf.Abs(Vector2.Dot(movement, currentNavigationData.spikeMovementAxis));
			Vector2 prevPos = result;
			MoveRecursively(original, distance, spikeDistance, ref result, movement);
			velocityMovement += result - prevPos;

			// Runs the leave request after walking, from the final position, and adds its offset
			// to both result and velocity.
			if (preFinishMovementCallback != null)
			{
				if (preFinishMovementCallback.Invoke(original.TranslateNew(result), out Vector2 offsetMvt))
				{
					result += offsetMvt;
					velocityMovement += offsetMvt;
				}

				preFinishMovementCallback = null;
			}

			// Dropping the flag flushes every action queued during the walk, such as releases and
			// onLostControl.
			isProcessingMovement = false;

			return result;
		}

		/// <summary>
		/// Spends the walk budget in steps, each of which aligns the box with the line, walks
		/// toward the line's end, or hops to the next line. moveIteration counts steps that move
		/// and totalIteration counts every call including hops, capped at 5 and 20 by default.
		/// </summary>
		private void MoveRecursively(LightFallRect original, float distance, float spikeMaxDistance, ref Vector2 currentMovement,
			Vector2 originalMovement, int moveIteration = 0, int totalIteration = 0)
		{
			if (distance.IsApproxOrLess(0)) return;
			if (moveIteration >= config.maxMoveSolverIterations) return;
			if (totalIteration >= config.maxTotalSolverIterations) return;

			//Go to other line segment if we're at the end of the current one
			if (currentNavigationData.isAtTheEndOfTheLine)
			{
				if (currentNavigationData.isLedge == false && currentNavigationData.canKeepMoving)
				{
					NavAABBSweepHit orHit = currentNavigationData.hit.hit;
					orHit.nav = currentNavigationData.nextNavPoint;
					orHit.CalculateNormal();
					if (!RegisterAndInitializeHitForNavigationMovement(orHit, currentNavigationData.hit.step,
						    original.TranslateNew(currentMovement), currentNavigationData.generalDirection.direction, false
						    ))
					{
						return;
					}

					MoveRecursively(original, distance, spikeMaxDistance, ref currentMovement, originalMovement,
						moveIteration,
						totalIteration + 1);
					return;
				}
			}

			// The box must first be aligned with the line, for example turning the leading corner
			// onto a slope, before it can walk along it.
			RectLocalSpacePoint targetPos = GetTargetSpaceForNavigationData(currentNavigationData, original.size,
				originalMovement);
			Vector2 vectorToTarget = LightfallUtilities.OffsetBetweenPoints(currentNavigationData.hit.hit.point,
				targetPos);

			if (!vectorToTarget.IsApproxEqual(Vector2.zero))
			{
				// On an outward spike, the alignment may use only the smaller of the spike budget
				// and the walk budget.
				float mayMoveMax = currentNavigationData.hit.isOutwardSpike
					? Mathf.Min(spikeMaxDistance, distance)
					: distance;
				if (mayMoveMax.IsApproxOrLess(0))
				{
					return;
				}

				if (config.sweepCornerMovement && SweepMovement(original.TranslateNew(currentMovement),
					    vectorToTarget.normalized * mayMoveMax, out SweepHitWrapper cornerMoveHit,
					    out Vector2 sweepMvt,
					    out bool keepGoing))
				{
					// The budget shrinks by the distance actually swept.
					float mvtLength = Mathf.Sqrt(cornerMoveHit.hit.sqDistance);
					distance -= mvtLength;
					spikeMaxDistance = Mathf.Max(0, spikeMaxDistance - mvtLength);
					currentMovement += sweepMvt;
					if (keepGoing)
					{
						MoveRecursively(original, distance, spikeMaxDistance, ref currentMovement, originalMovement,
							moveIteration + 1,
							totalIteration + 1);
					}
				}
				else
				{
					// Holds the plain length of the correction, not a squared one. Example:
					// correction 0.3 with budget 1 applies in full and leaves 0.7; with budget 0.1
					// the fraction is 0.1/0.3, about 0.33, and the budget drops to 0.
					float sqMvtToCorner = vectorToTarget.magnitude;
					RectLocalSpacePoint finalPos;
					if (sqMvtToCorner.IsApproxOrLess(mayMoveMax))
					{
						distance -= sqMvtToCorner;
						spikeMaxDistance = Mathf.Max(0, spikeMaxDistance - sqMvtToCorner);
						currentMovement += vectorToTarget;
						finalPos = targetPos;
					}
					else
					{
						// A partial correction interpolates both the box-local and the world
						// target by the same fraction and uses up the whole budget.
						float subAlpha = mayMoveMax / sqMvtToCorner;
						currentMovement += vectorToTarget * subAlpha;

						distance = 0;
						spikeMaxDistance = 0;
						Vector2 space = targetPos.space - currentNavigationData.hit.hit.point.space;
						Vector2 world = targetPos.world - currentNavigationData.hit.hit.point.world;
						Vector2 spaceTarget = currentNavigationData.hit.hit.point.space + space * subAlpha;
						Vector2 worldTarget = currentNavigationData.hit.hit.point.world + world * subAlpha;

						// The box-local position is rebuilt from the interpolated normalised space
						// and the box size.
						finalPos = new RectLocalSpacePoint(
							Vector2.Scale(spaceTarget, original.size),
							spaceTarget,
							worldTarget);
					}

					LightFallRect endPos = original.TranslateNew(currentMovement);
					// The remaining travel is passed so that leaving a spike reports a ledge in
					// the right direction: the axis direction on a spike, the line direction
					// otherwise.
					CheckForSpikeAndCavityStateChangeUnsafe(
						(currentNavigationData.hit.isOutwardSpike
							? currentNavigationData.generalDirection.vector
							: currentNavigationData.movementDirection) * distance,
						() => { currentNavigationData.RefreshHitPosition(this, endPos, finalPos, true, false); });
					MoveRecursively(original, distance, spikeMaxDistance, ref currentMovement, originalMovement,
						moveIteration + 1,
						totalIteration + 1);
				}

				return;
			}

			// Step data only serves to pull the box onto the step; once aligned it is dropped.
			currentNavigationData.hit.RemoveStepData();

			// A ledge ends the walk and hands the remaining distance to listeners.
			if (currentNavigationData.isLedge)
			{
				onLedge.SafeInvoke(currentNavigationData.movementDirection, distance);
				return;
			}

			// Reaching the end of a line that was not hopped past, and is not a ledge, means the
			// box is blocked.
			if (currentNavigationData.isAtTheEndOfTheLine)
			{
				onCantKeepMoving.SafeInvoke();
				return;
			}

			//may have moved enough to grab another surface
			float impulseForce;
			Vector2 oppositeDir;
			if (currentNavigationData.isGround)
			{
				impulseForce = config.minUpwardsForceToLeaveGround;
				oppositeDir = config.up;
			}
			else if (currentNavigationData.isCeiling)
			{
				impulseForce = config.minDownwardsForceToLeaveCeiling;
				oppositeDir = config.down;
			}
			else if (currentNavigationData.isWall)
			{
				impulseForce = config.minOppositeForceToLeaveWall;
				// A left wall has its normal facing right, so leaving it means pushing right.
				oppositeDir = currentNavigationData.hit.isLeftWall ? config.right : config.left;
			}
			else
			{
				impulseForce = 0;
				oppositeDir = config.up;
			}

			Vector2 originalNormalized = originalMovement.normalized;
			if (!(Vector2.Dot(originalNormalized, currentNavigationData.hit.hit.normal).IsApproxOrLess(impulseForce)) &&
			    !(Vector2.Dot(originalNormalized, oppositeDir).IsApproxOrLess(impulseForce))
			   )
			{
				// The callback decides whether to leave, given the remaining distance; a zero
				// offset releases without a sweep, and either way the walk stops here.
				if (checkLeaveNavCallback(distance, out Vector2 mvt))
				{
					if (mvt.IsApproxEqual(Vector2.zero) == false)
					{
						// Deferred to the end of Move: it drops the surface directly, sweeps off
						// it while skipping the old and previous nav points, and returns the sweep
						// offset, or releases (still deferred) and returns the full offset when
						// nothing is hit. It always returns true, so the offset is always applied.
						preFinishMovementCallback = (LightFallRect pos, out Vector2 navMvt) =>
						{
							sweepIgnorePoints.Clear();
							sweepIgnorePoints.Add(currentNavigationData.hit.hit.nav);
							sweepIgnorePoints.Add(currentNavigationData.previousNavPoint);
							EDirection dir =
								currentNavigationData.generalDirection
									.direction; //We've either given our direction or the same one is pressed
							currentNavigationData = null;
							if (SweepOffNavigation(pos, mvt, dir, out var data, out var offsetMvt,
								    out bool canKeepMvt,
								    sweepIgnorePoints))
							{
								navMvt = offsetMvt;
							}
							else
							{
								ReleaseControl();
								navMvt = mvt;
							}

							return true;
						};
					}
					else
					{
						ReleaseControl();
					}

					return;
				}
			}

			// A walking axis perpendicular to the line leaves nothing to walk.
			if (currentNavigationData.movementDirection.IsApproxEqual(Vector2.zero))
			{
				return;
			}
			
			//SWEEP CHECK
			LineSegment currentLine = currentNavigationData.hitLine;
			float distanceToLineEnd = currentLine.DistanceFromPointToEndOfLine(currentNavigationData.hit.hit.point.world, currentNavigationData.movementDirection);
			// Never walks past the line's end in one step. Example: budget 5 with 2 left on the
			// line moves 2, and the next call hops to the next line.
			float moveDistance = distanceToLineEnd < distance ? distanceToLineEnd : distance;
			Vector2 movement = currentNavigationData.movementDirection * moveDistance;

			// The walk along the line is swept; a hit shortens it and may switch surfaces.
			if (SweepMovement(original.TranslateNew(currentMovement), movement, out SweepHitWrapper hit, out Vector2 sweepMovement, out bool sweepKeepGoing))
			{
				float hitMvt = Mathf.Sqrt(hit.hit.sqDistance);
				distance -= Mathf.Sqrt(hit.hit.sqDistance);
				spikeMaxDistance = Mathf.Max(0, spikeMaxDistance - hitMvt);
				currentMovement += sweepMovement;

				if (sweepKeepGoing)
				{
					MoveRecursively(original, distance, spikeMaxDistance, ref currentMovement, originalMovement,
						moveIteration + 1,
						totalIteration + 1);
				}
			}
			else
			{
				// Without a hit the whole step is taken, and the contact's world point is moved by
				// the same amount with step and ledge detection.
				distance -= moveDistance;
				spikeMaxDistance = Mathf.Max(0, spikeMaxDistance - moveDistance);
				distanceToLineEnd -= moveDistance;
				currentMovement += movement;

				LightFallRect newPos = original.TranslateNew(currentMovement);
				CheckForSpikeAndCavityStateChangeUnsafe(
					(currentNavigationData.hit.isOutwardSpike
						? currentNavigationData.generalDirection.vector
						: currentNavigationData.movementDirection) * distance,
					() => { currentNavigationData.RefreshHitPositionAndLedge(this, newPos, new RectLocalSpacePoint()
						{
							pos = currentNavigationData.hit.hit.point.pos,
							space = currentNavigationData.hit.hit.point.space,
							world = currentNavigationData.hit.hit.point.world + movement
						}, true); });
				MoveRecursively(original, distance, spikeMaxDistance, ref currentMovement, originalMovement,
					moveIteration + 1,
					totalIteration + 1);
			}
		}

		/// <summary>
		/// Sweeps from a held surface, skipping its own nav point and the previous one so the box
		/// does not hit the line it stands on. It returns true on a hit with the offset to the
		/// contact; otherwise the offset is the full movement and it returns false.
		/// </summary>
		private bool SweepMovement(LightFallRect aabb, Vector2 movement, out SweepHitWrapper hit, out Vector2 offset,
			out bool canKeepMoving)
		{
			sweepIgnorePoints.Clear();
			sweepIgnorePoints.Add(currentNavigationData.hit.hit.nav);
			sweepIgnorePoints.Add(currentNavigationData.previousNavPoint);

			if (data.AABBSweepTest(aabb, movement, sweepIgnorePoints, out NavAABBSweepHit sweepHit,
				    config.drawSweeps))
			{
				hit = FindBestHit(sweepHit, currentNavigationData.generalDirection.direction);
				offset = aabb.OffsetFromColliderToHitTarget(hit.hit.point);

				// A hit that resolves back to the current nav point stops movement without
				// re-registering; when FindBestHit redirected the raw hit there, the raw contact
				// is still reported as a detached wrapper.
				if (hit.hit.nav == currentNavigationData.hit.hit.nav) //Same data as before so we dont register it
				{
					canKeepMoving = false;
					if (sweepHit.nav != hit.hit.nav)
					{
						onHit.SafeInvoke(new SweepHitWrapper(sweepHit, null,
							FindHitType(sweepHit, out bool canGrab), canGrab, ENullableDirection.None,
							ENullableDirection.None,
							currentNavigationData, config.right));
					}
				}
				else
				{
					LightFallRect newPos = aabb.TranslateNew(offset);
					bool prevIsWall = currentNavigationData.isWall;
					if (RegisterHitForNavigationMovement(hit, newPos, currentNavigationData.generalDirection.direction)
						)
					{
						// After switching surfaces, the walk continues unless a non-wall surface
						// just met a grabbable wall.
						canKeepMoving = prevIsWall ||
						                hit.type != EHitType.Wall ||
						                !hit.canGrabWall;
					}
					else
					{
						// A rejected hit stops the walk but still moves the current contact by the
						// swept offset, with the unswept part used for ledge reporting.
						canKeepMoving = false;
						RectLocalSpacePoint pos = new RectLocalSpacePoint()
						{
							pos = currentNavigationData.hit.hit.point.pos,
							space = currentNavigationData.hit.hit.point.space,
							world = currentNavigationData.hit.hit.point.world + offset
						};
						CheckForSpikeAndCavityStateChangeUnsafe(movement - offset,
							() => { currentNavigationData.RefreshHitPositionAndLedge(this, newPos, pos, true); });
					}
				}

				return true;
			}

			hit = null;
			offset = movement;
			canKeepMoving = true;
			return false;
		}

		/// <summary>
		/// Sweep used while free or when leaving a surface. The hit is always offered for
		/// registration, with a hit event and without same-type replacement, and the direction
		/// passed in may be redirected before that. With no hit the offset is zero, unlike
		/// SweepMovement, so callers add the movement themselves.
		/// </summary>
		private bool SweepOffNavigation(LightFallRect aabb, Vector2 movement, EDirection direction,
			out SweepHitWrapper hit,
			out Vector2 offset, out bool canKeepMoving, List<NavPoint> toIgnore = null)
		{
			if (data.AABBSweepTest(aabb, movement, toIgnore, out NavAABBSweepHit sweepHit, config.drawSweeps))
			{
				hit = FindBestHit(sweepHit, direction);
				offset = aabb.OffsetFromColliderToHitTarget(hit.hit.point);
				hit.EnsureInitialization(this, aabb.TranslateNew(offset));
				switch (hit.type)
				{
					case EHitType.None:
					case EHitType.Ground:
					default:
						// Ground reached with the box's bottom while falling: a sideways part
						// above 0.05 turns the walk sideways and continues, otherwise it stops.
						// Example: movement (-0.5,-1) has 0.5 along left, so the direction becomes
						// Left; movement (0,-1) stops.
						if (hit.hit.point.space.y.IsApproxOrLess(0) && direction == EDirection.Down)
						{
							//Hitting the bottom of a wall should only apply if we're moving towards it
							//Otherwise just like continue onwards to find a potential closeby ceiling or whatever
							float sideMvt = Vector2.Dot(movement, config.left);
							if (!sideMvt.IsApproxEqual(0, 0.05f))
							{
								canKeepMoving = true;
								if (sideMvt > 0)
								{
									direction = EDirection.Left;
								}
								else
								{
									direction = EDirection.Right;
								}
							}
							else
							{
								canKeepMoving = false;
							}
						}
						else
						{
							canKeepMoving = true;
						}

						break;
					case EHitType.Ceiling:
						// Same rule for a ceiling reached with the box's top while moving up.
						if (hit.hit.point.space.y.IsApproxOrMore(1) && direction == EDirection.Up)
						{
							//Hitting the bottom of a wall should only apply if we're moving towards it
							//Otherwise just like continue onwards to find a potential closeby ceiling or whatever
							float sideMvt = Vector2.Dot(movement, config.left);
							if (!sideMvt.IsApproxEqual(0, 0.05f))
							{
								canKeepMoving = true;
								if (sideMvt > 0)
								{
									direction = EDirection.Left;
								}
								else
								{
									direction = EDirection.Right;
								}
							}
							else
							{
								canKeepMoving = false;
							}
						}
						else
						{
							canKeepMoving = true;
						}

						break;
					case EHitType.Wall:
						// Same rule for walls, using the vertical part of the movement to choose
						// Down or Up.
						if (hit.isLeftWall)
						{
							if (hit.hit.point.space.x.IsApproxOrLess(0) && direction == EDirection.Left)
							{
								//Hitting the bottom of a wall should only apply if we're moving towards it
								//Otherwise just like continue onwards to find a potential closeby ceiling or whatever
								float sideMvt = Vector2.Dot(movement, config.down);
								if (!sideMvt.IsApproxEqual(0, 0.05f))
								{
									canKeepMoving = true;
									if (sideMvt > 0)
									{
										direction = EDirection.Down;
									}
									else
									{
										direction = EDirection.Up;
									}
								}
								else
								{
									canKeepMoving = false;
								}
							}
							else
							{
								canKeepMoving = true;
							}
						}
						else
						{
							if (hit.hit.point.space.x.IsApproxOrMore(1) && direction == EDirection.Right)
							{
								//Hitting the bottom of a wall should only apply if we're moving towards it
								//Otherwise just like continue onwards to find a potential closeby ceiling or whatever
								float sideMvt = Vector2.Dot(movement, config.down);
								if (!sideMvt.IsApproxEqual(0, 0.05f))
								{
									canKeepMoving = true;
									if (sideMvt > 0)
									{
										direction = EDirection.Down;
									}
									else
									{
										direction = EDirection.Up;
									}
								}
								else
								{
									canKeepMoving = false;
								}
							}
							else
							{
								canKeepMoving = true;
							}
						}

						break;
				}


				RegisterPreInitializedHitForNavigationMovement(hit, direction, true, false);

				return true;
			}

			hit = null;
			offset = Vector2.zero;
			canKeepMoving = true;
			return false;
		}

		#region Public Utils

		/// <summary>
		/// The touch queries all report false while the navigator is invalid.
		/// </summary>
		public bool IsTouchingGround()
		{
			if (!IsValid())
				return false;

			return currentNavigationData != null && currentNavigationData.isGround;
		}

		public bool IsTouchingWall()
		{
			if (!IsValid())
				return false;

			return currentNavigationData != null && currentNavigationData.isWall;
		}

		public bool IsTouchingCeiling()
		{
			if (!IsValid())
				return false;

			return currentNavigationData != null && currentNavigationData.isCeiling;
		}

		public bool IsTouchingAnySurface()
		{
			return IsValid() && currentNavigationData != null;
		}

		public bool IsHookedToMovableNavigation()
		{
			return IsValid() && isHookedToMovable;
		}


		#endregion

		#region Private Methods

		/// <summary>
		/// Null-guarded wrapper around the check below.
		/// </summary>
		private void HandleSpikeAndCavityStateChange(Vector2 mvt, Action action)
		{
			if (currentNavigationData == null)
				return;
			
			CheckForSpikeAndCavityStateChangeUnsafe(mvt, action);
		}

		/// <summary>
		/// Requires currentNavigationData to be set. It snapshots the spike and cavity flags, runs
		/// the refresh, and reports only transitions: entering a spike or cavity fires touch and
		/// hit events, and leaving an outward spike fires onLedge. Example: mvt (3,4) reports
		/// direction (0.6,0.8) and length 5; a length near zero passes the raw vector.
		/// </summary>
		private void CheckForSpikeAndCavityStateChangeUnsafe(Vector2 mvt, Action action)
		{
			if (action == null)
				return;
			
			bool wasInward = currentNavigationData.hit.isInwardCavity;
			bool wasOutward = currentNavigationData.hit.isOutwardSpike;
			EHitType prevType = currentNavigationData.hit.type;

			action(); //Refersh whatever data you want to refresh

			if (wasOutward != currentNavigationData.hit.isOutwardSpike ||
			    wasInward != currentNavigationData.hit.isInwardCavity)
			{
				if (currentNavigationData.hit.isOutwardSpike || currentNavigationData.hit.isInwardCavity)
				{
					switch (currentNavigationData.hit.type)
					{
						case EHitType.None:
							break;
						case EHitType.Ground:
							onTouchedGround.SafeInvoke();
							break;
						case EHitType.Wall:
							onTouchedWall.SafeInvoke();
							break;
					}

					onHit.SafeInvoke(currentNavigationData.hit);
				}
				else if (wasOutward)
				{
					float length = mvt.magnitude;
					onLedge.SafeInvoke(length.IsApproxEqual(0, 0.001f) ? mvt : (mvt / length), length);
				}
			}
		}

		/// <summary>
		/// Returns true when the solver moved the box; the navigation data is then reset so Move
		/// can register the solver's contact at the final position.
		/// </summary>
		private bool AttemptToResolveOverlaps(LightFallRect rect, out Vector2 offset, out SweepHitWrapper sweepHit,
			ref List<NavAABBOverlapHit> unresolved)
		{
			if (unresolved == null)
			{
				unresolved = new List<NavAABBOverlapHit>();
			}
			else
			{
				unresolved.Clear();
			}

			offset = Vector2.zero;
			sweepHit = null;
			data.AABBOverlapTest(rect.TranslateNew(offset), ref overlapGridCells, ref overlapNavPoints, ref unresolved,
				config.overlapTolerance, config.drawOverlaps);

			if (ResolveOverlapsRecursively(rect, ref offset, ref sweepHit, ref unresolved))
			{
				ResetNavigationData();
				return true;
			}

			return false;
		}

		/// <summary>
		/// Pushes the box out of overlapping edges, re-testing after each push. Hitting the
		/// iteration cap (3 by default) returns true even if overlaps remain, because Move checks
		/// the unresolved count separately; an empty list returns true only if some push already
		/// happened.
		/// </summary>
		private bool ResolveOverlapsRecursively(LightFallRect original, ref Vector2 offset, ref SweepHitWrapper sweepHit,
			ref List<NavAABBOverlapHit> unresolved,
			int iteration = 0, bool ignoreReverse = false)
		{
			if (iteration >= config.maxOverlapSolverIterations)
				return true;
			if (unresolved.Count < 1)
				return iteration > 0;

			LightFallRect posAfterOffset = original.TranslateNew(offset);
			Vector2 reversePush = Vector2.zero;

			// Sums the normals of the real overlaps, dropping entries without a hit, and adds the
			// current surface's normal weighted by the box width for ground or ceiling and by the
			// height for walls.
			if (!ignoreReverse)
			{
				for (int i = 0; i < unresolved.Count; i++)
				{
					if (unresolved[i].hasHit) reversePush += unresolved[i].overlapSegment.unnormalizedNormal;
					else unresolved.RemoveAt(i--);
				}

				if (unresolved.Count < 1)
				{
					return true;
				}
				
				if (currentNavigationData != null)
				{
					reversePush += currentNavigationData.hit.hit.normal *
					               (currentNavigationData.hit.type == EHitType.Ceiling ||
					                currentNavigationData.hit.type == EHitType.Ground
						               ? posAfterOffset.width
						               : posAfterOffset.height);
				}
			}

			overlapCache.Clear();

			//Check in which direction we should move to ahve the least overlap based on the unresolved list and also how to locally align us better with it if we can
			Vector2 pushOutDir;
			float pushOutDist;
			bool sweepPushOut;
			
			// Near-zero pushes mean the normals cancel, for example when squeezed between opposite
			// lines, so the box slides along the longest line instead.
			if (reversePush.IsApproxEqual(Vector2.zero, 0.05f))
			{
				sweepPushOut = false;
				float maxLength = float.MinValue;
				NavPoint maxNav = null;
				LineSegment maxLine = null;
				Vector2 maxNormal = Vector2.zero;
				// Caches each overlapping line, index-aligned with the unresolved list, while
				// finding the longest one.
				for (int i = 0; i < unresolved.Count; i++)
				{
					LineSegment line = unresolved[i].GetNavLine();
					OverlapCacheData data = new OverlapCacheData()
					{
						line = line,
						sqLength = line.sqLength,
						normal = line.normal,
						dir = line.direction
					};
					overlapCache.Add(data);
					if (overlapCache[i].sqLength > maxLength)
					{
						maxLength = overlapCache[i].sqLength;
						maxNav = unresolved[i].nav;
						maxLine = line;
						maxNormal = overlapCache[i].normal;
					}
				}

				if (currentNavigationData != null)
				{
					float curSqLength = currentNavigationData.hitLine.sqLength;
					if (curSqLength > maxLength)
					{
						maxLength = curSqLength;
						maxNav = currentNavigationData.hit.hit.nav;
						maxLine = currentNavigationData.hitLine;
						maxNormal = currentNavigationData.hit.hit.normal;
					}
				}

				// The second line must belong to another nav point and have a normal that differs
				// by more than 0.05.
				float secondMaxLength = float.MinValue;
				LineSegment secondLine = null;
				Vector2 secondNormal = Vector2.zero;
				for (int i = 0; i < unresolved.Count; i++)
				{
					if (unresolved[i].nav == maxNav) continue;
					if ((overlapCache[i].normal - maxNormal).IsApproxEqual(Vector2.zero, 0.05f)) continue;

					if (overlapCache[i].sqLength > secondMaxLength)
					{
						secondMaxLength = overlapCache[i].sqLength;
						secondLine = overlapCache[i].line;
						secondNormal = overlapCache[i].normal;
					}
				}
				
				if (currentNavigationData != null)
				{
					if (currentNavigationData.hit.hit.nav != maxNav)
					{
						if (!(currentNavigationData.hit.hit.normal - maxNormal).IsApproxEqual(Vector2.zero, 0.05f))
						{
							if ((currentNavigationData.hitLine.sqLength > secondMaxLength))
							{
								secondMaxLength = currentNavigationData.hitLine.sqLength;
								secondLine = currentNavigationData.hitLine;
								secondNormal = currentNavigationData.hit.hit.normal;
							}

						}
					}
				}

				// With two lines, the second one is oriented so its "to" end is the one nearer the
				// longest line's end along its direction. dotA measures from the longest line's
				// start to the second line's start and dotB from the second line's end to the
				// longest line's end, and the push goes toward the end with the larger measure.
				if (maxLine != null && maxNav != null &&
				    secondLine != null) //Lets try to angle to align more but revert if we go off the navline
				{
					Vector2 diffStart = maxLine.to - secondLine.from;
					Vector2 diffEnd = maxLine.to - secondLine.to;

					Vector2 maxDir = maxLine.normalizedDirection;
					float dotStart = Mathf.Abs(Vector2.Dot(diffStart, maxDir));
					float dotEnd = Mathf.Abs(Vector2.Dot(diffEnd, maxDir));

					if (dotStart < dotEnd)
					{
						secondLine.Invert();
					}

					Vector2 diffA = secondLine.from - maxLine.from;
					Vector2 diffB = maxLine.to - secondLine.to;
					float dotA = Vector2.Dot(diffA, maxDir);
					float dotB = Vector2.Dot(diffB, maxDir);

					Vector2 target;
					if (dotB > dotA)
					{
						pushOutDir = maxDir;
						target = secondLine.to;
					}
					else
					{
						pushOutDir = -maxDir;
						target = secondLine.from;
					}

					// The distance brings the box's trailing edge to the target. Example: pushing
					// right with target x 5 and box x 3 gives 2; pushing left with target x 1 and
					// right edge 4 gives (1-4)/-1 = 3. A near-zero axis component divides by 1
					// instead.
					switch (GetDirectionFromVector(pushOutDir))
					{
						case EDirection.Right:
						default:
							pushOutDist = (target.x - posAfterOffset.x) / (pushOutDir.x.IsAngleEqual(0) ? 1 : pushOutDir.x);
							break;
						case EDirection.Left:
							pushOutDist =
								(target.x - posAfterOffset.xMax) / (pushOutDir.x.IsAngleEqual(0) ? 1 : pushOutDir.x);
							break;
						case EDirection.Up:
							pushOutDist = (target.y - posAfterOffset.y) / (pushOutDir.y.IsAngleEqual(0) ? 1 : pushOutDir.y);
							break;
						case EDirection.Down:
							pushOutDist =
								(target.y - posAfterOffset.yMax) / (pushOutDir.y.IsAngleEqual(0) ? 1 : pushOutDir.y);
							break;
					}
				}
				else
				{
					// Fallback: a fixed push (1 by default) toward the nearer end of the current
					// line; when free, it pushes along the first overlapping line, from the
					// midpoint of its two hit points toward that line's nearer end.
					pushOutDist = config.overlapPushOutDist;
					if (currentNavigationData != null)
					{
						if (currentNavigationData.movementDirection.IsApproxEqual(Vector2.zero))
						{
							EDirection newDir = GetDirectionFromVector(currentNavigationData.hitLine.direction);
							currentNavigationData.SetDirection(this, newDir);
						}

						float dist0 = currentNavigationData.hitLine.DistanceFromPointToEndOfLine(
							currentNavigationData.hit.hit.point.world, -currentNavigationData.movementDirection);
						float dist1 = currentNavigationData.hitLine.DistanceFromPointToEndOfLine(
							currentNavigationData.hit.hit.point.world, currentNavigationData.movementDirection);
						pushOutDir = dist0 < dist1
							? -currentNavigationData.movementDirection
							: currentNavigationData.movementDirection;
					}
					else
					{
						Vector2 vertex = (unresolved[0].hit0.world + unresolved[0].hit1.world) / 2;
						Vector2 dir = overlapCache[0].dir.normalized;
						float dist0 = overlapCache[0].line.DistanceFromPointToEndOfLine(vertex, -dir);
						float dist1 = overlapCache[0].line.DistanceFromPointToEndOfLine(vertex, dir);
						pushOutDir = dist0 < dist1 ? -dir : dir;
					}
				}
			}
			else //average opposite direction
			{
				// Non-cancelling pushes move the box out along the averaged normal by its diagonal
				// length, then sweep back against the overlapping points only, so the box lands at
				// first contact. Example: a 2 by 1 box is pushed about 2.236.
				pushOutDir = reversePush.normalized;
				pushOutDist = posAfterOffset.size.magnitude;
				sweepPushOut = true;
			}

			Vector2 mvt = pushOutDir * pushOutDist;
			if ((sweepPushOut ? data.AABBSweepAgainstPoints(posAfterOffset.TranslateNew(mvt), -mvt, overlapNavPoints, out NavAABBSweepHit ahit, config.drawSweeps)
				: data.AABBSweepTest(posAfterOffset, mvt, null, out ahit, config.drawSweeps)))
			{
				// The sweep-back travels opposite to the push, so its direction is inverted to
				// face the surface that was hit.
				EDirection newDir = GetDirectionFromVector(sweepPushOut ? -pushOutDir : pushOutDir);
				sweepHit = FindBestHit(ahit, newDir);
				offset += posAfterOffset.OffsetFromColliderToHitTarget(sweepHit.hit.point);
				// The contact becomes the current surface directly, with no hit event.
				currentNavigationData =
					NavigationMovementData.CreateAndInitalizeData(sweepHit, original.TranslateNew(offset), newDir, this);
			}
			else
			{
				if (sweepPushOut)
				{
					// If the sweep-back hits nothing, the same overlaps are retried with the
					// averaged push disabled, which forces the slide strategy.
					return ResolveOverlapsRecursively(original, ref offset, ref sweepHit, ref unresolved,
						iteration + 1, true);
				}

				sweepHit = null;
				// A slide sweep without a hit applies the full push.
				offset += mvt;
			}

			// Overlaps are recomputed at the new offset before the next iteration.
			data.AABBOverlapTest(original.TranslateNew(offset), ref overlapGridCells, ref overlapNavPoints, ref unresolved,
				config.overlapTolerance,
				config.drawOverlaps);
			return ResolveOverlapsRecursively(original, ref offset, ref sweepHit, ref unresolved, iteration + 1);
		}

		/// <summary>
		/// Returns true when the solver moved the box, and then resets the navigation data.
		/// </summary>
		private bool AttemptToResolveContainment(LightFallRect aabb, out Vector2 offset, out NavArea unresolved,
			ref List<LineDistanceAndCorner> unresolvedLines)
		{
			offset = Vector2.zero;

			ComplexPolygon poly;
			unresolved = CheckContainment(aabb, ref unresolvedLines, ref containmentGridCells, ref containmentNavPoints,
				ref containmentNavAreas, ref containmentLinesBuffer, out poly);

			if (ResolveContainmentRecursively(aabb, ref offset, ref unresolved, ref unresolvedLines,
				ref containmentGridCells, ref containmentNavPoints, ref containmentNavAreas, ref containmentLinesBuffer,
				ref poly))
			{
				ResetNavigationData();
				return true;
			}
			
			return false;
		}

		/// <summary>
		/// Moves the box out of a polygon that contains it, rechecking after each move. The cap (2
		/// by default) returns true regardless; with nothing left it returns true only after some
		/// move.
		/// </summary>
		private bool ResolveContainmentRecursively(LightFallRect original, ref Vector2 offset, ref NavArea unresolved,
			ref List<LineDistanceAndCorner> unresolvedLines, ref List<int> gridCells,
			ref List<NavPoint> navPoints, ref List<NavArea> navAreas, ref List<LineAndDistance> linesBuffers,
			ref ComplexPolygon areaPolygon, int iteration = 0)
		{
			if (iteration >= config.maxContainmentSolverIterations)
				return true;
			if (unresolved == null || areaPolygon == null || unresolvedLines.Count < 1)
				return iteration > 0;

			if (currentNavigationData == null)
			{
				// Free box: take the recorded line nearest to the corner, clamp the corner onto
				// it, and put the box's opposite corner there. A recorded corner at space (0,0)
				// gives sideVector (1,1).
				int minIndex = 0;
				float minDist = float.MaxValue;

				for (int i = 0; i < unresolvedLines.Count; i++)
				{
					if (unresolvedLines[i].distance < minDist)
					{
						minIndex = i;
						minDist = unresolvedLines[i].distance;
					}
				}

				Vector2 vertex = unresolvedLines[minIndex].line.ClosestPointOnLine(unresolvedLines[minIndex].point.world, true);
				Vector2 sideVector = new Vector2(
					unresolvedLines[minIndex].point.space.x.IsApproxOrLess(0) ? 1 : 0,
					unresolvedLines[minIndex].point.space.y.IsApproxOrLess(0) ? 1 : 0
				);
				RectLocalSpacePoint offsetPoint =
					new RectLocalSpacePoint(Vector2.Scale(sideVector, original.size), sideVector, vertex);
				offset += original.TranslateNew(offset).OffsetFromColliderToHitTarget(offsetPoint);
			}
			else
			{
				Vector2 collisionDir = currentNavigationData.movementDirection;
				Vector2 inverseDir = -collisionDir;
				// Attached box: rays forward and back along the walking direction, long enough to
				// cross the whole polygon and the box, find the farthest crossing of the
				// unresolved lines on each side.
				float maxDist = areaPolygon.GetBounds().width + areaPolygon.GetBounds().height + original.width +
				                original.height + 1;

				Vector2 startPos = currentNavigationData.hit.hit.point.world;

				LineSegment forward = new LineSegment(startPos, startPos + collisionDir * maxDist);
				LineSegment inverse = new LineSegment(startPos, startPos + inverseDir * maxDist);

				Vector2 intersection;
				int forwardIndex = 0;
				int inverseIndex = 0;
				float forwardDist = float.MinValue;
				float inverseDist = float.MinValue;
				Vector2 forwardIntersection = startPos;
				Vector2 inverseIntersection = startPos;

				for (int i = 0; i < unresolvedLines.Count; i++)
				{
					if (forward.Intersects(unresolvedLines[i].line, out intersection))
					{
						float dist = forward.from.SqDistance(intersection);
						if (dist > forwardDist)
						{
							forwardIndex = i;
							forwardDist = dist;
							forwardIntersection = intersection;
						}
					}

					if (inverse.Intersects(unresolvedLines[i].line, out intersection))
					{
						float dist = inverse.from.SqDistance(intersection);
						if (dist > inverseDist)
						{
							inverseIndex = i;
							inverseDist = dist;
							inverseIntersection = intersection;
						}
					}
				}

				int selIndex;
				// The side whose farthest crossing is nearer is chosen, and the box moves there.
				if (inverseDist < forwardDist) //Go back since it's closer
				{
					selIndex = inverseIndex;
					intersection = inverseIntersection;
				}
				else //Move forwards since it's closer
				{
					selIndex = forwardIndex;
					intersection = forwardIntersection;
				}

				Vector2 surface = unresolvedLines[selIndex].line.normal;
				// The box corner placed on the crossing faces the chosen line. Example: normal
				// (0,1) gives (0,0), the bottom-left; normal (-1,0) gives (1,0).
				Vector2 vec = new Vector2(Vector2.Dot(surface, config.right).IsApproxOrMore(0) ? 0 : 1,
					Vector2.Dot(surface, config.up).IsApproxOrMore(0) ? 0 : 1);

				RectLocalSpacePoint rp =
					new RectLocalSpacePoint(Vector2.Scale(vec, original.size), vec, intersection);
				offset += original.TranslateNew(offset).OffsetFromColliderToHitTarget(rp);
			}

			unresolved = CheckContainment(original.TranslateNew(offset), ref unresolvedLines, ref gridCells, ref navPoints, ref navAreas, ref linesBuffers,
				out areaPolygon);

			return ResolveContainmentRecursively(original, ref offset, ref unresolved, ref unresolvedLines,
				ref gridCells, ref navPoints, ref navAreas, ref linesBuffers, ref areaPolygon, iteration + 1);
		}

		/// <summary>
		/// Returns the first nearby area whose polygon contains all four box corners, plus its
		/// polygon and the lines gathered while testing the bottom-left corner, each recorded with
		/// that corner. It returns null and a null polygon when no area contains the box.
		/// </summary>
		private NavArea CheckContainment(LightFallRect aabb, ref List<LineDistanceAndCorner> unresolvedLines, ref List<int> gridCells,
			ref List<NavPoint> navPoints, ref List<NavArea> navAreas, ref List<LineAndDistance> linesBuffer, out ComplexPolygon poly)
		{
			if (gridCells == null)
			{
				gridCells = new List<int>();
			}
			else
			{
				gridCells.Clear();
			}

			if (navPoints == null)
			{
				navPoints = new List<NavPoint>();
			}
			else
			{
				navPoints.Clear();
			}

			if (navAreas == null)
			{
				navAreas = new List<NavArea>();
			}
			else
			{
				navAreas.Clear();
			}

			if (unresolvedLines == null)
			{
				unresolvedLines = new List<LineDistanceAndCorner>();
			}
			else
			{
				unresolvedLines.Clear();
			}

			if (linesBuffer == null)
			{
				linesBuffer = new List<LineAndDistance>();
			}

			// Areas are found through the grid cells the box covers; each area is tested once even
			// when several of its points share those cells.
			data.GetGridCellsFromRect(aabb, gridCells);
			data.GetNavPointsForGridCells(gridCells, navPoints);
			for (int i = 0; i < navPoints.Count; i++)
			{
				navAreas.AddIfUnique(navPoints[i].area);
			}

			for (int i = 0; i < navAreas.Count; i++)
			{
				poly = navAreas[i].polygon;
				linesBuffer.Clear();
				// The cumulative test runs first so the line buffer is filled; the short-circuit
				// skips the other corners as soon as one corner is outside.
				if (poly.ContainsCumulative(aabb.bottomLeft, ref linesBuffer) &&
				    poly.Contains(aabb.bottomRight) &&
				    poly.Contains(aabb.topRight) && poly.Contains(aabb.topLeft))
				{
					for (int j = 0; j < linesBuffer.Count; j++)
					{
						RectLocalSpacePoint corner = RectLocalSpacePoint.BottomLeft(aabb);
						unresolvedLines.Add(new LineDistanceAndCorner(linesBuffer[j].line, corner,
							linesBuffer[j].distance, false));
					}

					return navAreas[i];
				}
			}

			poly = null;
			return null;
		}

		/// <summary>
		/// Ties go to the horizontal axis. Example: (1,1) gives Right, (0,-2) gives Down, and a
		/// zero vector gives Right.
		/// </summary>
		public EDirection GetDirectionFromVector(Vector2 v)
		{
			if (Mathf.Abs(v.x) >= Mathf.Abs(v.y))
			{
				return v.x >= 0 ? EDirection.Right : EDirection.Left;
			}
			else
			{
				return v.y <= 0 ? EDirection.Down : EDirection.Up;
			}
		}

		/// <summary>
		/// Directions map to the config's axis vectors; any other value gets a zero vector.
		/// </summary>
		public DirectionAndVector GetVectorFromDirection(EDirection direction)
		{
			Vector2 normal;
			switch (direction)
			{
				case EDirection.Down:
					normal = config.down;
					break;
				case EDirection.Right:
					normal = config.right;
					break;
				case EDirection.Up:
					normal = config.up;
					break;
				case EDirection.Left:
					normal = config.left;
					break;
				default:
					normal = Vector2.zero;
					break;
			}

			return new DirectionAndVector(direction, normal);
		}

		/// <summary>
		/// Values outside the four directions map to Right.
		/// </summary>
		public static EDirection GetInverse(EDirection dir)
		{
			switch (dir)
			{
				case EDirection.Left: return EDirection.Right;
				case EDirection.Right: return EDirection.Left;
				case EDirection.Up: return EDirection.Down;
				case EDirection.Down: return EDirection.Up;
				default: return EDirection.Right;
			}
		}

		public EHitType FindHitType(SweepHitWrapper hit, out bool isWallGrabAllowed)
		{
			return FindHitType(hit.hit, out isWallGrabAllowed);
		}

		public EHitType FindHitType(NavAABBSweepHit hit, out bool isWallGrabAllowed)
		{
			if (hit.hasHit)
			{
				return FindHitType(hit.normal, out isWallGrabAllowed);
			}

			isWallGrabAllowed = false;
			return EHitType.None;
		}

		/// <summary>
		/// Ground is tested first, then wall, then ceiling. With the defaults (60 and 30 degrees),
		/// angles from up of 0–60 are ground, about 60–120 wall and 120–180 ceiling. Normals in
		/// gaps left by other settings become ceiling when facing down, otherwise a wall that
		/// cannot be grabbed; a zero normal is None.
		/// </summary>
		public EHitType FindHitType(Vector2 normal, out bool isWallGrabAllowed)
		{
			if (IsGroundNormal(normal))
			{
				isWallGrabAllowed = false;
				return EHitType.Ground;
			}
			else if (IsWallNormal(normal))
			{
				isWallGrabAllowed = true;
				return EHitType.Wall;
			}
			else if (IsCeilingNormal(normal))
			{
				isWallGrabAllowed = false;
				return EHitType.Ceiling;
			}
			else
			{
				if (!normal.IsApproxEqual(Vector2.zero))
				{
					isWallGrabAllowed = false;
					return Vector2.Dot(normal, config.down).IsApproxOrMore(0) ? EHitType.Ceiling : EHitType.Wall;
				}

				isWallGrabAllowed = false;
				return EHitType.None;
			}
		}

		/// <summary>
		/// Only normals with a non-negative up component qualify; the angle to up must be at most
		/// maxGroundAngle.
		/// </summary>
		public bool IsGroundNormal(Vector2 normal)
		{
			float dot = Vector2.Dot(config.up, normal);
			if (dot >= 0)
			{
				float angle = Mathf.Acos(dot) * Mathf.Rad2Deg;
				return angle.IsApproxOrLess(config.maxGroundAngle);
			}

			return false;
		}

		public bool IsWallNormal(Vector2 normal)
		{
			float angle = Mathf.Acos(Vector2.Dot(config.up, normal)) * Mathf.Rad2Deg;
			// The extra 0.001 widens the band around 90 degrees slightly.
			return angle.IsApproxEqual(90, config.maxWallAngle + 0.001f); //Some floating point error when hitting..
		}

		/// <summary>
		/// Uses maxGroundAngle mirrored, so with 60 a ceiling is 120 degrees or more from up.
		/// </summary>
		public bool IsCeilingNormal(Vector2 normal)
		{
			float dot = Vector2.Dot(config.up, normal);
			if (dot <= 0)
			{
				float angle = Mathf.Acos(dot) * Mathf.Rad2Deg;
				return angle.IsApproxOrMore(180 - config.maxGroundAngle);
			}

			return false;
		}

		/// <summary>
		/// Classifies a raw sweep hit, possibly moving it to the neighbouring line and attaching
		/// step data. At a vertex, the neighbour is the line meeting there, and the hit counts as
		/// on an edge when the hit normal points against that neighbour's direction. The neighbour
		/// decides when the box's top, bottom or sides press on the corner, and steps are detected
		/// within stepHeight of the box's bottom.
		/// </summary>
		public SweepHitWrapper FindBestHit(NavAABBSweepHit original, EDirection direction)
		{
			LineSegment lineSegment = original.GetNavLine();
			StepHitData stepData = null;

			NavPoint difference;
			LineSegment differenceLine;
			Vector2 differenceNormal;
			bool hitIsOnNavPoint;
			bool hitsEgde;
			bool hitIsSpiky;

			// A contact on the nav point's own vertex takes the previous line as neighbour, which
			// is inverted so both lines share the vertex orientation.
			if (original.point.world.IsApproxEqual(original.nav.position))
			{
				hitIsSpiky = true;
				difference = original.nav.GetPrevious();
				differenceLine = new LineSegment(difference.position, difference.GetNext().position);
				differenceNormal = differenceLine.normal;
				differenceLine.InvertClockwiseness();
				hitsEgde = Vector2.Dot(original.normal, differenceLine.direction).IsApproxOrMore(0) == false;
			}
			else if (original.point.world.IsApproxEqual(original.nav.GetNext().position))
			{
				hitIsSpiky = false;
				difference = original.nav.GetNext();
				differenceLine = new LineSegment(difference.position, difference.GetNext().position);
				differenceNormal = differenceLine.normal;
				hitsEgde = Vector2.Dot(original.normal, differenceLine.direction).IsApproxOrMore(0) == false;
				lineSegment.InvertClockwiseness();
			}
			else
			{
				// For a contact inside the line, the neighbour is the next line when the line
				// points upward, otherwise the previous one.
				hitIsSpiky = false;
				if (Vector2.Dot(lineSegment.direction, config.up).IsApproxOrMore(0))
				{
					difference = original.nav.GetNext();
					differenceLine = new LineSegment(difference.position, difference.GetNext().position);
					differenceNormal = differenceLine.normal;
				}
				else
				{
					difference = original.nav.GetPrevious();
					lineSegment.InvertClockwiseness();
					differenceLine = new LineSegment(difference.position, difference.GetNext().position);
					differenceNormal = differenceLine.normal;
					differenceLine.InvertClockwiseness();
				}

				hitsEgde = false;
			}

			hitIsOnNavPoint = hitsEgde;

			if (hitIsOnNavPoint)
			{
				// A top-edge contact on a vertex prefers a ceiling neighbour when the hit line
				// itself is not a ceiling.
				if (original.point.IsTopEdgeHitButNotCorner())
				{
					EHitType originalType = FindHitType(original.normal, out _);
					if (originalType != EHitType.Ceiling)
					{
						if (FindHitType(differenceNormal, out bool originalCanGrabWall) == EHitType.Ceiling)
						{
							return SweepHitWrapper.CreateButDontRefreshAnything(
								new NavAABBSweepHit(difference, original.point, differenceNormal, original.sqDistance),
								stepData,
								EHitType.Ceiling,
								originalCanGrabWall
							);
						}
					}
				}
				else
				{
					// A low contact on a vertex makes a ground hit, taking the hit line or its
					// neighbour, whichever is ground; contacts above the bottom also get step data
					// toward the nearer bottom corner.
					if (original.point.pos.y.IsApproxOrLess(config.stepHeight))
					{
						if (IsGroundNormal(original.normal))
						{
							if (!original.point.pos.y.IsApproxOrLess(0))
							{
								// Example: contact space x 0.7 gives step corner (1,0); 0.3 gives
								// (0,0).
								Vector2 stepPosSpace = new Vector2(original.point.space.x >= 0.5f ? 1 : 0, 0);
								stepData = new StepHitData(stepPosSpace,
									hitIsSpiky ? original.nav : original.nav.GetNext());
							}

							return SweepHitWrapper.CreateButDontRefreshAnything(original, stepData,
								EHitType.Ground, false);
						}
						else if (IsGroundNormal(differenceNormal))
						{
							if (!original.point.pos.y.IsApproxOrLess(0))
							{
								Vector2 stepPosSpace = new Vector2(original.point.space.x >= 0.5f ? 1 : 0, 0);
								stepData = new StepHitData(stepPosSpace,
									difference == original.nav.GetNext() ? difference : original.nav);
							}

							return SweepHitWrapper.CreateButDontRefreshAnything(
								new NavAABBSweepHit(difference, original.point, differenceNormal,
									original.sqDistance),
								stepData,
								EHitType.Ground, false);
						}
					}

					// A bottom contact takes whichever of the two lines is ground, without step
					// data.
					if (original.point.space.y.IsApproxOrLess(0))
					{
						if (IsGroundNormal(original.normal))
						{
							return SweepHitWrapper.CreateButDontRefreshAnything(original, stepData, EHitType.Ground,
								false);
						}
						else if (IsGroundNormal(differenceNormal))
						{
							return SweepHitWrapper.CreateButDontRefreshAnything(
								new NavAABBSweepHit(difference, original.point, differenceNormal, original.sqDistance),
								stepData, EHitType.Ground,
								false);
						}
					}

					// A top contact takes whichever of the two lines is a ceiling.
					if (original.point.space.y.IsApproxOrMore(1))
					{
						EHitType originalType = FindHitType(original.normal, out bool allowGrab);
						if (originalType == EHitType.Ceiling)
						{
							return SweepHitWrapper.CreateButDontRefreshAnything(original, stepData,
								EHitType.Ceiling, allowGrab);
						}
						else if (FindHitType(differenceNormal, out bool allowGraby) == EHitType.Ceiling)
						{
							return SweepHitWrapper.CreateButDontRefreshAnything(
								new NavAABBSweepHit(difference, original.point, differenceNormal, original.sqDistance),
								stepData,
								EHitType.Ceiling, allowGraby);
						}
					}

					// A left-side contact needs a wall facing right, and a right-side contact a
					// wall facing left.
					if (original.point.space.x.IsApproxOrLess(0))
					{
						EHitType originalType = FindHitType(original.normal, out bool allowGrab);
						if (originalType == EHitType.Wall &&
						    Vector2.Dot(original.normal, config.right).IsApproxOrMore(0))
						{
							return SweepHitWrapper.CreateButDontRefreshAnything(original, stepData, originalType,
								allowGrab);
						}
						else
						{
							originalType = FindHitType(differenceNormal, out allowGrab);
							if (originalType == EHitType.Wall &&
							    Vector2.Dot(differenceNormal, config.right).IsApproxOrMore(0))
							{
								return SweepHitWrapper.CreateButDontRefreshAnything(
									new NavAABBSweepHit(difference, original.point, differenceNormal, original.sqDistance),
									stepData,
									originalType, allowGrab);
							}
						}
					}

					if (original.point.space.x.IsApproxOrMore(1))
					{
						EHitType originalType = FindHitType(original.normal, out bool allowGrab);
						if (originalType == EHitType.Wall &&
						    Vector2.Dot(original.normal, config.left).IsApproxOrMore(0))
						{
							return SweepHitWrapper.CreateButDontRefreshAnything(original, stepData, originalType,
								allowGrab);
						}
						else
						{
							originalType = FindHitType(differenceNormal, out allowGrab);
							if (originalType == EHitType.Wall &&
							    Vector2.Dot(differenceNormal, config.left).IsApproxOrMore(0))
							{
								return SweepHitWrapper.CreateButDontRefreshAnything(
									new NavAABBSweepHit(difference, original.point, differenceNormal, original.sqDistance),
									stepData,
									originalType, allowGrab);
							}
						}
					}
				}
			}
			else if (!IsGroundNormal(original.normal))
			{
				//Special case of -> Not on nav point, and a wall is being hit, and the original surface is a wall and a step, this is just for better wall-step handling
				if (Vector2.Dot(original.normal, config.up).IsApproxOrMore(0) &&
				    direction == EDirection.Left && Vector2.Dot(original.normal, config.left).IsApproxOrLess(0) ||
				    direction == EDirection.Right && Vector2.Dot(original.normal, config.right).IsApproxOrLess(0))
				{
					// Skipped when the neighbour is the line already being walked.
					if (currentNavigationData == null || difference != currentNavigationData.hit.hit.nav)
					{
						if (IsGroundNormal(differenceNormal))
						{
							// The box is placed at the contact, and the distance from its lower
							// corner to the neighbour line's start must fit within stepHeight.
							// Example: step 0.2 gives 0.04 squared, so an offset of (0,0.15),
							// squared 0.0225, is accepted as a step.
							LightFallRect aabb = collider.bounds;
							aabb.Translate(aabb.OffsetFromColliderToHitTarget(original.point));
							Vector2 stepPosSpace = new Vector2(original.point.space.x >= 0.5f ? 1 : 0, 0);
							RectLocalSpacePoint stepPos = new RectLocalSpacePoint(Vector2.Scale(stepPosSpace, aabb.size),
								stepPosSpace,
								differenceLine.from);
							Vector2 stepDist = aabb.OffsetFromColliderToHitTarget(stepPos);
							float stepHeightSq = config.stepHeight * config.stepHeight;
							float sqLength = stepDist.sqrMagnitude;
							if (sqLength.IsApproxOrLess(stepHeightSq))
							{
								stepData = new StepHitData(stepPos.space,
									difference == original.nav.GetNext() ? difference : original.nav);
								return SweepHitWrapper.CreateButDontRefreshAnything(
									new NavAABBSweepHit(difference, original.point, differenceNormal,
										original.sqDistance),
									stepData,
									EHitType.Ground, false);
							}
						}
					}
				}
			}

			// Otherwise the hit is classified from its own normal alone.
			return SweepHitWrapper.CreateButDontRefreshAnything(original, stepData,
				FindHitType(original, out bool wallGrab),
				wallGrab);
		}

		/// <summary>
		/// This automatically determines type and if it can grab
		/// </summary>
		public bool RegisterAndInitializeHitForNavigationMovement(NavAABBSweepHit hit, StepHitData stepHit, LightFallRect currentPos,
			EDirection direction, bool doFireHitEvent = true, bool doRegisterSameType = true)
		{
			// The hit type and wall-grab allowance come from the hit normal, or None when nothing
			// was hit.
			return RegisterAndInitializeHitForNavigationMovement(hit, stepHit, FindHitType(hit, out bool canGrab), canGrab, currentPos,
				direction, doFireHitEvent, doRegisterSameType);
		}

		public bool RegisterAndInitializeHitForNavigationMovement(NavAABBSweepHit hit, StepHitData stepHit, EHitType type, bool isWallGrabAllowed,
			LightFallRect currentPos, EDirection direction, bool doFireHitEvent = true, bool doRegisterSameType = true)
		{
			// This constructor computes spike, cavity, wall side and grab state right away.
			SweepHitWrapper wrapper = new SweepHitWrapper(hit, stepHit, type, isWallGrabAllowed, this, currentPos);
			return RegisterPreInitializedHitForNavigationMovement(wrapper, direction, doFireHitEvent,
				doRegisterSameType);
		}

		public bool RegisterHitForNavigationMovement(SweepHitWrapper hit, LightFallRect currentPos, EDirection direction, bool doFireEvent = true, bool doRegisterSameType = true)
		{
			// Only the parts the wrapper is still missing are computed.
			hit.EnsureInitialization(this, currentPos);
			return RegisterPreInitializedHitForNavigationMovement(hit, direction, doFireEvent, doRegisterSameType);
		}

		/// <summary>
		/// Installs a hit as the current surface when the rules allow it. Ground must be within
		/// stepHeight of the box bottom (0.5 against 0.2 is rejected). Other types are always taken
		/// when free and never while on ground; walls otherwise need doRegisterSameType, a switch
		/// from a non-wall, or an upgrade to a grabbable wall, while ceilings need
		/// doRegisterSameType. Returns whether the hit was taken.
		/// </summary>
		public bool RegisterPreInitializedHitForNavigationMovement(SweepHitWrapper hit, EDirection direction,
			bool doFireFitEvent = true, bool doRegisterSameType = true)
		{
			NavigationMovementData newData;
			if (hit.wasFullyInitialized == false || !hit.hit.hasHit || hit.type == EHitType.None)
			{
				newData = null;
			}
			else
			{
				if (hit.type == EHitType.Ground)
				{
					if (hit.hit.point.pos.y.IsApproxOrLess(config.stepHeight))
					{
						newData = new NavigationMovementData(hit, direction, this);
					}
					else
					{
						newData = null;
					}
				}
				else
				{
					if (currentNavigationData == null)
					{
						newData = new NavigationMovementData(hit, direction, this);
					}
					else
					{
						if (currentNavigationData.isGround)
						{
							newData = null;
						}
						else
						{
							if (hit.type == EHitType.Wall)
							{
								if (doRegisterSameType || !currentNavigationData.isWall || (!currentNavigationData.hit.canGrabWall && hit.canGrabWall))
								{
									newData = new NavigationMovementData(hit, direction, this);
								}
								else
								{
									newData = null;
								}
							}
							else
							{
								if (doRegisterSameType)
								{
									newData = new NavigationMovementData(hit, direction, this);
								}
								else
								{
									newData = null;
								}
							}
						}
					}
				}
			}


			if (newData != null)
			{
				// Assigned immediately, not through SafeAction, so the walk continues on the new
				// surface in the same step.
				currentNavigationData = newData;
				if (currentNavigationData.isGround)
				{
					onTouchedGround.SafeInvoke();
				}
				else if (currentNavigationData.isWall)
				{
					onTouchedWall.SafeInvoke();
				}

				// Guards against a touch listener having already released control in the meantime.
				if (currentNavigationData == newData)
				{
					if (hit.hit.nav.canEverBeMoved && hit.hit.nav.transform != null)
					{
						HookToMovable();
					}
					else
					{
						// Surfaces that cannot move clear the hook state so a later movable
						// surface can hook.
						triedHookingToMovable = false;
						isHookedToMovable = false;
					}
				}
			}

			// Hit events and area propagation fire for any classified hit, even when it was not
			// taken as the surface.
			if (doFireFitEvent)
			{
				if (hit.type != EHitType.None)
				{
					onHit.SafeInvoke(hit);
					hit.hit.nav.area.PropagateHit(this, hit);
				}
			}

			return newData != null;
		}

		/// <summary>
		/// Finds the box-local point (pos and space normalised 0..1) that should rest on the line,
		/// and the world point it should meet. Steps, ground, ceiling and walls first snap the
		/// matching box side onto the line; otherwise the touching corner or edge is chosen from
		/// the spike axis, slope direction and ledge state, and may be reprojected onto the line.
		/// </summary>
		public RectLocalSpacePoint GetTargetSpaceForNavigationData(NavigationMovementData navData, Vector2 aabbSize, Vector2 mvtForFrame, 
			bool hasLineOrientationChangedAscendency = false)
		{
			Vector2 space;
			Vector2 world;
			Vector2 spaceForUse = navData.hit.hit.point.space;
			// On a step, the target is the step's bottom corner at the step point, keeping the
			// current x.
			if (navData.hit.isStep)
			{
				space = navData.hit.step.targetLocalSpace;
				world = navData.hit.step.targetNavPoint.position;
				space.x = spaceForUse.x;
			}
			else if (navData.isGround && !navData.hit.hit.point.space.y.IsApproxOrLess(0))
			{
				space = new Vector2(spaceForUse.x, 0);
				world = navData.hit.hit.point.world;
			}
			else if (currentNavigationData.isCeiling && !navData.hit.hit.point.space.y.IsApproxOrMore(1))
			{
				space = new Vector2(spaceForUse.x, 1);
				world = navData.hit.hit.point.world;
			}
			else if (navData.isWall &&
			         (!(navData.hit.isLeftWall
				         ? navData.hit.hit.point.space.x.IsApproxOrLess(0)
				         : navData.hit.hit.point.space.x.IsApproxOrMore(1))))
			{
				space = new Vector2(navData.hit.isLeftWall ? 0 : 1, spaceForUse.y);
				world = navData.hit.hit.point.world;
			}
			else
			{
				//Which side of the AABB is affected
				//Means we've intersected a ledge on the same x/y dimension as our current surface
				EDirection spikeDir;

				// Spikes on a left or right side move the box vertically, so the input's vertical
				// sign picks the side; top or bottom spikes use the horizontal sign.
				switch (navData.hit.spike)
				{
					case ENullableDirection.Left:
					case ENullableDirection.Right:
						spikeDir = mvtForFrame.y.IsApproxOrLess(0) ? EDirection.Down : EDirection.Up;
						break;
					case ENullableDirection.Up:
					case ENullableDirection.Down:
						spikeDir = mvtForFrame.x.IsApproxOrMore(0) ? EDirection.Right : EDirection.Left;
						break;
					default:
						spikeDir = navData.generalDirection.direction;
						break;
				}

				bool hasModifiedY = false;
				bool hasModifiedX = false;

				//If it's a flat surface in one dimension, we just want to maintain our alignment in that dimension
				//but shift the surface we're supposed to align with in the other
				if (spikeDir == EDirection.Right)
				{
					// On a spike, the lower or upper half of the contact decides; otherwise a
					// normal facing down puts the top edge (1) on the line, else the bottom (0).
					float xAlignment = navData.hit.isOutwardSpike
						? (navData.hit.hit.point.space.y <= 0.5f ? 0 : 1)
						: (Vector2.Dot(navData.hit.hit.normal, config.down).IsApproxOrMore(0) ? 1 : 0);
					if (navData.hit.isOutwardSpike)
					{
						space = new Vector2(0, xAlignment);
						world = navData.hit.hit.point.world;
					}
					else if (navData.isLedge)
					{
						space = new Vector2(0, xAlignment);
						world = navData.endOfLinePoint;
					}
					else
					{
						world = navData.hit.hit.point.world;
						// Flat lines keep the current x; ascending while moving right leads with
						// the right corner, descending with the left.
						if (navData.isFlat)
						{
							space = new Vector2(spaceForUse.x, xAlignment);
						}
						else
						{
							if (navData.isAscending)
							{
								space = new Vector2(1, xAlignment);
							}
							else
							{
								space = new Vector2(0, xAlignment);
							}
						}

						// Reprojection is needed only when the chosen corner shifts by more than
						// 0.05, and either the slope orientation flipped or the contact is
						// mid-line.
						hasModifiedY = (hasLineOrientationChangedAscendency || 
						                (!navData.isAtTheEndOfTheLine && !navData.isAtTheStartOfTheLine)) && !space.x.IsApproxEqual(navData.hit.hit.point.space.x, 0.05f);
					}
				}
				else if (spikeDir == EDirection.Left)
				{
					float xAlignment = navData.hit.isOutwardSpike
						? (navData.hit.hit.point.space.y <= 0.5f ? 0 : 1)
						: (Vector2.Dot(navData.hit.hit.normal, config.down).IsApproxOrMore(0) ? 1 : 0);
					if (navData.hit.isOutwardSpike)
					{
						space = new Vector2(1, xAlignment);
						world = navData.hit.hit.point.world;
					}
					else if (navData.isLedge)
					{
						space = new Vector2(1, xAlignment);
						world = navData.endOfLinePoint;
					}
					else
					{
						world = navData.hit.hit.point.world;
						if (navData.isFlat)
						{
							space = new Vector2(spaceForUse.x, xAlignment);
						}
						else
						{
							if (navData.isAscending)
							{
								space = new Vector2(0, xAlignment);
							}
							else
							{
								space = new Vector2(1, xAlignment);
							}
						}

						hasModifiedY = (hasLineOrientationChangedAscendency || 
						                (!navData.isAtTheEndOfTheLine && !navData.isAtTheStartOfTheLine)) && !space.x.IsApproxEqual(navData.hit.hit.point.space.x, 0.05f);
					}
				}
				else if (spikeDir == EDirection.Down)
				{
					float yAlignment = navData.hit.isOutwardSpike
						? (navData.hit.hit.point.space.x >= 0.5f ? 1 : 0)
						: (Vector2.Dot(navData.hit.hit.normal, config.right).IsApproxOrMore(0) ? 0 : 1);

					if (navData.hit.isOutwardSpike)
					{
						space = new Vector2(yAlignment, 1);
						world = navData.hit.hit.point.world;
					}
					else if (navData.isLedge)
					{
						// Vertical ledges keep the current y under UseCurrentSpace, or under
						// UseCurrentSpaceIfNotGrabbable when the wall cannot be grabbed; otherwise
						// the top edge goes to the ledge point.
						bool isLedgeOnOppositeEdge = config.verticalLedge == EVerticalLedgeHandling.UseCurrentSpace ||
						                             (config.verticalLedge == EVerticalLedgeHandling.UseCurrentSpaceIfNotGrabbable &&
						                              !navData.hit.canGrabWall);
						space = new Vector2(yAlignment, isLedgeOnOppositeEdge ? navData.hit.hit.point.space.y : 1);
						world = navData.endOfLinePoint;
					}
					else
					{
						world = navData.hit.hit.point.world;
						if (navData.isFlat)
						{
							space = new Vector2(yAlignment, spaceForUse.y);
						}
						else
						{
							if (navData.isAscending)
							{
								space = new Vector2(yAlignment, 0);
							}
							else
							{
								space = new Vector2(yAlignment, 1);
							}
						}
						hasModifiedX = (hasLineOrientationChangedAscendency ||
						                (!navData.isAtTheEndOfTheLine && !navData.isAtTheStartOfTheLine)) && !space.y.IsApproxEqual(navData.hit.hit.point.space.y, 0.05f);
					}
				}
				else //(spikeDir == EDirection.Up)
				{
					float yAlignment = navData.hit.isOutwardSpike
						? (navData.hit.hit.point.space.x >= 0.5f ? 1 : 0)
						: (Vector2.Dot(navData.hit.hit.normal, config.right).IsApproxOrMore(0) ? 0 : 1);
					if (navData.hit.isOutwardSpike)
					{
						space = new Vector2(yAlignment, 0);
						world = navData.hit.hit.point.world;
					}
					else if (navData.isLedge)
					{
						bool isLedgeOnOppositeEdge = config.verticalLedge == EVerticalLedgeHandling.UseCurrentSpace ||
						                             (config.verticalLedge == EVerticalLedgeHandling.UseCurrentSpaceIfNotGrabbable &&
						                              !navData.hit.canGrabWall);
						space = new Vector2(yAlignment, isLedgeOnOppositeEdge ? navData.hit.hit.point.space.y : 0);
						world = navData.endOfLinePoint;
					}
					else
					{
						world = navData.hit.hit.point.world;
						if (navData.isFlat)
						{
							space = new Vector2(yAlignment, spaceForUse.y);
						}
						else
						{
							if (navData.isAscending)
							{
								space = new Vector2(yAlignment, 1);
							}
							else
							{
								space = new Vector2(yAlignment, 0);
							}
						}

						hasModifiedX = (hasLineOrientationChangedAscendency ||
						                (!navData.isAtTheEndOfTheLine && !navData.isAtTheStartOfTheLine)) && !space.y.IsApproxEqual(navData.hit.hit.point.space.y, 0.05f);
					}
				}


				// The shifted corner is clamped into the line's bounding box and dropped onto the
				// line, so the next frame does not start past the first or last point.
				if (hasModifiedY || hasModifiedX)
				{
					//Put it back a bit so nothing bad happens on the next frame on ascending/descending, but only do it if it messes with the first or last point nav data
					float minX, maxX;
					if (navData.hitLine.from.x < navData.hitLine.to.x)
					{
						minX = navData.hitLine.from.x;
						maxX = navData.hitLine.to.x;
					}
					else
					{
						minX = navData.hitLine.to.x;
						maxX = navData.hitLine.from.x;
					}

					float minY, maxY;
					if (navData.hitLine.from.y < navData.hitLine.to.y)
					{
						minY = navData.hitLine.from.y;
						maxY = navData.hitLine.to.y;
					}
					else
					{
						minY = navData.hitLine.to.y;
						maxY = navData.hitLine.from.y;
					}

					// Box origin in world space, derived from the contact's world point minus its
					// box-local offset.
					Vector2 worldHitPos = navData.hit.hit.point.world - navData.hit.hit.point.pos;

					if (hasModifiedY)
					{
						// Example: origin x 2, width 1, space x 1 gives 3; a line spanning x 0 to
						// 2.5 clamps it to 2.5, the delta is -0.5, and space x becomes 0.5.
						float correctedX = worldHitPos.x + space.x * aabbSize.x;

						float clampedX = Mathf.Clamp(correctedX, minX, maxX);
						float deltaX = clampedX - correctedX;
						correctedX = clampedX;

						LineSegment vertical = new LineSegment(new Vector2(correctedX, maxY),
							new Vector2(correctedX, minY));
						float correctedY;
						if (navData.hitLine.Intersects(vertical, out Vector2 intersection))
						{
							correctedY = intersection.y;
						}
						else
						{
							// When the vertical line misses the hit line, the lower y of its
							// bounds is used.
							correctedY = minY;
						}

						world = new Vector2(correctedX, correctedY);
						space.x += deltaX / aabbSize.x;
					}
					else
					{
						float correctedY = worldHitPos.y + space.y * aabbSize.y;

						float clampedY = Mathf.Clamp(correctedY, minY, maxY);
						float deltaY = clampedY - correctedY;
						correctedY = clampedY;


						LineSegment lateral = new LineSegment(
							new Vector2(maxX, correctedY),
							new Vector2(minX, correctedY));
						float correctedX;
						if (navData.hitLine.Intersects(lateral, out Vector2 intersection))
						{
							correctedX = intersection.x;
						}
						else
						{
							correctedX = minX;
						}

						world = new Vector2(correctedX, correctedY);
						space.y += deltaY / aabbSize.y;
					}
				}
			}

			// The box-local position is always rebuilt from space times size.
			Vector2 pos = Vector2.Scale(space, aabbSize);
			return new RectLocalSpacePoint(pos, space, world);
		}

		#endregion

		#region Data

		/// <summary>
		/// Pairs a direction with its axis vector from the config.
		/// </summary>
		public class DirectionAndVector
		{
			public EDirection direction;
			public Vector2 vector;

			public DirectionAndVector(EDirection dir, Vector2 v)
			{
				direction = dir;
				vector = v;
			}
		}

		/// <summary>
		/// Target for stepping up: the box-local corner to place and the nav point whose position
		/// it should reach.
		/// </summary>
		public class StepHitData
		{
			public Vector2 targetLocalSpace;
			public NavPoint targetNavPoint;

			public StepHitData(Vector2 space, NavPoint nav)
			{
				targetLocalSpace = space;
				targetNavPoint = nav;
			}
		}

		/// <summary>
		/// A classified hit whose derived state (wall side, grab, spike and cavity) may be computed
		/// lazily. originalType is the classification, while type may be overridden by a spike or
		/// cavity; wasFullyInitialized needs both groups computed.
		/// </summary>
		public class SweepHitWrapper
		{
			private bool isWallGrabAllowed;

			private bool wasWallDataInit;
			private bool wasSpikeAndCavityInit;

			/// <summary>
			/// Leaves all derived state uncomputed, for wrappers filled in later by
			/// EnsureInitialization.
			/// </summary>
			private SweepHitWrapper(NavAABBSweepHit hit, StepHitData step, EHitType type, bool isWallGrabAllowed)
			{
				this.hit = hit;
				this.step = step;
				this.type = type;
				this.originalType = type;
				this.isWallGrabAllowed = isWallGrabAllowed;
				this.spike = ENullableDirection.None;
				this.vInwardCavity = ENullableDirection.None;
				wasWallDataInit = false;
				wasSpikeAndCavityInit = false;
			}

			/// <summary>
			/// Spike and cavity are supplied rather than computed and marked as done; wall side and
			/// grab use them, so they are set first.
			/// </summary>
			public SweepHitWrapper(NavAABBSweepHit hit, StepHitData step, EHitType type,
				bool isWallGrabAllowed,
				ENullableDirection spike,
				ENullableDirection vInwardCavity, NavigationMovementData currentData, Vector2 worldRightVector)
			{
				this.hit = hit;
				this.step = step;
				this.type = type;
				this.originalType = type;
				this.isWallGrabAllowed = isWallGrabAllowed;
				this.spike = spike;
				this.vInwardCavity = vInwardCavity;
				wasWallDataInit = false;
				wasSpikeAndCavityInit = true;
				RefreshWallSide(worldRightVector);
				RefreshCanGrabWall(currentData);
			}

			/// <summary>
			/// Computes everything in order, because the wall-side and grab rules skip spike and
			/// cavity hits.
			/// </summary>
			public SweepHitWrapper(NavAABBSweepHit hit, StepHitData step, EHitType type,
				bool isWallGrabAllowed,
				AreaNavigator nav, LightFallRect currentPos)
			{
				this.hit = hit;
				this.step = step;
				this.type = type;
				this.originalType = type;
				this.isWallGrabAllowed = isWallGrabAllowed;
				this.spike = ENullableDirection.None;
				this.vInwardCavity = ENullableDirection.None;
				wasWallDataInit = false;
				wasSpikeAndCavityInit = false;
				RefreshSpikeAndCavity(nav, currentPos);
				RefreshWallSide(nav.config.right);
				RefreshCanGrabWall(nav.currentNavigationData);
			}

			public NavAABBSweepHit hit { get; private set; }

			public StepHitData step { get; private set; }
			public EHitType type { get; private set; }
			public EHitType originalType { get; private set; }
			public ENullableDirection spike { get; private set; }
			public ENullableDirection vInwardCavity { get; private set; }
			public bool isLeftWall { get; private set; }
			public bool canGrabWall { get; private set; }


			public bool isStep => step != null;
			public bool isOutwardSpike => spike != ENullableDirection.None;
			public bool isInwardCavity => vInwardCavity != ENullableDirection.None;

			public bool wasFullyInitialized => wasWallDataInit && wasSpikeAndCavityInit;

			/// <summary>
			/// Marks spike and cavity as not computed after construction so a later
			/// EnsureInitialization works them out.
			/// </summary>
			public static SweepHitWrapper CreateButDontCheckSpikeAndCavity(NavAABBSweepHit hit, StepHitData step,
				EHitType type,
				bool isWallGrabAllowed, NavigationMovementData currentData, Vector2 worldRightVector)
			{
				return new SweepHitWrapper(hit, step, type, isWallGrabAllowed, ENullableDirection.None,
					ENullableDirection.None, currentData, worldRightVector)
				{
					wasSpikeAndCavityInit = false
				};
			}

			public static SweepHitWrapper CreateButDontRefreshAnything(NavAABBSweepHit hit, StepHitData step, EHitType type,
				bool isWallGrabAllowed)
			{
				return new SweepHitWrapper(hit, step, type, isWallGrabAllowed);
			}

			public void EnsureInitialization(AreaNavigator nav, LightFallRect currentPos)
			{
				if (!wasWallDataInit)
				{
					RefreshWallSide(nav.config.right);
					RefreshCanGrabWall(nav.currentNavigationData);
				}

				if (!wasSpikeAndCavityInit)
				{
					RefreshSpikeAndCavity(nav, currentPos);
				}
			}

			/// <summary>
			/// Replaces the hit; a changed type triggers a full refresh, recheck refreshes step and
			/// wall data, and otherwise only a changed grab allowance refreshes the grab state.
			/// </summary>
			public void RefreshHitData(NavAABBSweepHit newHit, EHitType newType, bool isWallGrabAllowed,
				AreaNavigator nav, LightFallRect currentPos,
				bool recheck = false, bool doCheckForStep = true)
			{
				hit = newHit;
				if (newType != originalType)
				{
					RefreshHitType(newType, isWallGrabAllowed, nav, currentPos, doCheckForStep);
				}
				else if (recheck)
				{
					if (doCheckForStep)
					{
						RefreshStepHitAndEdgeCases(nav, currentPos);
					}

					this.isWallGrabAllowed = isWallGrabAllowed;
					RefreshWallSide(nav.config.right);
					RefreshCanGrabWall(nav.currentNavigationData);
				}
				else if (isWallGrabAllowed != this.isWallGrabAllowed)
				{
					this.isWallGrabAllowed = isWallGrabAllowed;
					RefreshCanGrabWall(nav.currentNavigationData);
				}
			}

			public void RefreshHitType(EHitType type, bool isWallGrabAllowed, AreaNavigator nav, LightFallRect currentPos,
				bool doCheckForStep = true)
			{
				originalType = type;
				if (doCheckForStep)
				{
					RefreshStepHitAndEdgeCases(nav, currentPos);
				}
				else
				{
					RefreshSpikeAndCavity(nav, currentPos);
				}

				RefreshWallSide(nav.config.right);
				RefreshCanGrabWall(nav.currentNavigationData);
			}
			
			/// <summary>
			/// Moves the contact; setSqDistToZero marks it as already touching. Step checking also
			/// refreshes spike and cavity, which the other branch does alone.
			/// </summary>
			public void RefreshHitPosition(AreaNavigator nav, LightFallRect currentPos, RectLocalSpacePoint hitPos, bool setSqDistToZero = false, bool doCheckStep = true)
			{
				NavAABBSweepHit newHit = hit;
				newHit.point = hitPos;
				if (setSqDistToZero) newHit.sqDistance = 0f;
				hit = newHit;

				if (doCheckStep) RefreshStepHitAndEdgeCases(nav, currentPos);
				else RefreshSpikeAndCavity(nav, currentPos);
			}

			/// <summary>
			/// Step data is kept only while the contact is above the box bottom and within
			/// stepHeight; a plain ground hit inside that band gains step data toward its nearer
			/// bottom corner.
			/// </summary>
			public void RefreshStepHitAndEdgeCases(AreaNavigator nav, LightFallRect currentPos)
			{
				if (isStep)
				{
					if (hit.point.pos.y.IsApproxOrLess(nav.config.stepHeight) && !hit.point.pos.y.IsApproxOrLess(0))
					{
						//Nothing
					}
					else
					{
						RemoveStepData();
					}
				}
				else if (originalType == EHitType.Ground)
				{
					if (hit.point.pos.y.IsApproxOrLess(nav.config.stepHeight) && !hit.point.pos.y.IsApproxOrLess(0))
					{
						step = new StepHitData(
							new Vector2(hit.point.space.x >= 0.5f ? 1 : 0, 0),
							hit.nav
						);
					}
				}

				RefreshSpikeAndCavity(nav, currentPos);
			}

			/// <summary>
			/// A wall whose normal faces right is a left wall. Example: normal (1,0) gives a left
			/// wall. Spike and cavity walls set the side themselves.
			/// </summary>
			public void RefreshWallSide(Vector2 worldRightVector)
			{
				wasWallDataInit = true;
				if (type == EHitType.Wall && !isOutwardSpike && !isInwardCavity)
				{
					isLeftWall = Vector2.Dot(hit.normal, worldRightVector).IsApproxOrMore(0);
				}
			}
			
			/// <summary>
			/// Grab state is inherited when the hit is still on the current nav point; otherwise
			/// both ends of the line must allow grabbing, and anything but a plain wall that allows
			/// grabbing cannot be grabbed.
			/// </summary>
			public void RefreshCanGrabWall(NavigationMovementData currentData)
			{
				wasWallDataInit = true;
				if (originalType == EHitType.Wall && type == EHitType.Wall && !isOutwardSpike && !isInwardCavity &&
				    isWallGrabAllowed)
				{
					if (currentData != null && hit.nav == currentData.hit.hit.nav)
					{
						canGrabWall = currentData.hit.canGrabWall;
					}
					else
					{
						this.canGrabWall = hit.nav.CanBeGrabbed() && hit.nav.GetNext().CanBeGrabbed();
					}
				}
				else
				{
					canGrabWall = false;
				}
			}

			/// <summary>
			/// Ground hits that are steps or touch the box bottom are never turned into spikes or
			/// cavities.
			/// </summary>
			bool IsGroundForInternalChecks()
			{
				return originalType == EHitType.Ground && (isStep || hit.point.pos.y.IsApproxOrLess(0));
			}

			public void RemoveStepData()
			{
				step = null;
			}

			/// <summary>
			/// Resets to the classified type before recomputing; a spike prevents the cavity check.
			/// </summary>
			public void RefreshSpikeAndCavity(AreaNavigator nav, LightFallRect currentPos)
			{
				wasSpikeAndCavityInit = true;
				this.type = originalType;
				spike = ENullableDirection.None;
				vInwardCavity = ENullableDirection.None;
				RefreshSpike_Internal(nav);
				RefreshInwardCavity_Internal(currentPos);
			}

			/// <summary>
			/// Turns edge contacts into spikes: a wall touching the box's bottom edge becomes
			/// ground with spike Up, the top edge becomes ceiling with spike Down, and a side edge
			/// at a vertex whose neighbour is not a wall stays a wall with a spike pointing away
			/// from it. A non-wall hit on a side edge becomes a wall spike.
			/// </summary>
			private void RefreshSpike_Internal(AreaNavigator nav)
			{
				if (isInwardCavity)
					return;

				if (IsGroundForInternalChecks())
					return;

				if (type == EHitType.Wall)
				{
					if (hit.point.IsBottomEdgeHitButNotCorner())
					{
						this.type = EHitType.Ground;
						spike = ENullableDirection.Up;
					}
					else if (hit.point.IsTopEdgeHitButNotCorner())
					{
						this.type = EHitType.Ceiling;
						spike = ENullableDirection.Down;
					}
					else if (hit.point.IsSideEdgeHitButNotCorner(out bool isLeftWall)) //Wall->Wall
					{
						bool hitIsOnNavPoint;
						NavPoint difference;
						if (hit.point.world.IsApproxEqual(hit.nav.position))
						{
							hitIsOnNavPoint = true;
							difference = hit.nav.GetPrevious();
						}
						else if (hit.point.world.IsApproxEqual(hit.nav.GetNext().position))
						{
							hitIsOnNavPoint = true;
							difference = hit.nav.GetNext();
						}
						else
						{
							hitIsOnNavPoint = false;
							difference = hit.nav.GetNext();
						}

						if (hitIsOnNavPoint)
						{
							LineSegment differenceLine =
								new LineSegment(difference.position, difference.GetNext().position);
							EHitType targetType =
								nav.FindHitType(differenceLine.normal, out bool _);
							if (targetType != EHitType.Wall)
							{
								this.type = EHitType.Wall;
								this.isLeftWall = isLeftWall;
								spike = isLeftWall ? ENullableDirection.Right : ENullableDirection.Left;
							}
						}
					}
				}
				else if (type != EHitType.None) //Other -> Wall
				{
					if (hit.point.IsSideEdgeHitButNotCorner(out bool isLeftWall))
					{
						this.type = EHitType.Wall;
						this.isLeftWall = isLeftWall;
						spike = isLeftWall ? ENullableDirection.Right : ENullableDirection.Left;
					}
				}
			}

			/// <summary>
			/// Shared by every wrapper and cleared on each use.
			/// </summary>
			private static List<RectLocalSpacePoint>
				s_CornersBuffer =
					new
						List<
							RectLocalSpacePoint>(4);

			private static List<LineSegment> s_LinesBuffer = new List<LineSegment>(2);

			/// <summary>
			/// Only a contact at a box corner (tolerance 0.001) can be a cavity. A neighbouring
			/// line qualifies when its normal opposes the current one by a dot of -0.25 or less,
			/// beyond about 104 degrees; if either adjacent box corner lies within 0.05 of such a
			/// line, the box is wedged into a cavity.
			/// </summary>
			private void RefreshInwardCavity_Internal(LightFallRect
				currentPos)
			{
				if (isOutwardSpike)
					return;

				if (IsGroundForInternalChecks())
					return;

				if (hit.point.IsCorner(0.001f))
				{
					s_CornersBuffer.Clear();
					s_CornersBuffer.Add(hit.point.GetAdjacentCornerX(currentPos));
					s_CornersBuffer.Add(hit.point.GetAdjacentCornerY(currentPos));

					LineSegment curLine = hit.GetNavLine();
					NavPoint next = hit.nav.GetNext();
					LineSegment nextLine = new LineSegment(next.position, next.GetNext().position);
					LineSegment prevLine = new LineSegment(hit.nav.GetPrevious().position, hit.nav.position);

					s_LinesBuffer.Clear();
					Vector2 curNormal = curLine.normal;

					Vector2 nextNormal = nextLine.normal;
					if (Vector2.Dot(curNormal, nextLine.normal).IsApproxOrLess(-0.25f)) //alignment
					{
						s_LinesBuffer.Add(nextLine);
					}

					Vector2 prevNormal = prevLine.normal;
					if (Vector2.Dot(curNormal, prevLine.normal).IsApproxOrLess(-0.25f)) //alignment
					{
						s_LinesBuffer.Add(prevLine);
					}

					if (s_LinesBuffer.Count > 0)
					{
						int index = -1;
						for (int i = 0; i < s_CornersBuffer.Count; i++)
						{
							for (int j = 0; j < s_LinesBuffer.Count; j++)
							{
								if (s_LinesBuffer[j].ClosestPointOnLine(s_CornersBuffer[i].world, true)
									.IsApproxEqual(s_CornersBuffer[i].world, 0.05f))
								{
									index = i;
									break;
								}
							}

							if (index >= 0)
								break;
						}

						if (index >= 0)
						{
							RectLocalSpacePoint relevantCorner = s_CornersBuffer[index];

							//Check whether it's bottom and/or side or top and/or sides based on this corner
							if (relevantCorner.space.y.IsApproxOrLess(0)) //Ground or left-right wall
							{
								if (hit.point.space.y.IsApproxOrLess(0))
								{
									this.type = EHitType.Ground;
									vInwardCavity = ENullableDirection.Up;
								}
								else
								{
									this.type = EHitType.Wall;
									isLeftWall = hit.point.space.x.IsApproxOrLess(0);
									vInwardCavity = isLeftWall ? ENullableDirection.Right : ENullableDirection.Left;
								}
							}
							else
							{
								if (hit.point.space.y.IsApproxOrMore(1)) //Ceiling or left-right wall
								{
									this.type = EHitType.Ceiling;
									vInwardCavity = ENullableDirection.Down;
								}
								else
								{
									this.type = EHitType.Wall;
									isLeftWall = hit.point.space.x.IsApproxOrLess(0);
									vInwardCavity = isLeftWall ? ENullableDirection.Right : ENullableDirection.Left;
								}
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Current surface state: the classified hit, the line, the walking direction, and the
		/// end-of-line and ledge flags derived from them.
		/// </summary>
		public class NavigationMovementData
		{
			/// <summary>
			/// The walking direction, or the line direction when the walking direction is zero, so
			/// start and end tests still work.
			/// </summary>
			private Vector2 dirForLineDist;
			
			public NavigationMovementData(SweepHitWrapper hit, EDirection mvtDir, AreaNavigator nav) : this(hit)
			{
				if (!this.hit.wasFullyInitialized)
				{
					// Missing wrapper state is computed at the collider's current bounds.
					this.hit.EnsureInitialization(nav, nav.collider.bounds);
				}

				hitLine = hit.hit.GetNavLine();
				SetDirection(nav, mvtDir);
			}

			private NavigationMovementData(SweepHitWrapper hit)
			{
				this.hit = hit;
			}
			
			public SweepHitWrapper hit { get; private set; }

			public LineSegment hitLine { get; private set; }

			public DirectionAndVector generalDirection { get; private set; }
			public Vector2 movementDirection { get; private set; }

			public Vector2
				spikeMovementAxis { get; private set; } //Hit spikeness can modify where the AABB is positioned

			public bool isFlat { get; private set; }
			public bool isAscending { get; private set; }
			public bool isAtTheStartOfTheLine { get; private set; }
			public bool isAtTheEndOfTheLine { get; private set; }
			public Vector2 startOfLinePoint { get; private set; }
			public Vector2 endOfLinePoint { get; private set; }
			public bool canKeepMoving { get; private set; }
			public bool isLedge { get; private set; }
			public NavPoint previousNavPoint { get; private set; }
			public NavPoint nextNavPoint { get; private set; }
			public LineSegment nextNavLine { get; private set; }


			public bool isGround => hit.type == EHitType.Ground;
			public bool isWall => hit.type == EHitType.Wall;
			public bool isCeiling => hit.type == EHitType.Ceiling;

			/// <summary>
			/// Like the public constructor, but completes the wrapper at the given position instead
			/// of the collider's current bounds.
			/// </summary>
			public static NavigationMovementData CreateAndInitalizeData(SweepHitWrapper hit, LightFallRect currentPos,
				EDirection mvtDir,
				AreaNavigator nav)
			{
				NavigationMovementData data = new NavigationMovementData(hit);
				data.hit.EnsureInitialization(nav, currentPos);

				data.hitLine = hit.hit.GetNavLine();
				data.SetDirection(nav, mvtDir);

				return data;
			}

			/// <summary>
			/// Flips the walking direction and swaps the start/end flags and the previous/next
			/// neighbours, then re-evaluates the ledge.
			/// </summary>
			public void Reverse(AreaNavigator nav)
			{
				movementDirection = -movementDirection;
				generalDirection = nav.GetVectorFromDirection(GetInverse(generalDirection.direction));
				isAscending = !isAscending;
				bool tmp = isAtTheEndOfTheLine;
				isAtTheEndOfTheLine = isAtTheStartOfTheLine;
				isAtTheStartOfTheLine = tmp;
				NavPoint prevPoint = previousNavPoint;
				previousNavPoint = nextNavPoint;
				nextNavPoint = prevPoint;
				nextNavLine = new LineSegment(nextNavPoint.position, nextNavPoint.GetNext().position);
				RefreshLedge(nav);
			}

			/// <summary>
			/// Spike axis: none uses the walking axis; left or right spikes use up; top or bottom
			/// spikes use right. Neighbours follow the line's own order when walking along it; a
			/// zero walking direction gives a dot of 0 and uses that same order.
			/// </summary>
			public void SetDirection(AreaNavigator nav, EDirection dir)
			{
				generalDirection = nav.GetVectorFromDirection(dir);

				spikeMovementAxis = hit.spike == ENullableDirection.None
					? generalDirection.vector
					: (hit.spike == ENullableDirection.Left || hit.spike == ENullableDirection.Right)
						? nav.config.up
						: nav.config.right;

				movementDirection = GetMovementDirectionAlongLine(generalDirection, hitLine,
					out Vector2 lineDirection, out Vector2 a, out Vector2 b);

				startOfLinePoint = a;
				endOfLinePoint = b;
				dirForLineDist = movementDirection.IsApproxEqual(Vector2.zero)
					? lineDirection.normalized
					: movementDirection;
				isFlat = IsFlatSurface(hit.hit.normal, generalDirection);
				isAscending = IsAscendingSlope(hit.hit.normal, generalDirection);
				RefreshStartAndEndOfLine();

				if (Vector2.Dot(movementDirection, lineDirection) >= 0)
				{
					previousNavPoint = hit.hit.nav.GetPrevious();
					nextNavPoint = hit.hit.nav.GetNext();
				}
				else
				{
					previousNavPoint = hit.hit.nav.GetNext();
					nextNavPoint = hit.hit.nav.GetPrevious();
				}
				nextNavLine = new LineSegment(nextNavPoint.position, nextNavPoint.GetNext().position);
				RefreshLedge(nav);
			}

			/// <summary>
			/// Recomputes the normal and line from the moved nav point, reclassifies without a
			/// recheck or step check, then re-derives the endpoints and flags.
			/// </summary>
			public void RefreshMovableNavigation(AreaNavigator nav, LightFallRect currentPos)
			{
				if (hit.hit.nav.isCurrentlyMovable)
				{
					var sweepHit = hit.hit;
					sweepHit.CalculateNormal(out LineSegment newLine);
					EHitType newType = nav.FindHitType(sweepHit.normal, out bool wallGrab);

					hitLine = newLine;
					hit.RefreshHitData(sweepHit, newType, wallGrab, nav, currentPos, false, false);

					//Update start and end points
					SetDirection(nav, generalDirection.direction);
				}
			}

			/// <summary>
			/// The spike may change with the contact, so the spike axis is recomputed; the ledge is
			/// not.
			/// </summary>
			public void RefreshHitPosition(AreaNavigator nav, LightFallRect currentPos, RectLocalSpacePoint hitPos, bool setSqDistToZero = false, bool doCheckStep = true)
			{
				hit.RefreshHitPosition(nav, currentPos, hitPos, setSqDistToZero, doCheckStep);
				spikeMovementAxis = hit.spike == ENullableDirection.None
					? generalDirection.vector
					: (hit.spike == ENullableDirection.Left || hit.spike == ENullableDirection.Right)
						? nav.config.up
						: nav.config.right;

				RefreshStartAndEndOfLine();
			}

			public void RefreshHitPositionAndLedge(AreaNavigator nav, LightFallRect currentPos, RectLocalSpacePoint pos, bool setSqDistToZero = false, bool doCheckStep = true)
			{
				RefreshHitPosition(nav, currentPos, pos, setSqDistToZero, doCheckStep);
				RefreshLedge(nav);
			}
			
			/// <summary>
			/// Projects the contact onto the walking direction against both ends. Example: ends
			/// (0,0) and (4,0), direction (1,0): a contact at (4,0) is at the end, and one at (1,0)
			/// is at neither end.
			/// </summary>
			public void RefreshStartAndEndOfLine()
			{
				Vector2 fromStart = hit.hit.point.world - startOfLinePoint;
				float startDistToEdge = Vector2.Dot(fromStart, dirForLineDist);

				isAtTheStartOfTheLine = (startDistToEdge).IsApproxOrLess(0);

				Vector2 fromEnd = endOfLinePoint - hit.hit.point.world;
				float endDistToEdge = Vector2.Dot(fromEnd, dirForLineDist);
				isAtTheEndOfTheLine = (endDistToEdge).IsApproxOrLess(0);
			}

			/// <summary>
			/// Only at the end of a line: the next line must match the surface type (walls must
			/// also face the same side). A blocked end is a ledge when the next line bends away
			/// from the normal; a continuing end is a ledge when the angle exceeds
			/// maxGroundSpikeAngle for ground (60) or minAngleForWallLedge for walls (20). Example:
			/// ground to ground at 45 degrees continues without a ledge.
			/// </summary>
			public void RefreshLedge(AreaNavigator nav)
			{
				if (isAtTheEndOfTheLine)
				{
					Vector2 targetLineNormal =
						nextNavLine.normal;

					EHitType targetType;
					bool targetCanGrabWall;
					if (isGround) //Ground ledge?
					{
						targetType =
							nav.FindHitType(targetLineNormal, out targetCanGrabWall);
						canKeepMoving =
							targetType == EHitType.Ground;
					}
					else if (isWall) //Wall ledge?
					{
						targetType =
							nav.FindHitType(targetLineNormal, out targetCanGrabWall);
						canKeepMoving = targetType == EHitType.Wall &&
						                (Vector2.Dot(hit.hit.normal, nav.config.right).IsApproxOrMore(0) ==
						                 Vector2.Dot(targetLineNormal, nav.config.right).IsApproxOrMore(0))
							;
					}
					else if (isCeiling) //Ceiling ledge?
					{
						targetType =
							nav.FindHitType(targetLineNormal, out targetCanGrabWall);
						canKeepMoving =
							targetType == EHitType.Ceiling;
					}
					else
					{
						targetType =
							nav.FindHitType(targetLineNormal, out targetCanGrabWall);
						// A surface of type None continues only onto another None line.
						canKeepMoving = targetType == EHitType.None;
					}

					if (!canKeepMoving)
					{
						Vector2 fromNextPointToCurrent;
						if (hit.hit.nav.GetNext() == nextNavPoint)
						{
							fromNextPointToCurrent = nextNavLine.direction;
						}
						else if (hit.hit.nav.GetPrevious() == nextNavPoint)
						{
							fromNextPointToCurrent = -nextNavLine.direction;
						}
						else
						{
							fromNextPointToCurrent = Vector2.zero;
						}

						isLedge = !Vector2.Dot(fromNextPointToCurrent, hit.hit.normal).IsApproxOrMore(0);
					}
					else
					{
						canKeepMoving = true;

						if (targetType == EHitType.Ground)
						{
							isLedge = !Vector2.Angle(hit.hit.normal, targetLineNormal).IsApproxOrLess(nav.config.maxGroundSpikeAngle);
						}
						else if (targetType == EHitType.Wall)
						{
							isLedge = !Vector2.Angle(hit.hit.normal, targetLineNormal).IsApproxOrLess(nav.config.minAngleForWallLedge);
						}
						else
						{
							// For ceilings, the end is a ledge when both normals face the same
							// vertical side.
							isLedge = Vector2.Dot(hit.hit.normal, nav.config.up).IsApproxOrMore(0) ==
							          Vector2.Dot(targetLineNormal, nav.config.up).IsApproxOrMore(0);
						}
					}
				}
				else
				{
					isLedge = false;
					canKeepMoving = true;
				}
			}
		}

		/// <summary>
		/// Per-line values cached during one overlap pass.
		/// </summary>
		private class OverlapCacheData
		{
			public LineSegment line;
			public float sqLength;
			public Vector2 normal;
			public Vector2 dir;
		}
		
		#endregion

		#region Nested Types

		public enum EDirection
		{
			Up = 0,
			Down = 1,
			Left = 2,
			Right = 3
		}

		/// <summary>
		/// Chooses which box edge meets a vertical ledge in GetTargetSpaceForNavigationData.
		/// </summary>
		public enum EVerticalLedgeHandling
		{
			Default,
			UseCurrentSpace,
			UseCurrentSpaceIfNotGrabbable,
		}

		public enum EHitType
		{
			None,
			Ground,
			Ceiling,
			Wall
		}

		/// <summary>
		/// None means no spike or cavity; otherwise the direction the spike or cavity faces.
		/// </summary>
		public enum ENullableDirection
		{
			None,
			Up,
			Down,
			Left,
			Right,
		}

		/// <summary>
		/// Serializable settings; the axis vectors are set to the world axes in the constructor.
		/// </summary>
		[Serializable]
		public class Config
		{
			#region Variables
			
			public bool checkContainment;
			public bool doAttemptToResolveContainment;

			public Vector2 upwards = Vector2.up;

			/// <summary>
			/// Angle between up vector and surface  normal for it to be
			/// considered a ground surface
			/// </summary>
			public float maxGroundAngle = 60;

			/// <summary>
			/// Angle between up vector and surface  normal for it to be
			/// considered a wall surface
			/// </summary>
			public float maxWallAngle = 30;

			/// <summary>
			/// Height from bottom of aabb at which we can enter walk inside a step nav etc..
			/// </summary>
			public float stepHeight = 0.2f;

			/// <summary>
			/// To ungrab movable navigation
			/// </summary>
			public float maxSqDistToFollowMovable = 100 * 100;
			#endregion
			
			//More advanced, avoid changing
			#region Advanced Variables
			
			[Header("Advanced")]
			public bool checkOverlaps = true;
			/// <summary>
			/// Interval handed to the containment timer between checks.
			/// </summary>
			public float containmentCheckInterval = 0.25f;
			/// <summary>
			/// Tolerance passed to the grid overlap test.
			/// </summary>
			public float overlapTolerance = 0.1f;
			/// <summary>
			/// Fixed slide distance used when the overlap solver has no second line to align with.
			/// </summary>
			public float overlapPushOutDist = 1f;
			public bool sweepCornerMovement = true;
			public bool sweepMovableMovement = true;
			public int maxOverlapSolverIterations = 3;
			public int maxContainmentSolverIterations = 2;
			/// <summary>
			/// Caps on steps that move and on all walk calls including line hops.
			/// </summary>
			public int maxMoveSolverIterations = 5;
			public int maxTotalSolverIterations = 20;
			/// <summary>
			/// The angle of a spike vertice required for sticking tangentually to it
			/// </summary>
			public float maxGroundSpikeAngle = 60;

			/// <summary>
			/// Angle based on the line we're coming from that needs to be met in order to mover to the next line
			/// </summary>
			public float minAngleForWallLedge = 20;

			/// <summary>
			/// If we end up on a non-grabbable wall, should we move on to deal with it as a ledge and teleport
			/// to the opposite side, at our y value? That would be the useCurrentSpaceIfNotGrabbable bool.
			///
			/// Should we teleport to the opposite side, at our current y value in this temporary ledge? That'd be the useCurrentSpace bool
			/// </summary>
			public EVerticalLedgeHandling verticalLedge = EVerticalLedgeHandling.UseCurrentSpaceIfNotGrabbable;

			/// <summary>
			/// MIN force level against the normal of the navigation surface required to leave the surface via continous movement
			/// </summary>
			public float minUpwardsForceToLeaveGround = 0.2f;

			/// <summary>
			/// MIN force level against the normal of the navigation surface required to leave the surface via continous movement
			/// </summary>
			public float minOppositeForceToLeaveWall = 0.2f;

			/// <summary>
			/// MIN force level against the normal of the navigation surface required to leave the surface via continous movement
			/// </summary>
			public float minDownwardsForceToLeaveCeiling = 0.1f;
			#endregion
			
			//Debug
			[Header("Debug")]
			#region Debug Variables
			public bool drawOverlaps = true;
			public bool drawSweeps = true;
			#endregion

			/// <summary>
			/// Axis vectors start as the world axes with no rotation.
			/// </summary>
			public Config()
			{
				rotation = Quaternion.identity;
				inverseRotation = Quaternion.identity;
				up = Vector2.up;
				down = Vector2.down;
				right = Vector2.right;
				left = Vector2.left;
			}

			public Quaternion rotation { get; private set; }
			public Quaternion inverseRotation { get; private set; }

			public Vector2 up { get; private set; }
			public Vector2 left { get; private set; }
			public Vector2 right { get; private set; }
			public Vector2 down { get; private set; }
			
			public void RefreshCachedData()
			{
			}
		}

		/// <summary>
		/// Receives the walk distance left; returns true to leave, with a zero offset meaning
		/// release without a sweep off.
		/// </summary>
		public delegate bool CanLeaveNavDelegate(float distanceLeft, out Vector2 movementOffNavigation);

		/// <summary>
		/// Runs at the end of Move from the final box position; returning true adds the offset to
		/// the result.
		/// </summary>
		private delegate bool FinishMovementDelegate(LightFallRect position, out Vector2 movement);
		#endregion
	}
}
