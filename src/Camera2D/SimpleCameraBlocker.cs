/*
 * Keeps a static registry of active camera blockers, each tied to a BezierPath2D curve, and uses
 * it to push a requested camera position off the curves. Unity lifecycle callbacks and Activate
 * call TrackBlocker, which adds or removes the instance according to its interacting and enabled
 * state. GetAdjustedCameraPosition builds a viewport rect around the requested position and passes
 * it through every registered blocker in order. Each blocker that blocks yields a new coordinate
 * on one axis, and the result averages these per axis. When recursive positioning is on, a changed
 * value moves the viewport, and all lower-indexed blockers are evaluated again against it.
 */
using UnityEngine;
using System.Collections.Generic;

namespace Camera2D
{
	public partial class SimpleCameraBlocker : InteractibleToggle
	{
		[Tooltip("Tolerance in percentage of the camera's viewport size (0-1). E.g. with 0.2, the camera's viewport for the blocker will be 80% of the size of the real-time viewport.")]
		public float tolerance;
		public bool blockBothSides;

		public bool isVertical = true;

		[SerializeField, HideInInspector]
		internal bool canGoThrough = true;
		[SerializeField, HideInInspector]
		internal bool blockPositiveSide = true;

		private BezierPath2D cachedBezier;

		/// <summary>
		/// Scratch buffer that the curve queries and every Solve method reuse, so it holds only the
		/// most recent query's points.
		/// </summary>
		private List<Vector2> points;

		public SimpleCameraBlocker() : base(true)
		{
		}

		public BezierPath2D bezier
		{
			// Looks up the curve lazily and caches it after the first non-null result.
			get
			{
				if (cachedBezier == null)
					cachedBezier = this.GetComponentInHierarchy<BezierPath2D>();
				return cachedBezier;
			}
		}

		/// <summary>
		/// OnEnable also fires before Start, so this flag lets Start, not OnEnable, do the first
		/// registration.
		/// </summary>
		public bool wasStarted { get; private set; }

		protected override void Start()
		{
			base.Start();
			TrackBlocker();
			wasStarted = true;
		}

		protected virtual void OnDestroy()
		{
			DisableBlocker();
			// Runs after DisableBlocker so the registry drops this instance once it is no longer
			// interacting or active.
			TrackBlocker();
		}

		protected virtual void OnEnable()
		{
			if (!wasStarted)
				return;
			TrackBlocker();
		}

		protected virtual void OnDisable()
		{
			TrackBlocker();
		}

		/// <summary>
		/// Uses AddIfUnique so repeated lifecycle calls cannot register the same blocker twice.
		/// </summary>
		private void TrackBlocker()
		{
			if (isInteracting && isActiveAndEnabled)
				s_Blockers.AddIfUnique(this);
			else
				s_Blockers.Remove(this);
		}

		public override void Activate()
		{
			base.Activate();
			TrackBlocker();
		}

		/// <summary>
		/// Registry of the blockers that GetAdjustedCameraPosition walks; list order sets blocker
		/// indices.
		/// </summary>
		private static List<SimpleCameraBlocker> s_Blockers = new List<SimpleCameraBlocker>();
		/// <summary>
		/// Last value each blocker index contributed, kept aligned with blocker indices so that it
		/// can be subtracted before re-adding.
		/// </summary>
		private static List<float> s_Adjustments = new List<float>();
		/// <summary>
		/// Distinct blocker indices that contributed to the x and y sums; their counts are the
		/// divisors for the averages.
		/// </summary>
		private static HashSet<int> s_HorzBlockers = new HashSet<int>();
		private static HashSet<int> s_VertBlockers = new HashSet<int>();


		public static Vector2 GetAdjustedCameraPosition(Vector2 pos, Vector2 cameraLead)
		{
			if (s_Blockers.Count < 1 || Singletons.camera2d == null)
				return pos;

			s_Adjustments.Clear();
			s_HorzBlockers.Clear();
			s_VertBlockers.Clear();

			var adjustedPosSum = Vector2.zero;
			var vpSize = Singletons.camera2d.GetViewportSizeForPPM(Singletons.camera2d.pixelsPerMeter);
			// Viewport rect of the camera's size, centered on the requested position.
			var vp = new LightFallRect(pos - vpSize / 2, vpSize);
			for (int blockerIndex = 0; blockerIndex < s_Blockers.Count; ++blockerIndex)
			{
				ProcessBlocker(blockerIndex, pos, cameraLead, ref vp, ref adjustedPosSum);
			}

			// Averages the blocked axes, e.g. two horizontal blockers giving x = 4 and x = 6
			// return x = 5; an axis with no blocker keeps the requested coordinate.
			if (s_HorzBlockers.Count > 0)
				adjustedPosSum.x /= s_HorzBlockers.Count;
			else
				adjustedPosSum.x = pos.x;

			if (s_VertBlockers.Count > 0)
				adjustedPosSum.y /= s_VertBlockers.Count;
			else
				adjustedPosSum.y = pos.y;

			return adjustedPosSum;
		}


		private static void ProcessBlocker(int blockerIndex, Vector2 initialPos, Vector2 camLead, ref LightFallRect vp, ref Vector2 adjustedPosSum)
		{
			// On the first pass vp is centered on the requested position, so this is that position
			// minus the camera lead.
			var posWithoutCamLead = vp.center - camLead;

			ProcessBlocker(blockerIndex, initialPos, camLead, ref vp, ref adjustedPosSum, ref posWithoutCamLead);
		}

		private static void ProcessBlocker(int blockerIndex, Vector2 initialPos, Vector2 camLead, ref LightFallRect vp, ref Vector2 adjustedPosSum, ref Vector2 posWithoutCamLead)
		{
			bool bAdjusted;
			if (s_Blockers[blockerIndex] == null)
			{
				// A zero entry is still appended so s_Adjustments stays indexed by blocker index.
				if (blockerIndex >= s_Adjustments.Count)
					s_Adjustments.Add(0f);
				bAdjusted = false;
			}
			else
			{
				float pos;
				bool isX;
				if (s_Blockers[blockerIndex].BlocksCamera(vp, posWithoutCamLead, out pos, out isX))
				{
					// Removes this blocker's earlier contribution from the sum before the new
					// value is added below, so a re-evaluated blocker is counted once.
					bAdjusted = UpdateAdjustmentValue(blockerIndex, pos, isX, ref adjustedPosSum);

					if (isX)
					{
						s_HorzBlockers.Add(blockerIndex);
						adjustedPosSum.x += pos;
					}
					else
					{
						s_VertBlockers.Add(blockerIndex);
						adjustedPosSum.y += pos;
					}
				}
				else
				{
					if (blockerIndex >= s_Adjustments.Count)
						s_Adjustments.Add(0f);
					bAdjusted = false;
				}
			}

			// Re-checking lower indices lets blockers already passed react to the moved viewport;
			// each nested call recurses again only if its value changes.
			if (bAdjusted && ApplicationData.GetInstance().recursiveCameraPositionning)
			{
				AdjustViewport(ref vp, ref posWithoutCamLead, adjustedPosSum, initialPos, camLead);

				for (int lowerIndex = 0; lowerIndex < blockerIndex; ++lowerIndex)
					ProcessBlocker(lowerIndex, initialPos, camLead, ref vp, ref adjustedPosSum, ref posWithoutCamLead);
			}
		}

		private static bool UpdateAdjustmentValue(int index, float val, bool isX, ref Vector2 adjustedPosSum)
		{
			// On a blocker's first pass, entries 0..index-1 already exist, so Add stores the value
			// at exactly this index.
			if (index >= s_Adjustments.Count)
			{
				s_Adjustments.Add(val);
				return true;
			}

			if (isX)
				adjustedPosSum.x -= s_Adjustments[index];
			else
				adjustedPosSum.y -= s_Adjustments[index];

			// Reports a change only when the value differs beyond approximate equality, which
			// limits the recursive re-processing.
			var bRet = !val.IsApproxEqual(s_Adjustments[index]);
			s_Adjustments[index] = val;
			return bRet;
		}

		public bool BlocksCamera(LightFallRect targetPos, Vector2 targetPosWithoutCamLead, out float adjustedPosition, out bool isX)
		{
			return BlocksCamera_Internal(targetPos, targetPosWithoutCamLead, out adjustedPosition, out isX);
		}

		private bool BlocksCamera_Internal(LightFallRect targetPos, Vector2 targetPosWithoutCamLead, out float adjustedPosition, out bool isX)
		{
			if (isActiveAndEnabled && isInteracting)
			{
				// Shrinks the rect by size times tolerance before testing; a zero tolerance skips
				// the shrink.
				if (!tolerance.IsApproxEqual(0))
					targetPos.Shrink(targetPos.size * tolerance);
				// A vertical blocker tests horizontal overlap and then solves on y; a horizontal
				// one tests vertical overlap and solves on x.
				var bOverlaps = isVertical ? bezier.Bounds.OverlapsHorionztally(targetPos) : bezier.Bounds.OverlapsVertically(targetPos);
				if (bOverlaps)
				{
					if (!blockBothSides && !canGoThrough)
						return SolveBasedOnSingleBlockDirection(targetPos, out adjustedPosition, out isX);

					var center = targetPos.center;
					if (isVertical)
					{
						isX = false;
						bezier.GetPointsForX(center.x, ref points);
						// When the curve has no point at the view's center x, it is sampled 0.01
						// inside whichever bounds edge is on the center's side.
						if (points.Count < 1)
						{
							if (bezier.Bounds.center.x <= center.x)
								bezier.GetPointsForX(bezier.Bounds.xMax - 0.01f, ref points);
							else
								bezier.GetPointsForX(bezier.Bounds.x + 0.01f, ref points);
						}

						if (points.Count > 0)
						{
							var averagePoint = Vector2.zero;
							for (int i = 0; i < points.Count; ++i)
							{
								averagePoint += points[i];
							}
							averagePoint /= points.Count;
							// The side is chosen from the position without camera lead, compared
							// with the curve's average height; on an unblocked side this falls
							// through to return false.
							if (targetPosWithoutCamLead.y >= averagePoint.y)
							{
								if (blockBothSides || blockPositiveSide)
									return SolveOnTop(targetPos, out adjustedPosition);
							}
							else if (blockBothSides || !blockPositiveSide)
								return SolveOnBottom(targetPos, out adjustedPosition);
						}
					}
					else
					{
						isX = true;
						bezier.GetPointsForY(center.y, ref points);
						if (points.Count < 1)
						{
							if (bezier.Bounds.center.y <= center.y)
								bezier.GetPointsForY(bezier.Bounds.yMax - 0.01f, ref points);
							else
								bezier.GetPointsForY(bezier.Bounds.y + 0.01f, ref points);
						}

						if (points.Count > 0)
						{
							var averagePoint = Vector2.zero;
							for (int i = 0; i < points.Count; ++i)
							{
								averagePoint += points[i];
							}
							averagePoint /= points.Count;

							if (targetPosWithoutCamLead.x >= averagePoint.x)
							{
								if (blockBothSides || blockPositiveSide)
									return SolveOnRight(targetPos, out adjustedPosition);
							}
							else if (blockBothSides || !blockPositiveSide)
								return SolveOnLeft(targetPos, out adjustedPosition);
						}
					}
				}

			}

			// Reached when inactive, not overlapping, no curve points found, or the view is on an
			// unblocked side.
			isX = false;
			adjustedPosition = 0f;
			return false;
		}

		/// <summary>
		/// Gathers curve points at the rect's right and left edges, then appends every node lying
		/// horizontally within the rect.
		/// </summary>
		private void GetHorizontalPoints(LightFallRect pos, ref List<Vector2> pts)
		{
			bezier.GetPointsForX(pos.xMax, ref pts);
			bezier.GetAdditivePointsForX(pos.x, ref pts);

			for (int i = 0; i < bezier.nodesCount; ++i)
			{
				var node = bezier.GetNodeAt(i);
				if (pos.ContainsHorizontally(node.point))
					pts.Add(node.point);
			}
		}

		private void GetVerticalPoints(LightFallRect pos, ref List<Vector2> pts)
		{
			bezier.GetPointsForY(pos.yMax, ref pts);
			bezier.GetAdditivePointsForY(pos.y, ref pts);

			for (int i = 0; i < bezier.nodesCount; ++i)
			{
				var node = bezier.GetNodeAt(i);
				if (pos.ContainsVertically(node.point))
					pts.Add(node.point);
			}
		}

		private bool SolveBasedOnSingleBlockDirection(LightFallRect pos, out float adjustedPosition, out bool isX)
		{
			if (isVertical)
			{
				isX = false;
				if (blockPositiveSide)
					return SolveOnTop(pos, out adjustedPosition);
				return SolveOnBottom(pos, out adjustedPosition);
			}
			isX = true;
			if (blockPositiveSide)
				return SolveOnRight(pos, out adjustedPosition);
			return SolveOnLeft(pos, out adjustedPosition);
		}

		private bool SolveOnTop(LightFallRect targetPos, out float adjustedPosition)
		{
			// Finds the highest curve point plus half the rect height; e.g. center y 3, height 10,
			// point y 0 gives 5 > 3, so the center moves to 5 and the bottom edge rests on the
			// curve.
			adjustedPosition = targetPos.center.y;
			GetHorizontalPoints(targetPos, ref points);
			var approximateYMax = adjustedPosition;
			var halfHeight = targetPos.height / 2;
			int indexOfLargest = -1;
			if (points != null)
			{
				for (int i = 0; i < points.Count; ++i)
				{
					var yMax = points[i].y + halfHeight;
					if (yMax > approximateYMax)
					{
						indexOfLargest = i;
						approximateYMax = yMax;
					}
				}
			}
			if (indexOfLargest >= 0)
			{
				adjustedPosition = approximateYMax;
				return true;
			}

			// No candidate above the current center means the view already clears the curve.
			return false;
		}

		private bool SolveOnBottom(LightFallRect targetPos, out float adjustedPosition)
		{
			// Mirror of SolveOnTop: the lowest point minus half height, when it is below the
			// center, puts the top edge on the curve.
			adjustedPosition = targetPos.center.y;
			GetHorizontalPoints(targetPos, ref points);
			var approximateYMin = adjustedPosition;
			var halfHeight = targetPos.height / 2;
			int indexOfSmallest = -1;
			if (points != null)
			{
				for (int i = 0; i < points.Count; ++i)
				{
					var yMin = points[i].y - halfHeight;
					if (yMin < approximateYMin)
					{
						indexOfSmallest = i;
						approximateYMin = yMin;
					}
				}
			}

			if (indexOfSmallest >= 0)
			{
				adjustedPosition = approximateYMin;
				return true;
			}

			return false;
		}

		private bool SolveOnLeft(LightFallRect targetPos, out float adjustedPosition)
		{
			// Same as SolveOnBottom on x: the view's right edge lands on the leftmost curve point.
			adjustedPosition = targetPos.center.x;
			GetVerticalPoints(targetPos, ref points);
			var approximateXMin = adjustedPosition;
			var halfWidth = targetPos.width / 2;
			int indexOfSmallest = -1;
			if (points != null)
			{
				for (int i = 0; i < points.Count; ++i)
				{
					var xMin = points[i].x - halfWidth;
					if (xMin < approximateXMin)
					{
						indexOfSmallest = i;
						approximateXMin = xMin;
					}
				}
			}

			if (indexOfSmallest >= 0)
			{
				adjustedPosition = approximateXMin;
				return true;
			}

			return false;
		}

		private bool SolveOnRight(LightFallRect targetPos, out float adjustedPosition)
		{
			// Same as SolveOnTop on x: the view's left edge lands on the rightmost curve point.
			adjustedPosition = targetPos.center.x;
			GetVerticalPoints(targetPos, ref points);
			var approximateXMax = adjustedPosition;
			var halfWidth = targetPos.width / 2;
			int indexOfLargest = -1;
			if (points != null)
			{
				for (int i = 0; i < points.Count; ++i)
				{
					var xMax = points[i].x + halfWidth;
					if (xMax > approximateXMax)
					{
						indexOfLargest = i;
						approximateXMax = xMax;
					}
				}
			}

			if (indexOfLargest >= 0)
			{
				adjustedPosition = approximateXMax;
				return true;
			}

			return false;
		}

		public void EnableBlocker()
		{
			SetBlockerActive(true);
		}

		public void DisableBlocker()
		{
			SetBlockerActive(false);
		}

		public void SetBlockerActive(bool enable)
		{
			// Returns early when already in the requested state; otherwise Activate runs, whose
			// override here also re-runs TrackBlocker.
			if (enable == isInteracting)
				return;

			Activate();
		}
	}
}
