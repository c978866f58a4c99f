/*
 * Geometry helpers for Unity's Rect. They grow a rect to take in a point or another rect, move or
 * expand it, list its corners, and test overlap with line segments and other rects. The segment
 * tests walk the four corners as a closed loop with ForEveryPair and stop at the first edge that
 * Vector2Util.FindIntersectionPoint reports as crossed. Rect is a struct, so each method works on
 * a copy and leaves the caller's rect unchanged.
 */
using System.Collections.Generic;
using UnityEngine;

public static class RectExtension
{
    public static Rect Encapsulate( this Rect thisRect, Vector2 point )
    {
        // For example, the rect (0,0)-(2,2) with point (3,-1) gets xMax 3 and yMin -1, giving
        // (0,-1)-(3,2). Each setter keeps the opposite edge fixed.
        if (point.x < thisRect.xMin)
            thisRect.xMin = point.x;
        else if (point.x > thisRect.xMax)
            thisRect.xMax = point.x;
        if (point.y < thisRect.yMin)
            thisRect.yMin = point.y;
        else if (point.y > thisRect.yMax)
            thisRect.yMax = point.y;

        return thisRect;
    }

	public static Rect Encapsulate( this Rect thisRect, Rect otherRect )
	{
		if (otherRect.xMin < thisRect.xMin)
            thisRect.xMin = otherRect.xMin;
		if (otherRect.xMax > thisRect.xMax)
            thisRect.xMax = otherRect.xMax;
		if (otherRect.yMin < thisRect.yMin)
            thisRect.yMin = otherRect.yMin;
		if (otherRect.yMax > thisRect.yMax)
            thisRect.yMax = otherRect.yMax;

        return thisRect;
	}

    public static Rect Translate( this Rect thisRect, Vector2 offset)
    {
        // min is moved before max, and the min setter keeps max fixed. For (0,0)-(2,2) moved by
        // (1,1), min goes to (1,1) and the width drops to 1; max then goes to (3,3), which
        // restores the width to 2.
        thisRect.min += offset;
        thisRect.max += offset;
        return thisRect;
    }

    public static Rect Expand(this Rect thisRect, float amount)
    {
        // amount is the total growth on each axis, split between the two sides. Amount 2 turns
        // (0,0)-(4,4) into (-1,-1)-(5,5).
        Vector2 halfExpansion = (Vector2.one * amount) * 0.5f;
        thisRect.min -= halfExpansion;
        thisRect.max += halfExpansion;
        return thisRect;
    }

    /// <summary>
    /// Given a line defined by two points, determines if any part of the line intersects with this Rectangle.
    /// </summary>
    public static bool Intersects( this Rect thisRect, Vector2 from, Vector2 to )
    {
        // The corners come in the order top-left, bottom-left, bottom-right, top-right, so the
        // consecutive pairs plus the closing pair back to the first corner form the four edges.
        List<Vector2> corners = thisRect.GetFourCorners();
        bool doIntersect = false;

        // Returning false stops ForEveryPair, so doIntersect keeps the true from the hitting edge.
        // When no edge is hit, it holds the last edge's false.
        corners.ForEveryPair( (p1, p2) =>
        {
            Vector2Util.FindIntersectionPoint( p1, p2, from, to, out doIntersect ); // Checks all collisions with rectangle lines
            if (doIntersect) return false;
            return true;
        } );

        return doIntersect;
    }

    public static bool Intersects( this Rect thisRect, Rect otherRect )
    {
        bool intersects = false;

        // Checks all collisions with rectangle lines
        otherRect.GetFourCorners().ForEveryPair( ( p1, p2 ) =>
        {
			// Each edge of otherRect is tested as a segment. A rect lying wholly inside the other
			// crosses no edge and gives false; IntersectsOrContains covers that case.
			if(thisRect.Intersects( p1, p2 ))
			{
				intersects = true;
				return false;
			}

            return true;
        } );

        return intersects;
    }

    public static bool IntersectsOrContains( this Rect thisRect, Vector2 from, Vector2 to )
    {
        // A segment that lies wholly inside the rect crosses no edge, so the endpoint test has to
        // run as well as the crossing test.
        if (thisRect.Contains( from ) || thisRect.Contains( to ))
            return true;
        if (thisRect.Intersects( from, to ))
            return true;
        return false;
    }

	public static bool IntersectsOrContains( this Rect thisRect, Rect otherRect)
	{
		if (thisRect.Intersects( otherRect ))
            return true;
		// Contains here is the corner-based overload below. It is checked both ways to catch
		// either rect nested inside the other.
		if (thisRect.Contains( otherRect ) || otherRect.Contains( thisRect ))
            return true;
        return false;
	}

    public static bool Contains( this Rect thisRect, Rect otherRect )
    {
        // Returns true when any single corner of otherRect lies inside this rect, so partial
        // overlap counts too. For example, (0,0)-(2,2) against (1,1)-(5,5) is true through the
        // corner (1,1).
        List<Vector2> otherRectPoints = otherRect.GetFourCorners();
        for (int i = 0; i < otherRectPoints.Count; ++i)
            if (thisRect.Contains( otherRectPoints[i] ))
                return true;
        return false;
    }

    public static List<Vector2> GetFourCorners( this Rect thisRect )
    {
        List<Vector2> vecs = new List<Vector2>();
        vecs.Add( new Vector2( thisRect.xMin, thisRect.yMax ) );
        vecs.Add( thisRect.min );
        vecs.Add( new Vector2( thisRect.xMax, thisRect.yMin ) );
        vecs.Add( thisRect.max );

        return vecs;
    }

    public static Vector2 BottomRight( this Rect thisRect )
    {
        return new Vector2( thisRect.xMax, thisRect.yMin );
    }

    public static Vector2 TopLeft( this Rect thisRect )
    {
        return new Vector2( thisRect.xMin, thisRect.yMax );
    }
}
