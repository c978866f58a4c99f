/*
 * Geometry and state helpers for 2D code. LightFallRect is an axis-aligned rectangle stored as its
 * minimum corner plus a size, converting to and from Unity's Rect and Bounds and answering
 * containment, segment-intersection, overlap and resize queries. RectLocalSpacePoint and
 * CircleLocalSpacePoint express a world point relative to a rectangle or circle, using normalized
 * coordinates to classify corners and edges. StateMachine maps Enum states to enter, update, exit
 * and named-event callbacks and ignores most calls until Init has run. TransformData captures a
 * transform's parent, pose and scale so they can be applied to another transform.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using UnityEngine.Scripting;
using TelmeTra.CharacterNavigation;

/// <summary>
/// Serializable value type; x and y are the minimum (bottom-left) corner. Sizes are stored as
/// given, so a negative width or height is kept and only reported through IsZeroSize.
/// </summary>
[Serializable]
public struct LightFallRect 
{
	public float x;
	public float y;
	public float width;
	public float height;

	public LightFallRect(float x, float y, float width, float height)
	{
		this.x = x;
		this.y = y;
		this.width = width;
		this.height = height;
	}

	public LightFallRect(Vector2 pos, Vector2 size)
	{
		this.x = pos.x;
		this.y = pos.y;
		this.width = size.x;
		this.height = size.y;
	}

	public LightFallRect(Rect rect)
	{
		this.x = rect.x;
		this.y = rect.y;
		this.width = rect.width;
		this.height = rect.height;
	}

	public LightFallRect(Bounds bounds)
	{
		// Takes the minimum corner and the x and y extents of the Bounds; the z axis is dropped.
		this.x = bounds.min.x;
		this.y = bounds.min.y;
		this.width = bounds.size.x;
		this.height = bounds.size.y;
	}

	public Vector2 position
	{
		get { return new Vector2(this.x, this.y); }
	}
	
	public Vector2 size
	{
		get { return new Vector2(this.width, this.height); }
	}
	
	public float xMax
	{
		get { return this.x + this.width; }
	}
	
	public float yMax
	{
		get { return this.y + this.height; }
	}

	public Vector2 min
	{
		get { return new Vector2(this.x, this.y); }
	}

	public Vector2 max
	{
		get { return new Vector2(this.xMax, this.yMax); }
	}

	/// <summary>
	/// Example: x = 2 and width = 4 give xCenter = 4.
	/// </summary>
	public float xCenter { get { return this.x + this.width/2; } }
	public float yCenter { get { return this.y + this.height/2; } }
	public Vector2 center { get{return new Vector2( this.xCenter, this.yCenter );} }

	public float left
	{
		get { return this.x; }
	}
	public float right
	{
		get { return this.xMax; }
	}
	public float bottom
	{
		get { return this.y; }
	}
	public float top
	{
		get { return this.yMax; }
	}
	
	public Vector2 bottomRight
	{
		get { return new Vector2( this.right, this.bottom ); }
	}
	public Vector2 topRight
	{
		get { return new Vector2( this.right, this.top ); }
	}
	public Vector2 topLeft
	{
		get { return new Vector2( this.left, this.top ); }
	}
	public Vector2 bottomLeft
	{
		get { return new Vector2( this.left, this.bottom ); }
	}
	
	
	public static implicit operator Rect(LightFallRect rect)
	{
		return new Rect(rect.x, rect.y, rect.width, rect.height);
	}
	
	/// <summary>
	/// Builds Bounds centered at the rectangle's center with z at 0 and depth 1. Example: (2, 1, 4,
	/// 2) gives center (4, 2, 0) and size (4, 2, 1), whose min and size convert back to (2, 1, 4,
	/// 2).
	/// </summary>
	public static explicit operator Bounds(LightFallRect rect)
	{
		return new Bounds( new Vector3(rect.xCenter, rect.yCenter, 0f), new Vector3(rect.width, rect.height, 1f) );
	}
	
	public static implicit operator LightFallRect(Rect rect)
	{
		return new LightFallRect(rect);
	}
	
	public static implicit operator LightFallRect(Bounds bounds)
	{
		return new LightFallRect(bounds);
	}
	
	public override string ToString ()
	{
		// Prints the minimum and maximum corners; (2, 1, 4, 2) prints "(2, 1) -> (6, 3)".
		return "(" +x+ ", " +y+ ") -> (" +this.xMax + ", " +this.yMax+ ")";
	}
	
	public Rect ToRect()
	{
		return (Rect)this;
	}
	
	public Bounds ToBounds()
	{
		return (Bounds)this;
	}
	
	public bool IsZeroSize()
	{
		// A negative width or height also counts as zero size; IsNonZeroSize is the exact
		// negation.
		return width <= 0f || height <= 0f;
	}
	
	
	public bool IsNonZeroSize()
	{
		return width > 0f && height > 0f;
	}
	
	
	public bool Contains(Vector2 point)
	{
		return this.Contains(point.x, point.y);
	}
	
	public bool Contains(float x, float y)
	{
		// Edges are inclusive, so a point lying on the border counts as contained.
		if( x >= this.x && x <= this.xMax && y >= this.y && y <= this.yMax )
		{
			return true;
		}
		return false;
	}

	public bool ContainsHorizontally(Vector2 point)
	{
		return this.ContainsHorizontally(point.x, point.y);
	}
	
	public bool ContainsHorizontally(float x, float y)
	{
		// The y argument is ignored; only the horizontal span is tested.
		return x >= this.x && x <= this.xMax;
	}
	
	public bool ContainsVertically(Vector2 point)
	{
		return this.ContainsVertically(point.x, point.y);
	}
	
	public bool ContainsVertically(float x, float y)
	{
		// The x argument is ignored; only the vertical span is tested.
		return y >= this.y && y <= this.yMax;
	}
	
	public bool Contains(LightFallRect rect, float tolerance = 0f)
	{
		// The tolerance is a required inner margin on every side. Example: this x = 0, width = 10
		// and rect x = 1, width = 8 pass with tolerance 1 (1 >= 1 and 10 - 9 >= 1) but fail with
		// 1.5; a negative tolerance lets the rect extend past the edges.
		return ContainsHorizontally(rect, tolerance) && ContainsVertically(rect, tolerance);
	}
	
	public bool ContainsHorizontally(LightFallRect rect, float tolerance = 0f)
	{
		return rect.x-this.x >= tolerance && this.xMax-rect.xMax >= tolerance;
	}
	
	public bool ContainsVertically(LightFallRect rect, float tolerance = 0f)
	{
		return rect.y-this.y >= tolerance && this.yMax-rect.yMax >= tolerance;
	}

	public void GetEdges(ref List<LineSegment> edges, bool cumulative = false)
	{
		// A null list is replaced by a new one through the ref argument; an existing list is
		// cleared unless cumulative is true, in which case the four edges are appended.
		if (edges == null)
		{
			edges = new List<LineSegment>(4);
		}
		else if (!cumulative)
		{
			edges.Clear();
		}
		// Edges are added right, top, left, bottom, each starting where the previous one ended.
		edges.Add( new LineSegment(bottomRight, topRight) );
		edges.Add( new LineSegment(topRight, topLeft) );
		edges.Add( new LineSegment(topLeft, bottomLeft)  );
		edges.Add( new LineSegment(bottomLeft, bottomRight) );
	}

	public bool Intersects(LineSegment line)
	{
		// Tests the four edges in the same order as GetEdges and stops at the first hit; only
		// crossings found by LineSegment.Intersects count, while IntersectsOrContains adds
		// endpoint containment.
		if (line == null)
			return false;

		LineSegment rightEdge = new LineSegment(bottomRight, topRight);
		if (rightEdge.Intersects(line))
			return true;

		LineSegment topEdge   = new LineSegment(topRight, topLeft);
		if (topEdge.Intersects(line))
			return true;

		LineSegment leftEdge  = new LineSegment(topLeft, bottomLeft);
		if (leftEdge.Intersects(line))
			return true;

		LineSegment bottomEdge= new LineSegment(bottomLeft, bottomRight);
		if (bottomEdge.Intersects(line))
			return true;

		return false;
	}

	public bool Intersects(Vector2 from, Vector2 to)
	{
		return Intersects(new LineSegment(from, to));
	}

	public bool IntersectsOrContains(Vector2 from, Vector2 to)
	{
		if (Contains(from) || Contains(to))
			return true;

		return Intersects(from, to);
	}

	public bool IntersectsOrContains(LineSegment line)
	{
		if (line == null)
			return false;

		if (Contains(line.from) || Contains(line.to))
			return true;

		return Intersects(line);
	}

	public bool Intersects(Vector2 from, Vector2 to, out Vector2 point)
	{
		return Intersects(new LineSegment(from, to), out point);
	}

	public bool Intersects(LineSegment line, out Vector2 point)
	{
		// Builds a fresh edge list on each call, and among all edges hit keeps the hit nearest
		// line.from by squared distance; point stays Vector2.zero when nothing is hit.
		point = Vector2.zero;
		if (line == null)
			return false;

		List<LineSegment> edges = null;
		GetEdges(ref edges);

		Vector2 p;
		bool hasIntersection = false;
		float minSqDistance = float.MaxValue;
		for (int i = 0; i < edges.Count; i++)
		{
			if (edges[i].Intersects(line, out p))
			{
				float sqDistance = LightfallUtilities.SqDistance(line.from, p);
				if (sqDistance < minSqDistance)
				{
					hasIntersection = true;
					minSqDistance = sqDistance;
					point = p;
				}
			}
		}
		return hasIntersection;
	}

	public bool IntersectsOrContains(Vector2 from, Vector2 to, out Vector2 point)
	{
		// An edge hit takes priority; only when there is none is a contained from endpoint
		// returned, and to only if from is outside.
		if (Intersects(from, to, out point))
			return true;

		if (Contains(from))
		{
			point = from;
			return true;

		}
		else if (Contains(to))
		{
			point = to;
			return true;
		}

		return false;
	}

	public bool IntersectsOrContains(LineSegment line, out Vector2 point)
	{
		if (line == null)
		{
			point = Vector2.zero;
			return false;
		}

		// Same order as the Vector2 overload: nearest edge hit first, then from, then to.
		if (Intersects(line, out point))
			return true;

		if (Contains(line.from))
		{
			point = line.from;
			return true;

		}
		else if (Contains(line.to))
		{
			point = line.to;
			return true;
		}

		return false;
	}


	public bool Overlaps(LightFallRect rect, float tolerance = 0.001f)
	{
		// The shared span must exceed the tolerance on both axes, so with the default tolerance
		// rectangles that only touch do not overlap.
		return OverlapsHorionztally(rect, tolerance) && OverlapsVertically(rect, tolerance);
	}
	
	public bool OverlapsHorionztally(LightFallRect rect, float tolerance = 0.001f)
	{
		// Picks whichever rectangle starts further left and requires its right edge to pass the
		// other's left edge by the tolerance. Example: this 0..5 and rect 5..8 give 5 - 0.001 >=
		// 5, false.
		return left <= rect.left ? right - tolerance >= rect.left : left + tolerance <= rect.right;
	}
	
	public bool OverlapsVertically(LightFallRect rect, float tolerance = 0.001f)
	{
		return bottom <= rect.bottom ? top - tolerance >= rect.bottom : bottom + tolerance <= rect.top;
	}

	public void Encapsulate(Vector2 point)
	{
		Encapsulate(point.x, point.y);
	}
	
	public void Encapsulate(float x, float y)
	{
		// Only the side beyond the point moves; a point already inside leaves the rectangle
		// unchanged. Example: x = 0, width = 2 and point x = 5 add 5 - 2 = 3, giving width 5.
		if (x < this.x)
		{
			this.width += this.x - x;
			this.x = x;
		}
		else if (x > this.xMax )
		{
			this.width += x - this.xMax;
		}

		if (y < this.y)
		{
			this.height += this.y - y;
			this.y = y;
		}
		else if (y > this.yMax )
		{
			this.height += y - this.yMax;
		}
	}

	public void Encapsulate(LightFallRect rect, bool doEvenIfZeroSized = false)
	{
		// A zero-size rectangle at about the origin is treated as empty and replaced outright by
		// rect, so accumulation can start from it. Otherwise a zero-size rect is skipped unless
		// doEvenIfZeroSized is set, and any other is absorbed through its two extreme corners.
		if (IsZeroSize() && LightfallUtilities.IsApproxEqual(x, 0f) && LightfallUtilities.IsApproxEqual(y, 0f))
		{
			this.x = rect.x;
			this.y = rect.y;
			this.width = rect.width;
			this.height = rect.height;
			return;
		}
		else if ( rect.IsZeroSize() && !doEvenIfZeroSized)
		{
			return;
		}

		Encapsulate(rect.x, rect.y);
		Encapsulate(rect.xMax, rect.yMax);
	}
	
	public void Translate(Vector2 v)
	{
		this.Translate(v.x, v.y);
	}
	
	public void Translate(float x, float y)
	{
		this.x += x;
		this.y += y;
	}
	
	public LightFallRect TranslateNew(Vector2 v)
	{
		return this.TranslateNew(v.x, v.y);
	}
	
	public LightFallRect TranslateNew(float x, float y)
	{
		// The struct is copied, so the caller's rectangle is left unmoved.
		LightFallRect rect = this;
		rect.Translate(x, y);
		return rect;
	}


	public void Grow(float x, float y)
	{
		this.Grow(new Vector2(x,y));
	}

	public void Grow(Vector2 v)
	{
		// Grows about the center: half of each amount moves the minimum corner. Example: x = 0,
		// width = 4 grown by 2 gives x = -1, width = 6; Shrink passes the negated amounts.
		this.x -= v.x / 2f;
		this.y -= v.y / 2f;
		this.width += v.x;
		this.height += v.y;
	}

	public void Shrink(float x, float y)
	{
		this.Grow(-x, -y);
	}
	
	public void Shrink(Vector2 v)
	{
		this.Grow(-v);
	}
}

/// <summary>
/// A point described three ways relative to a LightFallRect: offset from the minimum corner,
/// normalized offset and world position.
/// </summary>
public struct RectLocalSpacePoint
{
	/// <summary>
	/// Position in local space.
	/// </summary>
	public Vector2 pos;
	/// <summary>
	/// Position in local rectangle space. Where 0,0 is bottom left and 1,1 is top right.
	/// </summary>
	public Vector2 space;
	/// <summary>
	/// Position in world space.
	/// </summary>
	public Vector2 world;

	public RectLocalSpacePoint(Vector2 localPos, Vector2 localSpace, Vector2 worldPos)
	{
		this.pos = localPos;
		this.space = localSpace;
		this.world = worldPos;
	}

	public RectLocalSpacePoint(LightFallRect rect, Vector2 worldPos)
	{
		// Example: rect (2, 1, 4, 2) and world (4, 2) give pos (2, 1) and space (0.5, 0.5).
		this.pos = worldPos - rect.position;

		// With a width or height near zero or negative, space falls back to the unnormalized
		// offset instead of dividing by the size.
		if (LightfallUtilities.IsApproxOrLess(rect.width, 0f) || LightfallUtilities.IsApproxOrLess(rect.height, 0f))
		{
			this.space = this.pos;
		}
		else
		{
			this.space = new Vector2( this.pos.x/rect.width, this.pos.y/rect.height );
		}

		this.world = worldPos;
	}

	public static RectLocalSpacePoint BottomLeft(LightFallRect rect)
	{
		// The corner factories set exact space values of 0 and 1 rather than computing them from a
		// world point.
		return new RectLocalSpacePoint()
		{
			pos = Vector2.zero,
			space = new Vector2(0,0),
			world = rect.bottomLeft
		};
	}

	public static RectLocalSpacePoint BottomRight(LightFallRect rect)
	{
		return new RectLocalSpacePoint()
		{
			pos = new Vector2(rect.width, 0),
			space = new Vector2(1,0),
			world = rect.bottomRight
		};
	}

	public static RectLocalSpacePoint TopRight(LightFallRect rect)
	{
		return new RectLocalSpacePoint()
		{
			pos = new Vector2(rect.width,rect.height),
			space = new Vector2(1,1),
			world = rect.topRight
		};
	}

	public static RectLocalSpacePoint TopLeft(LightFallRect rect)
	{
		return new RectLocalSpacePoint()
		{
			pos = new Vector2(0,rect.height),
			space = new Vector2(0,1),
			world = rect.topLeft
		};
	}
	
	public bool IsCorner(float tolerance = 0.001f)
	{
		// Both normalized coordinates must be at or beyond a boundary under the IsApproxOrLess and
		// IsApproxOrMore checks, so points past a corner outside the rectangle also qualify.
		return (LightfallUtilities.IsApproxOrLess(space.x, 0f, tolerance) || LightfallUtilities.IsApproxOrMore(space.x, 1f, tolerance)) &&
			(LightfallUtilities.IsApproxOrLess(space.y, 0f, tolerance) || LightfallUtilities.IsApproxOrMore(space.y, 1f, tolerance));
	}

	public bool IsApproxBottomRight(float tolerance = 0.001f)
	{
		return LightfallUtilities.IsApproxOrMore(space.x, 1f, tolerance) &&
			   LightfallUtilities.IsApproxOrLess(space.y, 0f, tolerance);
	}

	public bool IsApproxTopRight(float tolerance = 0.001f)
	{
		return LightfallUtilities.IsApproxOrMore(space.x, 1f, tolerance) &&
			   LightfallUtilities.IsApproxOrMore(space.y, 1f, tolerance);
	}

	public bool IsApproxTopLeft(float tolerance = 0.001f)
	{
		return LightfallUtilities.IsApproxOrLess(space.x, 0f, tolerance) &&
			   LightfallUtilities.IsApproxOrMore(space.y, 1f, tolerance);
	}

	public bool IsApproxBottomLeft(float tolerance = 0.001f)
	{
		return LightfallUtilities.IsApproxOrLess(space.x, 0f, tolerance) &&
			   LightfallUtilities.IsApproxOrLess(space.y, 0f, tolerance);
	}

	public bool IsBottomEdgeHitButNotCorner()
	{
		// Uses the helpers' own default tolerance, not a parameter; x must be clear of both side
		// boundaries.
		return LightfallUtilities.IsApproxOrLess(this.space.y, 0f) &&
			   !LightfallUtilities.IsApproxOrLess(this.space.x, 0f) &&
			   !LightfallUtilities.IsApproxOrMore(this.space.x, 1f);
	}
	
	public bool IsTopEdgeHitButNotCorner()
	{
		return LightfallUtilities.IsApproxOrMore(this.space.y, 1f) &&
			   !LightfallUtilities.IsApproxOrLess(this.space.x, 0f) &&
			   !LightfallUtilities.IsApproxOrMore(this.space.x, 1f);
	}

	/// <summary>
	/// IsSideEdgeHitButNotCorner returns true if the X is at 0 or 1 while the Y is strictly between 0 and 1.
	/// </summary>
	public bool IsSideEdgeHitButNotCorner()
	{
		bool ignored;
		return IsSideEdgeHitButNotCorner(out ignored);
    }

	public bool IsSideEdgeHitButNotCorner(out bool isLeft)
	{
		isLeft = false;

		// Both y boundaries are excluded first, then left is tested before right; isLeft stays
		// false on every false result.
		if (LightfallUtilities.IsApproxOrLess(this.space.y, 0f) ||
			LightfallUtilities.IsApproxOrMore(this.space.y, 1f) )
		{
			return false;
		}
		else if (LightfallUtilities.IsApproxOrLess(this.space.x, 0f))
		{
			isLeft = true;
			return true;
		}
		else if (LightfallUtilities.IsApproxOrMore(this.space.x, 1f))
		{
			isLeft = false;
			return true;
		}

		return false;
    }

	public RectLocalSpacePoint GetAdjacentCornerX(LightFallRect rect)
	{
		// Returns the corner on the opposite horizontal side and the same vertical half. Example:
		// space (0.1, 0.9) gives TopRight; a point at exactly 0.5 on x takes the left-half branch.
		if (LightfallUtilities.IsApproxOrLess(space.x, 0.5f))
		{
			if (LightfallUtilities.IsApproxOrLess(space.y, 0.5f))
			{
				return BottomRight(rect);
			}
			else
			{
				return TopRight(rect);
			}
		}
		else
		{
            if (LightfallUtilities.IsApproxOrLess(space.y, 0.5f))
            {
                return BottomLeft(rect);
            }
            else
            {
                return TopLeft(rect);
            }
		}
	}

	public RectLocalSpacePoint GetAdjacentCornerY(LightFallRect rect)
	{
		// Returns the corner on the opposite vertical side and the same horizontal half. Example:
		// space (0.1, 0.2) gives TopLeft.
		if (LightfallUtilities.IsApproxOrLess(space.y, 0.5f))
		{
			if (LightfallUtilities.IsApproxOrLess(space.x, 0.5f))
			{
				return TopLeft(rect);
			}
			else
			{
				return TopRight(rect);
			}
		}
		else
		{
			if (LightfallUtilities.IsApproxOrLess(space.x, 0.5f))
			{
				return BottomLeft(rect);
			}
			else
			{
				return BottomRight(rect);
			}
		}
	}
}


/// <summary>
/// Circle held as a center and radius, offering bounds, containment and line intersection.
/// </summary>
public class Circle 
{
	public Vector2 center;
	public float radius;

	public Circle(Vector2 center, float radius)
	{
		this.center = center;
		this.radius = radius;
	}

	public float diameter
	{
		get{ return 2f * this.radius; }
	}

	public float circumerence
	{
		get{ return Mathf.PI * this.diameter; }
	}

	public float TangentAngle(LineSegment line)
	{
		return TangentAngle(line, Vector2.up);
	}

	public float TangentAngle(LineSegment line, Vector2 up)
	{
		// Uses only the line's normal, reversed, and measures its polar angle against up through
		// PolarAngleNormalized; the circle's own center and radius play no part.
		var direction = -line.normal;
		return LightfallUtilities.PolarAngleNormalized(direction, up);
	}

	public LightFallRect GetBounds()
	{
		// Square of side diameter starting at center minus radius. Example: center (3, 3), radius
		// 1 gives (2, 2, 2, 2).
		var pos = this.center;
		pos.x -= this.radius;
		pos.y -= this.radius;

		var size = this.diameter;

		return new LightFallRect(pos, new Vector2(size,size));
	}

	public bool Contains(Vector2 point)
	{
		// Strict comparison, so points on the circumference are not contained.
		return (point - this.center).magnitude < this.radius;
	}

	public int Intersects(LineSegment line, out Vector2 intersection0, out Vector2 intersection1)
	{
		var radSq = this.radius * this.radius;

		// f runs from the center to the segment start and v is its projection on the unit
		// direction; the test continues only if the start is inside or on the circle or the
		// direction heads toward the center.
		var f = line.from - this.center;
		var fsq = f.sqrMagnitude;


		var d = line.direction;
		var dist = d.magnitude;
		var direction = d/dist;

		var v = Vector2.Dot(f, direction);
		if (v < 0 || fsq <= radSq) 
		{
			// Hits sit at distances -v ± sqrt(discriminant) from the start along the direction and
			// are not limited to the segment's length. Example: center (0, 0), radius 1, from (-3,
			// 0) to (3, 0) give v = -3, discriminant 1, intersection0 = (1, 0) and intersection1 =
			// (-1, 0).
			var discriminant = v*v - (fsq-radSq);
			if (discriminant >= 0) 
			{
				if (LightfallUtilities.IsApproxEqual(discriminant, 0f))
				{
					// A zero discriminant means a tangent; the single hit is the point on the line
					// closest to the center.
					intersection0 = line.from - (v * direction);
					intersection1 = Vector2.zero;
					return 1;
				}


				var disc_sqrt = Mathf.Sqrt(discriminant);
				intersection0 = line.from + (-v + disc_sqrt) * direction;
				intersection1 = line.from + (-v - disc_sqrt) * direction;
				return 2;
			}
		}

		intersection0 = Vector2.zero;
		intersection1 = Vector2.zero;
		return 0;
	}

}

/// <summary>
/// A point described relative to a Circle by offset from the center, distance as a fraction of the
/// radius, and world position.
/// </summary>
public struct CircleLocalSpacePoint
{
	/// <summary>
	/// Position in local space.
	/// </summary>
	public Vector2 pos;
	/// <summary>
	/// The normalized distance from the center. 
	/// </summary>
	public float space;

	/// <summary>
	/// Position in world space.
	/// </summary>
	public Vector2 world;
	
	private static readonly Vector3 VECTOR_AT_0_DEGREES = Vector3.right; // Would have used Vector2.right, but can't cast it to Vector3

	public CircleLocalSpacePoint(Circle circle, float angle, float space)
	{
		// The clamped angle rotates the right vector about the z axis. Example: angle 90, space
		// 0.5, radius 2, center (1, 1) give unit (0, 1), pos (0, 1) and world (1, 2).
		angle = LightfallUtilities.ClampAngle(angle);
		this.space = space;
		var quaternion = Quaternion.AngleAxis(angle, Vector3.forward);
		var unitPos = quaternion * VECTOR_AT_0_DEGREES;
		Vector2 localPos = unitPos.ToVector2() * this.space;

		this.pos = localPos * circle.radius;
		this.world = circle.center + this.pos;
	}

	public CircleLocalSpacePoint(Circle circle, Vector2 worldPos)
	{
		this.pos = worldPos - circle.center;

		// space is the distance from the center divided by the radius, so 1 lies on the
		// circumference and values above 1 lie outside.
		this.space = this.pos.magnitude / circle.radius;

		world = worldPos;
	} 

	public CircleLocalSpacePoint(Vector2 localPos, float localSpace, Vector2 worldPos)
	{
		this.pos = localPos;
		this.space = localSpace;
		this.world = worldPos;
	}

	public bool IsOnCircumference(float tolerance = 0.001f)
	{
		return LightfallUtilities.IsApproxEqual(this.space, 1f, tolerance);
	}
}




/// <summary>
/// Holds one current Enum state and runs the callbacks registered for it; states are keyed by boxed
/// Enum values.
/// </summary>
public class StateMachine  
{
	/// <summary>
	/// Any callback, or the whole set, may be null; missing callbacks are found as null by the
	/// lookups.
	/// </summary>
	public  class StateCallbacks
	{
		public Action onEnter;
		public Action<float> onUpdate;
		public Action onExit;
		public Dictionary<string, Action> customEvents;
	}

	public System.Action onStateChanged;

	public Enum state 
	{
		get{ return this.currentState;}
		private set
		{
			// Every assignment through this setter records the state being left, so after
			// ChangeState previousState is the old state.
			this.previousState = this.currentState;
			this.currentState = value;
		}
	}
	public Enum previousState 
	{
		get;
		private set;
	}


	public bool isInit
	{
		get;
		private set;
	}




	private Enum currentState;

	/// <summary>
	/// When true, ChangeState ignores targets that were never registered; Init does not check its
	/// initial state.
	/// </summary>
	private bool onlyRegisteredStates;
	private Dictionary<Enum, StateCallbacks> registeredStates;




	public StateMachine()
	{
		this.registeredStates = new Dictionary<Enum, StateCallbacks>();
		this.isInit = false;
	}

	~StateMachine()
	{
		this.onStateChanged = null;
		this.registeredStates.Clear();
	}




	public void Init(Enum initialState, bool allowRegisteredStatesOnly = true)
	{
		// Only the first call has effect. Both current and previous state become the initial
		// state, then its enter callback and onStateChanged run, so states must be registered
		// before Init for the enter callback to fire.
		if (this.isInit)
			return;

		this.previousState = initialState;
		this.currentState = initialState;
		this.onlyRegisteredStates = allowRegisteredStatesOnly;
		this.isInit = true;

		this.GetStateEnter().SafeInvoke();
		this.onStateChanged.SafeInvoke();
	}

	public void Update(float deltaTime)
	{
		if(!this.isInit)
			return;

		// Nothing calls this automatically; the owner must forward each frame's delta.
		this.GetStateUpdate().SafeInvoke(deltaTime);
	}




	public void CustomStateEvent(string eventName)
	{
		if(!this.isInit)
			return;

		this.GetStateCustomEvent(eventName).SafeInvoke();
	}
	

	public bool HasRegisteredStateEnter()
	{
		if(!this.isInit)
			return false;

		return (this.GetStateEnter() != null);
	}

	public bool HasRegisteredStateUpdate()
	{
		if(!this.isInit)
			return false;

		return (this.GetStateUpdate() != null);
	}

	public bool HasRegisteredStateExit()
	{
		if(!this.isInit)
			return false;

		return (this.GetStateExit() != null);
	}

	public bool HasRegisteredCustomEvent(string eventName)
	{
		if(!this.isInit)
			return false;

		return (this.GetStateCustomEvent(eventName) != null);
	}




	public bool HasRegisteredStateEnter(Enum stateValue)
	{
		if(!this.isInit)
			return false;

		// Writes the backing field directly to query another state and then restores it, so
		// previousState is not disturbed.
		var tmp = this.currentState;
		this.currentState = stateValue;
		bool result = HasRegisteredStateEnter();
		this.currentState = tmp;
		return result;
	}
	
	public bool HasRegisteredStateUpdate(Enum stateValue)
	{
		if(!this.isInit)
			return false;
		
		var tmp = this.currentState;
		this.currentState = stateValue;
		bool result = HasRegisteredStateUpdate();
		this.currentState = tmp;
		return result;
	}
	
	public bool HasRegisteredStateExit(Enum stateValue)
	{
		if(!this.isInit)
			return false;
		
		var tmp = this.currentState;
		this.currentState = stateValue;
		bool result = HasRegisteredStateExit();
		this.currentState = tmp;
		return result;
	}

	public bool HasRegisteredCustomEvent(Enum stateValue, string eventName)
	{
		if(!this.isInit)
			return false;
		
		var tmp = this.currentState;
		this.currentState = stateValue;
		bool result = HasRegisteredCustomEvent(eventName);
		this.currentState = tmp;
		return result;
	}

	public void RegisterState(Enum stateValue, StateCallbacks callbacks, bool overrideExisting = false)
	{
		// A duplicate key is ignored unless overrideExisting is set; a null callbacks entry is
		// stored and later treated as having no callbacks.
		if( !overrideExisting && this.registeredStates.ContainsKey(stateValue) )
		{
			return;
		}

		this.registeredStates[stateValue] = callbacks;
	}


	public void ChangeState(Enum targetState, bool evenIfAlreadyActive = false)
	{
		if(!this.isInit)
			return;

		// object.Equals compares the boxed enums by type and value. Passing evenIfAlreadyActive
		// reruns exit and enter for the same state and sets previousState to it.
		if( !evenIfAlreadyActive && object.Equals(targetState, this.state) )
		{
			return;
		}

		if( this.onlyRegisteredStates && !this.registeredStates.ContainsKey(targetState) )
		{
			return;
		}

		// Order matters: exit runs while state is still the old one, then the setter moves it to
		// previousState, then enter runs for the new one and onStateChanged fires last.
		this.GetStateExit().SafeInvoke();
		this.state = targetState;
		this.GetStateEnter().SafeInvoke();
		this.onStateChanged.SafeInvoke();
	}




	private Action GetStateEnter()
	{
		// Returns null when the state is unregistered or mapped to null; the same rule holds for
		// the other lookups.
		if( this.registeredStates.ContainsKey(this.state) && this.registeredStates[this.state] != null )
			return this.registeredStates[this.state].onEnter;
		return null;
	}

	private Action<float> GetStateUpdate()
	{
		if( this.registeredStates.ContainsKey(this.state) && this.registeredStates[this.state] != null )
			return this.registeredStates[this.state].onUpdate;
		return null;
	}
	
	private Action GetStateExit()
	{
		if( this.registeredStates.ContainsKey(this.state) && this.registeredStates[this.state] != null )
			return this.registeredStates[this.state].onExit;
		return null;
	}

	private Action GetStateCustomEvent(string eventName)
	{
		if( this.registeredStates.ContainsKey(this.state) && this.registeredStates[this.state] != null )
		{
			var customEvents = this.registeredStates[this.state].customEvents;
			// Also null when the state has no customEvents dictionary or no entry for eventName.
			if(customEvents != null && customEvents.ContainsKey(eventName))
				return customEvents[eventName];
		}
		return null;
	}
}





/// <summary>
/// Stores a transform's parent, position, rotation and scale so they can be applied to another transform.
/// </summary>
public struct TransformData
{
	private Transform parent;
	private Vector3 position;
	private Quaternion rotation;
	private Vector3 scale;
	
	/// <summary>
	/// Set by SetFromTransform and read by ApplyToTransform to choose parent, local or world space,
	/// and scale handling.
	/// </summary>
	private bool isAffectingParent;
	private bool isUsingLocalData;
	private bool isAffectingScale;

	public void SetFromTransform(Transform input, bool affectParent = true, bool useLocalData = true, bool affectScale = true)
	{
		// A null input leaves every stored value, flags included, as they were.
		if(input == null)
			return;

		this.isAffectingParent = affectParent;
		this.isUsingLocalData = useLocalData;
		this.isAffectingScale = affectScale;

		this.parent = input.parent;

		this.position = this.isUsingLocalData ? input.localPosition : input.position;
		this.rotation = this.isUsingLocalData ? input.localRotation : input.rotation;

		// Scale is always the local scale, whatever useLocalData says.
		this.scale = input.localScale;
	}

	/// <summary>
	/// Applies the data to target transform.
	/// </summary>
	/// <param name="target">Target.</param>
	public void ApplyToTransform(Transform target)
	{
		if(target == null)
			return;

		// The parent is set first so that local position and rotation land in the stored parent's
		// space. SetParent keeps the world pose, so when scale is not applied the local scale is
		// adjusted to preserve world scale under the new parent.
		if(this.isAffectingParent)
		{
			target.SetParent(this.parent, true);
		}

		if(this.isAffectingScale)
		{
			target.localScale = this.scale;
		}

		if(this.isUsingLocalData)
		{
			target.localPosition = this.position;
		}
		else
		{
			target.position = this.position;
		}

		if(this.isUsingLocalData)
		{
			target.localRotation = this.rotation;
		}
		else
		{
			target.rotation = this.rotation;
		}
	}
}
