using System;
using System.Collections.Generic;
using TelmeTra.CharacterNavigation;
using UnityEngine;

/// <summary>
/// This class is just a wrapper for certain methods.
/// </summary>
public class NavColliderUtil {
	// Never add vertices after calling this
	public static Vector2[] GetBoxColliderVertexes(BoxCollider2D collider) {
		// Half of size gives corners centred on the collider pivot, e.g. size (2,1) gives corners
		// at (-1,-0.5) and (1,0.5).
		Vector2 colliderExtents = collider.size * .5f;
		Vector2 bottomLeft = -colliderExtents;
		Vector2 topRight = colliderExtents;

		Vector2[] vertexes = new Vector2[] {
				bottomLeft,
				new Vector2(topRight.x, bottomLeft.y),		// down right
				topRight,										// up right
				new Vector2(bottomLeft.x, topRight.y),		// up left
				};

		// Scale is taken from the whole parent chain, since a child collider is also scaled by
		// every ancestor.
		Vector2 hierarchicalScale = GetHierarchicalScale(collider.transform);

		// Apply rotation. Obviously we're not handling skew.  :)
		TRS(vertexes, collider.offset, collider.transform.rotation, hierarchicalScale);

		// make sure order of vertices is clockwise
		if (IsPathClockwise(vertexes)) {
			// IsPathClockwise returns true for a positive shoelace sum, so reversing then leaves
			// the path in the other winding; every outline returned here shares that same order.
			Array.Reverse(vertexes);
		}

		for (int i = 0; i < vertexes.Length; i += 1) {
			// World position is added last, after scale and rotation, so the pivot stays at the
			// transform origin.
			vertexes[i] += collider.transform.position.ToVector2();
		}

		return vertexes;
	}

	// Never add vertices after calling this
	public static Vector2[] GetPolygonColliderVertexes(PolygonCollider2D collider) {
		Vector2 hierarchicalScale = GetHierarchicalScale(collider.transform);
		// The scale, rotate and reverse steps below run in place on this array, so they act on
		// whatever array points returned.
		Vector2[] vertexes = collider.points;

		TRS(vertexes, collider.offset, collider.transform.rotation, hierarchicalScale);

		// make sure order of vertices is clockwise
		if (IsPathClockwise(vertexes)) {
			Array.Reverse(vertexes);
		}

		for (int i = 0; i < vertexes.Length; i += 1) {
			vertexes[i] += collider.transform.position.ToVector2();
		}

		return vertexes;
	}

	/// <summary>
	/// Shoelace-style sum over consecutive pairs. For the square (0,0),(1,0),(1,1),(0,1) the terms
	/// total -2, so it returns false. A zero-area path returns true.
	/// </summary>
	public static Boolean IsPathClockwise(Vector2[] points) {
		float total = 0;

		points.ForEveryPair((p1, p2) => {
			total += ((p2.x - p1.x) * (p2.y + p1.y));
			return true;
		});

		return total >= 0;
	}

	public static Boolean IsPathClockwise(List<ComplexPolygon.Vertex> vertices) {
		float total = 0;

		vertices.ForEveryPair((p1, p2) => {
			total += ((p2.pos.x - p1.pos.x) * (p2.pos.y + p1.pos.y));
			return true;
		});

		return total >= 0;
	}

	// The colliders are *not* relative to their parent (the vertices aren't in local space),
	// so simply applying the trasform's scale to the very top level transform isn't sufficient.
	private static Vector2 GetHierarchicalScale(Transform transform) {
		// Starts from the transform's own localScale, and the loop multiplies in each parent's
		// scale in turn.
		Vector2 hierarchicalScale = transform.localScale;

		while (transform) {
			transform = transform.parent;

			// If we have a parent, scale them too.
			if(transform) {
				hierarchicalScale = Vector2.Scale(hierarchicalScale, transform.localScale);
			}
		}

		return hierarchicalScale;
	}

	public static Vector2[] TerrainToPoints(Ferr2DT_PathTerrain terrain) {
		// Ferr2D can return several collider paths, and all of them are merged into one list here.
		List<List<Vector2>> points = terrain.GetColliderVerts();

		List<Vector2> list = new List<Vector2>();

		// Following is a hack because somehow terrains may end up generating mulitple vertices
		// at the same place which means the width of the terrain will always be 0, even if the
		// terrains probably render fine. You might be observing weird behaviour if you're using
		// sharp terrains... but seeing as if you're using `Circle` points and such the nav
		// surface generation will fail ¯\_(ツ)_/¯
		for (int i = 0; i < points.Count; i += 1) {
			if (i >= 1) {
				Debug.LogWarning("Oh! There's more than one index in this weirdly multi dimensional list! Look it up!");
			}

			// Walks each path backwards and skips any exact duplicate point. Duplicates anywhere
			// in the list are dropped, not just neighbouring ones, which costs O(n²).
			for(int j = points[i].Count - 1; j >= 0; j -= 1) {
				if (list.Contains(points[i][j]))
					continue;

				list.Add(points[i][j]);
			}
		}

		Vector2 hierarchicalScale = GetHierarchicalScale(terrain.transform);
		Vector2[] vertexes = list.ToArray();

		// The offset is zero because terrain vertices are already relative to the terrain pivot.
		TRS(vertexes, Vector2.zero, terrain.transform.rotation, hierarchicalScale);

		// make sure order of vertices is clockwise
		if (IsPathClockwise(vertexes)) {
			Array.Reverse(vertexes);
		}

		for (int i = 0; i < vertexes.Length; i += 1) {
			vertexes[i] += terrain.transform.position.ToVector2();
		}

		return vertexes;
	}

	/// <summary>
	/// Order is scale, then rotate, then add the scaled and rotated offset. This matches how a
	/// collider offset moves with its transform.
	/// </summary>
	private static void TRS(Vector2[] points, Vector2 translation, Quaternion rot, Vector2 scale) {
		// Scale the translation
		translation = Vector2.Scale(translation, scale);
		// Rotate the translation
		translation = (rot * translation.ToVector3()).ToVector2();

		// Rotate and translate all vertices
		for(int i = 0; i < points.Length; i += 1) {
			Vector2 vertex = points[i];
			// Scale the vertex around pivot
			vertex = Vector2.Scale(vertex, scale);
			// Rotate the vertex around pivot (which is zero for colliders)
			vertex = (rot * vertex.ToVector3()).ToVector2();

			// Translate the vertex
			vertex += translation;

			// Apply the modified vertex back into the array
			points[i] = vertex;
		}
	}
}
