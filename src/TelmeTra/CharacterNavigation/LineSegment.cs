using UnityEngine;


namespace TelmeTra.CharacterNavigation
{
    public partial class LineSegment
    {
        public static readonly Quaternion CLOCKWISE_90_ROT = Quaternion.AngleAxis(-90f, Vector3.forward);
        public static readonly Quaternion COUNTER_CLOCKWISE_90_ROT = Quaternion.AngleAxis(90f, Vector3.forward);

        /// <summary>
        /// Matches the constructor's default isClockwise value.
        /// </summary>
        public const bool DEFAULT_CLOCKWISE = false;

        public Vector2 from;
        public Vector2 to;
        public bool isClockwise;

        /// <summary>
        /// Clockwise segments rotate the direction +90 degrees and counter-clockwise ones -90
        /// degrees. From (0,0) to (1,0), counter-clockwise, gives (0,-1).
        /// </summary>
        public Vector2 normal
        {
            get
            {
                return ((isClockwise ? COUNTER_CLOCKWISE_90_ROT : CLOCKWISE_90_ROT) *
                    normalizedDirection.ToVector3()).ToVector2();
            }
        }
        public Vector2 unnormalizedNormal
        {
            get
            {
                return ((isClockwise ? COUNTER_CLOCKWISE_90_ROT : CLOCKWISE_90_ROT) *
                    direction.ToVector3()).ToVector2();
            }
        }

        public float length
        {
            get
            {
                return Vector2.Distance(from, to);
            }
        }

        public float sqLength
        {
            get
            {
                return LightfallUtilities.SqDistance(from, to);
            }
        }

        public Vector2 direction
        {
            get
            {
                return (to - from);
            }
        }

        public Vector2 normalizedDirection
        {
            get
            {
                return (to - from).normalized;
            }
        }

        public LineSegment(Vector2 from, Vector2 to, bool isClockwise = false)
        {
            this.from = from;
            this.to = to;
            this.isClockwise = isClockwise;
        }

        /// <summary>
        /// Swaps the endpoints but keeps isClockwise, so the normal flips side.
        /// </summary>
        public void Invert()
        {
            Vector2 swap = from;
            from = to;
            to = swap;
        }

        /// <summary>
        /// Swapping the endpoints and the flag together keeps the normal on the same side.
        /// </summary>
        public void InvertClockwiseness()
        {
            Vector2 swap = from;
            from = to;
            to = swap;
            isClockwise = !isClockwise;
        }

        public bool Intersects(Vector2 from, Vector2 to, bool isClockwise = false)
        {
            return Intersects(from, to, isClockwise, out Vector2 temp);
        }

        public bool Intersects(Vector2 from, Vector2 to, out Vector2 point)
        {
            return Intersects(from, to, false, out point);
        }

        public bool Intersects(Vector2 from, Vector2 to, bool isClockwise, out Vector2 point)
        {
            LineSegment other = new LineSegment(from, to, isClockwise);
            return Intersects(other, out point);
        }

        public bool Intersects(LineSegment other)
        {
            return Intersects(other, out Vector2 point);
        }

        /// <summary>
        /// Segments that touch at an end intersect there. Parallel segments, collinear ones
        /// included, never intersect, and point is then Vector2.zero.
        /// </summary>
        public bool Intersects(LineSegment other, out Vector2 point)
        {
            point = Vector2.zero;
            if (other == null)
            {
                return false;
            }

            Vector2 r = direction;
            Vector2 s = other.direction;
            float denominator = r.x * s.y - r.y * s.x;
            if (denominator == 0f || LightfallUtilities.IsApproxEqual(denominator / Mathf.Sqrt(r.sqrMagnitude * s.sqrMagnitude), 0f, 0.00001f))
            {
                return false;
            }

            // From + r * t meets other.from + s * u; both parameters must lie within 0..1, with a
            // small tolerance so that a shared end point is not lost to rounding.
            Vector2 diff = other.from - from;
            float t = (diff.x * s.y - diff.y * s.x) / denominator;
            float u = (diff.x * r.y - diff.y * r.x) / denominator;
            const float tolerance = 0.00001f;
            if (t < -tolerance || t > 1f + tolerance || u < -tolerance || u > 1f + tolerance)
            {
                return false;
            }

            point = from + r * Mathf.Clamp01(t);
            return true;
        }

        /// <summary>
        /// Reverses the endpoints when changing winding so that the normal keeps its side.
        /// </summary>
        public void MakeClockwise()
        {
            if (isClockwise)
            {
                return;
            }
            else
            {
                isClockwise = true;
                Vector2 swap = from;
                from = to;
                to = swap;
            }
        }

        public void MakeCounterClockwise()
        {
            if (!isClockwise)
            {
                return;
            }
            else
            {
                isClockwise = false;
                Vector2 swap = from;
                from = to;
                to = swap;
            }
        }

        /// <summary>
        /// Projects point onto the line. The parameter is 0 at from and 1 at to; for (0,0)-(2,0)
        /// and point (3,1) it is 1.5, clamped to 1, which gives (2,0). A zero-length segment
        /// divides by zero.
        /// </summary>
        public Vector2 ClosestPointOnLine(Vector2 point, bool clamp = true)
        {
            Vector2 currentToPoint = point - from;
                
            //make a vector that represents the direction of the toSegment
            Vector2 toDir = direction;

            float lenToDir = toDir.sqrMagnitude;

            //take the 2d dot product of the currentToPoint and toDir. Multiply that by the toDir to
            //use it as a vector starting at the beginning of the toSegment to project the
            float dotProduct = currentToPoint.x * toDir.x + currentToPoint.y * toDir.y;

            // Divides by the squared length because toDir is not normalised.
            float distance = dotProduct / lenToDir;

            if (clamp)
            {
                distance = Mathf.Clamp(distance, 0f, 1f);
            }

            return from + toDir * distance;
        }

        /// <summary>
        /// Gives the distance to the infinite line through the segment, not clamped to the ends. A
        /// near zero-length segment returns 0.
        /// </summary>
        public float DistanceToPoint(Vector2 point)
        {
            Vector2 diff = to - from;
            Vector2 diffsq = Vector2.Scale(diff, diff);
            float dsq = diffsq.y + diffsq.x;

            if (LightfallUtilities.IsApproxEqual(dsq, 0, 0.001f))
            {
                return 0;
            }

            // Cross-product form: |cross| / length. For (0,0)-(2,0) and point (1,3) this is 6/2 =
            // 3.
            return Mathf.Abs(
                diff.y * point.x -
                diff.x * point.y +
                to.x * from.y -
                to.y * from.x) / Mathf.Sqrt(dsq);
        }

        /// <summary>
        /// Checks only that the point lies within the segment's x and y ranges; it assumes the
        /// point is already on the line.
        /// </summary>
        public bool IsPointOnLineClamped(Vector2 pointOnLine)
        {
            // A vertical segment cannot use ordered x bounds, so it uses a tolerance of 0.001
            // instead.
            if (LightfallUtilities.IsApproxEqual(from.x, to.x, 0.001f))
            {
                if (!LightfallUtilities.IsApproxEqual(pointOnLine.x, from.x, 0.001f) &
                    !LightfallUtilities.IsApproxEqual(pointOnLine.x, to.x, 0.001f))
                {
                    //x value of point on line is nowhere near the x values of the line segment
                    return false;
                }
            }
            else if (from.x < to.x)
            {
                //left to right line segment bounds onto x
                if (pointOnLine.x < from.x || pointOnLine.x > to.x)
                {
                    //point is outside bounds of line
                    return false;
                }
            }
            else
            {
                //right to left line segment bounds onto x
                if (pointOnLine.x > from.x || pointOnLine.x < to.x)
                {
                    //point is outside bounds of line
                    return false;
                }
            }

            // The same tolerance handling applies to a horizontal segment.
            if (LightfallUtilities.IsApproxEqual(from.y, to.y, 0.001f))
            {
                if (!LightfallUtilities.IsApproxEqual(pointOnLine.y, from.y, 0.001f) &
                    !LightfallUtilities.IsApproxEqual(pointOnLine.y, to.y, 0.001f))
                {
                    //y value of point on line is nowhere near the y values of the line segment
                    return false;
                }
            }
            else if (from.y < to.y)
            {
                //bottom to top line segment bounds onto y
                if (pointOnLine.y < from.y || pointOnLine.y > to.y)
                {
                    //point is outside bounds of line
                    return false;
                }
            }
            else
            {
                //top to bottom line segment bounds onto y
                if (pointOnLine.y > from.y || pointOnLine.y < to.y)
                {
                    //point is outside bounds of line
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Returns the distance to whichever endpoint lies ahead along direction: to if it is in
        /// front, otherwise from.
        /// </summary>
        public float DistanceFromPointToEndOfLine(Vector2 point, Vector2 direction)
        {
            Vector2 toVector = to - point;

            if (!LightfallUtilities.IsApproxOrLess(Vector2.Dot(toVector, direction), 0))
            {
                return toVector.magnitude;
            }

            return (from - point).magnitude;
        }
    }
}
