/*
 * Editor gizmo check that draws a yellow line between two assigned transforms and asks the path
 * where that line crosses it.
 */
using UnityEngine;
using System.Collections.Generic;

public class Bezier2DTestLineIntersect : MonoBehaviour 
{
	public Transform p1;
	public Transform p2;
	public BezierPath2D path;

	void OnDrawGizmos()
	{
		if (p1 == null || p2 == null || path == null)
		{
			return;
		}

		Debug.DrawLine(p1.position, p2.position, Color.yellow);

		List<Vector2> intersections = path.GetLineIntersections(p1.position, p2.position);

		foreach (Vector2 pos in intersections)
		{
		}
	}
}
