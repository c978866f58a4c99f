/*
 * A navigation area that, when it becomes active, kills Nox if Nox's collider bounds are inside
 * it. The test is either a rectangle overlap with the area's bounds or a polygon test on the four
 * corners of Nox's bounds.
 */
using TelmeTra.CharacterNavigation;
using UnityEngine;

public class DeadlyDynamicBody : DynamicNavigationArea {

	public bool doKillNoxOnActivation = true;
	public bool checkBoundOverlapOnly = true;
	public float overlapTolerance = .02f;

	protected override void SetActive_Internal(bool enable) {
		base.SetActive_Internal(enable);

		if (isActive && doKillNoxOnActivation && Singletons.noxController != null
			&& Singletons.noxState != null) {
			LightFallRect noxRect = (LightFallRect)Singletons.noxController.cachedCollider.bounds;

			if (checkBoundOverlapOnly) {
				// Tests only the area's bounding rectangle, within overlapTolerance, so it can
				// kill Nox inside the bounds but outside the polygon.
				if (area.GetBounds().Overlaps(noxRect, overlapTolerance)) {
					Singletons.noxState.Kill();
				}
			} else {
				ComplexPolygon polygon = area.polygon;

				if (polygon != null) {
					bool isInside;

					// With a tolerance near zero, a plain Contains test is done on each corner.
					// Otherwise ContainsButNotOnEdge is used with the tolerance. Either way only
					// the four corners are tested, so a polygon that overlaps Nox without holding
					// any corner does not kill.
					if (LightfallUtilities.IsApproxEqual(overlapTolerance, 0, 0.0001f)) {
						isInside =
							// Checking if poly OR polygon fails to detect intersections in LeafControlArea not sure why but I hope this alternative works until we find a better solution.
							polygon.Contains(noxRect.bottomLeft) || polygon.Contains(noxRect.bottomRight)
							|| polygon.Contains(noxRect.topRight) || polygon.Contains(noxRect.topLeft);
					} else {
						isInside =
							polygon.ContainsButNotOnEdge(noxRect.bottomLeft, overlapTolerance)
							|| polygon.ContainsButNotOnEdge(noxRect.bottomRight, overlapTolerance)
							|| polygon.ContainsButNotOnEdge(noxRect.topRight, overlapTolerance)
							|| polygon.ContainsButNotOnEdge(noxRect.topLeft, overlapTolerance);
					}

					if (isInside) {
						Singletons.noxState.Kill();
					}
				}
			}
		}
	}
}
