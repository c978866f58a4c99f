// Stand-in for Ferr2D's path terrain: it holds the terrain's path points and hands them back as the
// collider outline; it builds no mesh and makes no physics collider.
using System.Collections.Generic;
using UnityEngine;

public class Ferr2DT_PathTerrain : MonoBehaviour
{
    /// <summary>
    /// Whether the terrain makes a collider from its path.
    /// </summary>
    public bool createCollider = true;

    /// <summary>
    /// The terrain's closed path, in the terrain's local space.
    /// </summary>
    public List<Vector2> pathVerts = new List<Vector2>();

    /// <summary>
    /// The collider outlines: the closed path as one polygon, or none while the path has fewer
    /// than three points.
    /// </summary>
    public List<List<Vector2>> GetColliderVerts()
    {
        List<List<Vector2>> result = new List<List<Vector2>>();
        if (pathVerts != null && pathVerts.Count >= 3)
        {
            result.Add(new List<Vector2>(pathVerts));
        }

        return result;
    }
}
