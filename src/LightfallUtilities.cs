/*
 * Provides static helpers: tolerance-based comparisons of floats, vectors and matrices, angle
 * wrapping and counterclockwise polar angles, quaternion axis-angle conversion, distance and rect
 * math, time-string formatting, ray-circle intersection, radial gradient images, and fixed-size
 * binary encoding of bools, numbers, vectors and matrices. The angle helpers build on ClampAngle,
 * and every PolarAngle overload funnels into PolarAngleNormalized(v, up). The single-value
 * encoders go through BinaryReader and BinaryWriter in little-endian order, while the int-array
 * packers use big-endian order, so the two formats do not mix. Input blocking and delegate
 * clearing act on shared state reached through Singletons and on caller-owned fields.
 */
using Rewired;
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;

/// <summary>
/// Static Utilities class that wraps all calculations that do not belong on a specialized Utility.
/// All functions here are available from anywhere in the code by calling LightfallUtilities.FunctionName();
/// </summary>
public static class LightfallUtilities
{

    #region Float and Angle calculations
    /// <summary>
    /// Default absolute tolerance for the approximate comparisons below, so 1.0005 and 1.0 compare
    /// equal.
    /// </summary>
    public const float EPSILON = 0.001f;

    public static bool IsApproxEqual(this float lhs, float rhs, float tolerance = EPSILON)
    {
        return Mathf.Abs(lhs - rhs) <= tolerance;
    }

    /// <summary>
    /// One-sided test that is true when lhs is below rhs or above it by no more than tolerance,
    /// e.g. 1.0008 against 1.0 passes.
    /// </summary>
    public static bool IsApproxOrLess(this float lhs, float rhs, float tolerance = EPSILON)
    {
        return lhs <= rhs + tolerance;
    }

    /// <summary>
    /// Mirror of IsApproxOrLess: true when lhs is at least rhs minus tolerance.
    /// </summary>
    public static bool IsApproxOrMore(this float lhs, float rhs, float tolerance = EPSILON)
    {
        return lhs >= rhs - tolerance;
    }

    public static bool IsApproxEqual(this Vector2 lhs, Vector2 rhs)
    {
        return IsApproxEqual(lhs, rhs, EPSILON);
    }

    /// <summary>
    /// Each component is checked separately, so the accepted region is a square of half-width
    /// tolerance, not a circle of radius tolerance.
    /// </summary>
    public static bool IsApproxEqual(this Vector2 lhs, Vector2 rhs, float tolerance)
    {
        return IsApproxEqual(lhs.x, rhs.x, tolerance) && IsApproxEqual(lhs.y, rhs.y, tolerance);
    }

    public static bool IsApproxEqual(this Vector3 lhs, Vector3 rhs)
    {
        return IsApproxEqual(lhs, rhs, EPSILON);
    }

    public static bool IsApproxEqual(Vector3 lhs, Vector3 rhs, float tolerance)
    {
        return IsApproxEqual(lhs.x, rhs.x, tolerance) && IsApproxEqual(lhs.y, rhs.y, tolerance) && IsApproxEqual(lhs.z, rhs.z, tolerance);
    }

    /// <summary>
    /// All sixteen elements must be within EPSILON, and there is no tolerance parameter for
    /// matrices.
    /// </summary>
    public static bool IsApproxEqual(Matrix4x4 m0, Matrix4x4 m1)
    {
        return IsApproxEqual(m0.m00, m1.m00, EPSILON) && IsApproxEqual(m0.m01, m1.m01, EPSILON) && IsApproxEqual(m0.m02, m1.m02, EPSILON) && IsApproxEqual(m0.m03, m1.m03, EPSILON)
            && IsApproxEqual(m0.m10, m1.m10, EPSILON) && IsApproxEqual(m0.m11, m1.m11, EPSILON) && IsApproxEqual(m0.m12, m1.m12, EPSILON) && IsApproxEqual(m0.m13, m1.m13, EPSILON)
            && IsApproxEqual(m0.m20, m1.m20, EPSILON) && IsApproxEqual(m0.m21, m1.m21, EPSILON) && IsApproxEqual(m0.m22, m1.m22, EPSILON) && IsApproxEqual(m0.m23, m1.m23, EPSILON)
            && IsApproxEqual(m0.m30, m1.m30, EPSILON) && IsApproxEqual(m0.m31, m1.m31, EPSILON) && IsApproxEqual(m0.m32, m1.m32, EPSILON) && IsApproxEqual(m0.m33, m1.m33, EPSILON);
    }

    /// <summary>
    /// Returns the angle in degrees as 2*acos(w) and the axis as xyz divided by sin(angle/2), which
    /// equals sqrt(1 - w^2). For 90 degrees about z, q = (0, 0, 0.7071, 0.7071): the denominator is
    /// 0.7071, the axis comes out (0, 0, 1) and the angle is 2*45 = 90.
    /// </summary>
    public static void QuaternionToAxisAngle(Quaternion quaternion, out Vector3 axis, out float angle)
    {
        /// http://stackoverflow.com/questions/11667783/quaternion-and-normalization

        if (quaternion.w > 1) // if w > 1 acos and sqrt will produce errors, this cant happen if quaternion is normalised (from Unity Answers)
        {
            Normalize(ref quaternion);
        }

        float denominator = Mathf.Sqrt(1 - quaternion.w * quaternion.w);

        angle = 2 * Mathf.Acos(quaternion.w) * Mathf.Rad2Deg;

        if (denominator < EPSILON) // test to avoid divide by zero, s is always positive due to sqrt but we may still end up with 0
        {
            // With w near plus or minus 1 the rotation is near 0 or 360 degrees and the axis is
            // undefined, so the raw xyz, which is near zero, is passed through.
            axis.x = quaternion.x;
            axis.y = quaternion.y;
            axis.z = quaternion.z;
        }
        else
        {
            axis.x = quaternion.x / denominator;
            axis.y = quaternion.y / denominator;
            axis.z = quaternion.z / denominator;
        }
    }

    /// <summary>
    /// Rotates from whichever horizontal axis lies on the direction's x side, so the result tilts
    /// up or down by at most 90 degrees instead of turning around. (1, 1) gives +45 degrees about z
    /// from right, and (-1, 1) gives -45 degrees from left. An x of 0 uses right, and a zero
    /// direction gives identity.
    /// </summary>
    public static Quaternion DirectionToUpDownRotation(this Vector2 direction)
    {
        if (IsApproxEqual(direction, Vector2.zero))
        {
            return Quaternion.identity;
        }
        Vector3 forward = (direction.x < 0) ? Vector3.left : Vector3.right;
        return Quaternion.FromToRotation(forward, direction);
    }

    /// <summary>
    /// http://stackoverflow.com/questions/23667218/angle-between-two-quternions-in-c-sharp-unity
    /// </summary>
    /// <param name="quaternion"></param>
    public static void Normalize(ref Quaternion quaternion)
    {
        // Divides all four components by the 4D length so the squares sum to 1, which keeps w
        // within [-1, 1] for the Acos and Sqrt in QuaternionToAxisAngle.
        float magnitude = Mathf.Sqrt(quaternion.x * quaternion.x + quaternion.y * quaternion.y + quaternion.z * quaternion.z + quaternion.w * quaternion.w);
        quaternion.x /= magnitude;
        quaternion.y /= magnitude;
        quaternion.z /= magnitude;
        quaternion.w /= magnitude;
    }

    public static void Clamp(ref Quaternion quaternion, float maxRotationAngle)
    {
        // RotateTowards moves from identity toward the quaternion by at most maxRotationAngle
        // degrees, so a 90-degree rotation clamped to 30 becomes 30 degrees about the same axis.
        quaternion = Quaternion.RotateTowards(Quaternion.identity, quaternion, maxRotationAngle);
    }

    /// <summary>
    /// Compares two angles after clamping both between 0 and 360
    /// </summary>
    public static bool IsAngleEqual(this float lhs, float rhs, float tolerance = EPSILON)
    {
        // Both sides are wrapped first, so 370 and 10 compare equal.
        return IsApproxEqual(ClampAngle(lhs), ClampAngle(rhs), tolerance);
    }

    /// <summary>
    /// Clamps a given angle between 0 and 360
    /// </summary>
    public static float ClampAngle(this float angle)
    {
        // The int cast truncates toward zero, removing whole turns while keeping the sign. 725
        // becomes 5, and -400 becomes -40 and is then shifted to 320.
        angle -= 360 * (int)(angle / 360f);
        return angle < 0 ? 360f + angle : angle;
    }

    public static float ClampAngle180(float angle)
    {
        angle = ClampAngle(angle);
        // Maps [0, 360) onto (-180, 180]: 270 becomes -90, while 180 stays 180.
        return angle > 180 ? angle - 360 : angle;
    }

    // Read: http://lab.polygonal.de/?p=162 assuming Vector2.up as the input up
    public static float PolarAngle(this Vector2 v)
    {
        // Normalizes first because PolarAngleNormalized needs a unit-length dot product to feed
        // Acos.
        return PolarAngleNormalized(v.normalized, Vector2.up);
    }

    public static float PolarAngle(Vector2 v, Vector2 up)
    {
        return PolarAngleNormalized(v.normalized, up);
    }

    // input must be normalized
    public static float PolarAngleNormalized(this Vector2 v)
    {
        return PolarAngleNormalized(v, Vector2.up);
    }

    /// <summary>
    /// Measures counterclockwise from r, the right vector carried into the frame of up, and returns
    /// degrees in [0, 360). With up = (0, 1), the input (0, 1) gives 90, (-1, 0) gives 180 and (0,
    /// -1) gives 270.
    /// </summary>
    public static float PolarAngleNormalized(Vector2 v, Vector2 up)
    {
        // describes right vector rotated by up vector
        Vector2 r;
        // Skips building a rotation when up is already the default.
        if (IsApproxEqual(up, Vector2.up))
        {
            r = Vector2.right;
        }
        else
        {
            // FromToRotation between 2D vectors promoted to Vector3 turns about z, so rotating
            // right by the same amount keeps r perpendicular to up.
            Quaternion rotation = Quaternion.FromToRotation(Vector2.up, up);
            r = rotation * Vector2.right;
        }

        // This early return is needed because v equal to r has a zero dot with up, and the later
        // branch would otherwise report 180.
        if (IsApproxEqual(v, r))
        {
            return 0.0f;
        }

        float angle = Mathf.Acos(Vector2.Dot(v, r)) * Mathf.Rad2Deg;

        float testValue = Vector2.Dot(v, up);
        // Acos alone only spans 0 to 180, so the sign of the dot with up tells which half-plane v
        // lies in. A dot near zero at this point, with v not equal to r, means v points opposite
        // r.
        if (IsApproxEqual(testValue, 0.0f)) // up facing
        {
            return 180.0f;
        }
        else if (testValue > 0.0f) // flipped
        {
            return angle;
        }
        return 360.0f - angle; // flipped properly
    }
    #endregion

    #region Vector calculations
    /// <summary>
    /// Integer squared distance, used by the gradient loops to avoid a square root per pixel.
    /// </summary>
    public static int SqDistance(int x0, int y0, int x1, int y1)
    {
        int dX = x1 - x0;
        int dY = y1 - y0;
        return dX * dX + dY * dY;
    }

    /// <summary>
    /// Ignores z and measures distance in the xy plane only.
    /// </summary>
    public static float DistanceXY(Vector3 lhs, Vector3 rhs)
    {
        return Mathf.Sqrt(SqDistanceXY(lhs, rhs));
    }

    public static float SqDistanceXY(this Vector3 lhs, Vector3 rhs)
    {
        float dX = rhs.x - lhs.x;
        float dY = rhs.y - lhs.y;
        return dX * dX + dY * dY;
    }

    public static float SqDistance(this Vector2 lhs, Vector2 rhs)
    {
        float dX = rhs.x - lhs.x;
        float dY = rhs.y - lhs.y;
        return dX * dX + dY * dY;
    }

    /// <summary>
    /// Component-wise division that leaves a component unchanged when its divisor is within EPSILON
    /// of zero, so (4, 6) divided by (2, 0) gives (2, 6).
    /// </summary>
    public static Vector2 DivideVector(this Vector2 lhs, Vector2 rhs)
    {
        if (!IsApproxEqual(rhs.x, 0, EPSILON))
        {
            lhs.x /= rhs.x;
        }

        if (!IsApproxEqual(rhs.y, 0, EPSILON))
        {
            lhs.y /= rhs.y;
        }

        return lhs;
    }

    /// <summary>
    /// Unlike DivideVector, divides both components with no zero guard.
    /// </summary>
    public static Vector2 InverseScale(this Vector2 lhs, Vector2 rhs)
    {
        return new Vector2(lhs.x / rhs.x, lhs.y / rhs.y);
    }

    /// <summary>
    /// Mirrors input across the line with the given normal, and the formula assumes a unit-length
    /// normal. (1, -1) with normal (0, 1) becomes (1, 1).
    /// </summary>
    public static Vector2 Reflect(Vector2 input, Vector2 normal)
    {
        return input - 2 * Vector2.Dot(input, normal) * normal;
    }
    #endregion


    #region Rect calculations
    /// <summary>
    /// Swaps per axis so the corners may arrive in any order: min (5, 1) and max (2, 4) give a Rect
    /// at (2, 1) with size (3, 3).
    /// </summary>
    public static Rect RectFromPoints(Vector2 min, Vector2 max)
    {
        // ensure that max is always larger than min
        if (max.x < min.x)
        {
            float swap = max.x;
            max.x = min.x;
            min.x = swap;
        }

        if (max.y < min.y)
        {
            float swap = max.y;
            max.y = min.y;
            min.y = swap;
        }

        return new Rect(min, max - min);
    }
    #endregion

    #region byte calculations
    /// <summary>
    /// Checks min first, so if min exceeds max, a value below min returns min.
    /// </summary>
    public static byte Clamp(byte val, byte min, byte max)
    {
        if (val < min)
        {
            return min;
        }

        if (val > max)
        {
            return max;
        }

        return val;
    }
    #endregion

    #region string calculations
    /// <summary>
    /// Shows whole seconds only, because the int cast truncates the fraction. Hours appear once the
    /// Hours component is nonzero, and TotalHours is floored so that days fold into the hour field.
    /// 3725.9 gives 01:02:05 and 125 gives 02:05, while zero or negative time gives the
    /// placeholder.
    /// </summary>
    static public string FormatTime(float time, bool doShowHours = true)
    {
        if (time > 0)
        {
            TimeSpan t = new TimeSpan(0, 0, (int)time);
            if (t.Hours > 0)
            {
                return string.Format("{0:00}:{1:00}:{2:00}", Mathf.FloorToInt((float)t.TotalHours), t.Minutes, t.Seconds);
            }
            else
            {
                return string.Format("{0:00}:{1:00}", Mathf.FloorToInt((float)t.TotalMinutes), t.Seconds);
            }
        }
        else
            return "--:--";
    }

    /// <summary>
    /// Works like FormatTime but with milliseconds. A negative value keeps its sign only when
    /// allowNegative is set, and otherwise any value at or below zero prints the placeholder. 65.25
    /// gives 01:05.250, and with allowNegative, -3.5 gives -00:03.500.
    /// </summary>
    static public string FormatMs(this float time, bool doShowHours = true, bool allowNegative = false)
    {
        bool isNegative = false;
        if (allowNegative && time < 0)
        {
            isNegative = true;
            time = -time;
        }

        if (time > 0)
        {
            int seconds = (int)time;
            // Milliseconds are truncated from the fractional part, not rounded.
            int millis = (int)((time - seconds) * 1000);
            TimeSpan t = new TimeSpan(0, 0, 0, seconds, millis);
            string result = isNegative ? "-" : string.Empty;
            if (t.Hours > 0)
            {
                result += string.Format("{0:00}:{1:00}:{2:00}.{3:000}", Mathf.FloorToInt((float)t.TotalHours), t.Minutes, t.Seconds, t.Milliseconds);
            }
            else
            {
                result += string.Format("{0:00}:{1:00}.{2:000}", Mathf.FloorToInt((float)t.TotalMinutes), t.Seconds, t.Milliseconds);
            }
            return result;
        }
        else
        {
            return "--:--.---";
        }
    }
    #endregion

    #region collision helpers
    /// <summary>
    /// Intersects a ray (lineStart plus non-negative multiples of a unit direction) with a circle
    /// and returns the hit count. It solves t^2 + 2bt + c = 0, where b is the projection of start
    /// minus center on the direction and c is the squared distance of start from center minus r^2,
    /// so t = -b plus or minus sqrt(b^2 - c).
    /// </summary>
    public static int CircleLineCollisionPoints(Vector2 sphereCenter, float sphereRadius, Vector2 lineStart, Vector2 lineNormalizedDirection, out Vector2 collisionPoint0, out Vector2 collisionPoint1)
    {
        /// http://www.realtimerendering.com/intersections.html
        float radiusSquared = sphereRadius * sphereRadius;
        Vector2 originCenterDelta = lineStart - sphereCenter;
        float originCenterDeltaSquared = originCenterDelta.sqrMagnitude;
        float originProjected = Vector2.Dot(originCenterDelta, lineNormalizedDirection);
        // A start outside the circle with the center behind it (b >= 0) cannot hit, so that case
        // falls through to zero hits.
        if (originProjected < 0 || originCenterDeltaSquared <= radiusSquared)
        {
            float delta = originProjected * originProjected - (originCenterDeltaSquared - radiusSquared);
            if (delta >= 0)
            {
                // In the tangent case, the single point is where the ray passes closest to the
                // center.
                if (IsApproxEqual(delta, 0))
                {
                    collisionPoint0 = lineStart - originProjected * lineNormalizedDirection;
                    collisionPoint1 = Vector2.zero;
                    return 1;
                }

                delta = Mathf.Sqrt(delta);



                // collisionPoint0 is the farther hit and collisionPoint1 the nearer one. With
                // center (0, 0), radius 1, start (-3, 0) and direction (1, 0), b is -3 and delta
                // is 9 - 8 = 1, giving (1, 0) and (-1, 0). When the start is inside the circle,
                // collisionPoint1 lies behind the start.
                collisionPoint0 = lineStart + (-originProjected + delta) * lineNormalizedDirection;
                collisionPoint1 = lineStart + (-originProjected - delta) * lineNormalizedDirection;
                return 2;
            }
        }

        collisionPoint0 = Vector2.zero;
        collisionPoint1 = Vector2.zero;
        return 0;
    }

    public static Vector2 OffsetBetweenPoints(RectLocalSpacePoint from, RectLocalSpacePoint to)
    {
        // This is the difference between the (world - pos) offsets of the two points.
        return to.world - to.pos - (from.world - from.pos);
    }

    public static Vector2 OffsetFromColliderToHitTarget(this LightFallRect aabb, RectLocalSpacePoint target)
    {
        // target.space is scaled component-wise by the rect's size and added to its position, so a
        // space of (1, 1) adds the full size. The result is how far target.world sits from that
        // point.
        Vector2 localSpace = aabb.position + Vector2.Scale(target.space, aabb.size);
        return target.world - localSpace;
    }

    public static Vector2 OffsetFromColliderToHitTarget(Circle circle, CircleLocalSpacePoint target)
    {
        Vector2 localSpace = circle.center + target.pos;
        return target.world - localSpace;
    }
    #endregion

    #region unity helpers
    /// <summary>
    /// Merges the bounds of every Renderer returned by GetComponentsInHierarchy into one rect.
    /// While the running result still has zero size, it is replaced rather than merged, so
    /// zero-size bounds at the front are dropped. With no renderers, the default rect is returned.
    /// </summary>
    public static LightFallRect GetBounds(Transform obj)
    {
        List<Renderer> renderers = obj.GetComponentsInHierarchy<Renderer>();
        LightFallRect result = new LightFallRect();
        for (int i = 0; i < renderers.Count; ++i)
        {
            if (result.IsZeroSize())
            {
                result = (LightFallRect)renderers[i].bounds;
            }
            else
            {
                result.Encapsulate((LightFallRect)renderers[i].bounds, false);
            }
        }

        return result;
    }
    #endregion

    #region HTTPRequest helpers
    /// <summary>
    /// Wraps the request in a handle, starts it at once with Run, and returns the handle so the
    /// caller can track it. onFinish and coroutineRunner are passed straight through.
    /// </summary>
    public static HTTPRequestHandle LaunchHTTPRequest(WWW request, float timeout, Action<HTTPRequestHandle> onFinish = null, MonoBehaviour coroutineRunner = null)
    {
        HTTPRequestHandle urlRequestObject = new HTTPRequestHandle(request, timeout, onFinish, coroutineRunner, true);
        urlRequestObject.Run();
        return urlRequestObject;
    }
    #endregion

    #region gradients

    //Type of function to be used as the interpolation method in a gradient method
    public delegate Color ColorInterpolationMethod(Color from, Color to, float scale);
    //Type of function to be used as the interpolation method in a gradient method
    public delegate Color32 Color32InterpolationMethod(Color32 from, Color32 to, float scale);
    static ColorInterpolationMethod s_linearColorInterpolationMethod;
    static ColorInterpolationMethod s_radialColorInterpolationMethod;
    static Color32InterpolationMethod s_linearColor32InterpolationMethod;
    static Color32InterpolationMethod s_radialColor32InterpolationMethod;

    //Creates an image with a circular gradient
    public static Color[] RadialGradient(int xCenter, int yCenter, int outerRadius, int innerRadius, int outputWidth, int outputHeight, Color outerColor, Color innerColor, Color[] preAllocatedArray = null)
    {
        // Uses Color.Lerp as the default blend.
        return RadialGradient(xCenter, yCenter, outerRadius, innerRadius, outputWidth, outputHeight, outerColor, innerColor, preAllocatedArray, Color.Lerp);
    }

    //Creates an image with a circular gradient
    public static Color[] RadialGradient(int xCenter, int yCenter, int outerRadius, int innerRadius, int outputWidth, int outputHeight, Color outerColor, Color innerColor, Color[] preAllocatedArray, ColorInterpolationMethod interpolation)
    {
        // Fills pixels row-major, with index = y * outputWidth + x. A null interpolation falls
        // back to Color.Lerp.
        if (interpolation == null)
        {
            interpolation = Color.Lerp;
        }

        // Raising outerRadius to innerRadius keeps the blend band non-negative. When the two are
        // equal, every pixel takes one of the first two branches, so the division below never sees
        // zero.
        if (outerRadius < innerRadius)
            outerRadius = innerRadius;

        //Set up the variables we need
        int totalPixels = outputWidth * outputHeight;
        if (preAllocatedArray == null)
        {
            preAllocatedArray = new Color[totalPixels];
        }
        else
        {
            // A supplied array is filled over its whole length, with outputWidth still setting the
            // row width.
            totalPixels = preAllocatedArray.Length;
        }

        int outerRadiusSquared = outerRadius * outerRadius;
        int innerRadiusSquared = innerRadius * innerRadius;
        int xPos, yPos;
        int sqDist;

        for (int i = 0; i < totalPixels; i++)
        {
            xPos = i % outputWidth;
            yPos = i / outputWidth;
            sqDist = SqDistance(xCenter, yCenter, xPos, yPos);

            if (sqDist >= outerRadiusSquared)
            {
                preAllocatedArray[i] = outerColor;
            }
            else if (sqDist <= innerRadiusSquared)
            {
                preAllocatedArray[i] = innerColor;
            }
            else
            {
                // The blend is linear in squared distance, not in distance: with inner 0, outer 10
                // and a pixel 5 away, scale is 25 / 100 = 0.25.
                float scale = (sqDist - innerRadiusSquared) / (float)(outerRadiusSquared - innerRadiusSquared);
                preAllocatedArray[i] = interpolation(innerColor, outerColor, scale);
            }
        }

        return preAllocatedArray;
    }

    //Creates an image with a circular gradient
    public static Color32[] RadialGradient32(int xCenter, int yCenter, int outerRadius, int innerRadius, int outputWidth, int outputHeight, Color32 outerColor, Color32 innerColor, Color32[] preAllocatedArray = null)
    {
        // Works like RadialGradient but with Color32, using Color32.Lerp as the default blend.
        return RadialGradient32(xCenter, yCenter, outerRadius, innerRadius, outputWidth, outputHeight, outerColor, innerColor, preAllocatedArray, Color32.Lerp);
    }

    //Creates an image with a circular gradient
    public static Color32[] RadialGradient32(int xCenter, int yCenter, int outerRadius, int innerRadius, int outputWidth, int outputHeight, Color32 outerColor, Color32 innerColor, Color32[] preAllocatedArray, Color32InterpolationMethod interpolation)
    {
        // Same logic as the Color overload, including the radius fix-up and the length rule for a
        // supplied array.
        if (interpolation == null)
        {
            interpolation = Color32.Lerp;
        }

        if (outerRadius < innerRadius)
            outerRadius = innerRadius;

        //Set up the variables we need
        int totalPixels = outputWidth * outputHeight;
        if (preAllocatedArray == null)
        {
            preAllocatedArray = new Color32[totalPixels];
        }
        else
        {
            totalPixels = preAllocatedArray.Length;
        }

        int outerRadiusSquared = outerRadius * outerRadius;
        int innerRadiusSquared = innerRadius * innerRadius;
        int xPos, yPos;
        int sqDist;

        for (int i = 0; i < totalPixels; i++)
        {
            xPos = i % outputWidth;
            yPos = i / outputWidth;
            sqDist = SqDistance(xCenter, yCenter, xPos, yPos);

            if (sqDist >= outerRadiusSquared)
            {
                preAllocatedArray[i] = outerColor;
            }
            else if (sqDist <= innerRadiusSquared)
            {
                preAllocatedArray[i] = innerColor;
            }
            else
            {
                float scale = (sqDist - innerRadiusSquared) / (float)(outerRadiusSquared - innerRadiusSquared);
                preAllocatedArray[i] = interpolation(innerColor, outerColor, scale);
            }
        }

        return preAllocatedArray;
    }
    #endregion

    #region byte array conversions
    /// <summary>
    /// Reads the first byte as a bool, and null or empty input gives false.
    /// </summary>
    public static bool BytesToBool(byte[] bytes)
    {
        bool result = false;
        if (bytes != null && bytes.Length >= 1)
        {
            using (MemoryStream ms = new MemoryStream(bytes))
            {
                using (BinaryReader r = new BinaryReader(ms))
                {
                    result = r.ReadBoolean();
                }
            }
        }

        return result;
    }

    /// <summary>
    /// The writers here share one pattern. BinaryWriter writes little-endian into preAlloc in place
    /// from index 0, and bytes past the written length keep their values. A null or too-short
    /// preAlloc is replaced by a new array, so callers must use the returned array.
    /// </summary>
    public static byte[] BoolToBytes(bool b, byte[] preAlloc = null)
    {
        const int length = 1;
        if (preAlloc == null || preAlloc.Length < length)
        {
            preAlloc = new byte[length];
        }

        using (MemoryStream ms = new MemoryStream(preAlloc))
        {
            using (BinaryWriter w = new BinaryWriter(ms))
            {
                w.Write(b);
            }
        }

        return preAlloc;
    }

    /// <summary>
    /// Decodes a little-endian float from the first four bytes, and null or shorter input gives 0.
    /// </summary>
    public static float BytesToFloat(byte[] bytes)
    {
        float result = 0.0f;
        if (bytes != null && bytes.Length >= 4)
        {
            using (MemoryStream ms = new MemoryStream(bytes))
            {
                using (BinaryReader r = new BinaryReader(ms))
                {
                    result = r.ReadSingle();
                }
            }
        }
        return result;
    }

    public static byte[] FloatToBytes(float f, byte[] preAlloc = null)
    {
        const int length = 4;
        if (preAlloc == null || preAlloc.Length < length)
        {
            preAlloc = new byte[length];
        }

        using (MemoryStream ms = new MemoryStream(preAlloc))
        {
            using (BinaryWriter w = new BinaryWriter(ms))
            {
                w.Write(f);
            }
        }
        return preAlloc;
    }

    /// <summary>
    /// Reads a little-endian Int32 from the first four bytes, and null or fewer than four bytes
    /// gives 0. This byte order differs from the big-endian layout used by ByteArrayToIntArray.
    /// </summary>
    public static int BytesToInt(byte[] bytes)
    {
        int result = 0;
        if (bytes != null && bytes.Length >= 4)
        {
            using (MemoryStream ms = new MemoryStream(bytes))
            {
                using (BinaryReader r = new BinaryReader(ms))
                {
                    result = r.ReadInt32();
                }
            }
        }
        return result;
    }

    public static byte[] IntToBytes(int i, byte[] preAlloc = null)
    {
        const int length = 4;
        if (preAlloc == null || preAlloc.Length < length)
        {
            preAlloc = new byte[length];
        }

        using (MemoryStream ms = new MemoryStream(preAlloc))
        {
            using (BinaryWriter w = new BinaryWriter(ms))
            {
                w.Write(i);
            }
        }

        return preAlloc;
    }

    /// <summary>
    /// Reads eight bytes as x then y, both little-endian floats, and shorter input gives the zero
    /// vector.
    /// </summary>
    public static Vector2 BytesToVector2(byte[] bytes)
    {
        Vector2 result = new Vector2();
        if (bytes != null && bytes.Length >= 8)
        {
            using (MemoryStream ms = new MemoryStream(bytes))
            {
                using (BinaryReader r = new BinaryReader(ms))
                {
                    result.x = r.ReadSingle();
                    result.y = r.ReadSingle();
                }
            }
        }
        return result;
    }

    public static byte[] Vector2ToBytes(Vector2 v, byte[] preAlloc = null)
    {
        const int length = 8;
        if (preAlloc == null || preAlloc.Length < length)
        {
            preAlloc = new byte[length];
        }

        using (MemoryStream ms = new MemoryStream(preAlloc))
        {
            using (BinaryWriter w = new BinaryWriter(ms))
            {
                w.Write(v.x);
                w.Write(v.y);
            }
        }

        return preAlloc;
    }

    /// <summary>
    /// Reads twelve bytes as x, y and z in that order, and shorter input gives the zero vector.
    /// </summary>
    public static Vector3 BytesToVector3(byte[] bytes)
    {
        Vector3 result = new Vector3();
        if (bytes != null && bytes.Length >= 12)
        {
            using (MemoryStream ms = new MemoryStream(bytes))
            {
                using (BinaryReader r = new BinaryReader(ms))
                {
                    result.x = r.ReadSingle();
                    result.y = r.ReadSingle();
                    result.z = r.ReadSingle();
                }
            }
        }
        return result;
    }

    public static byte[] Vector3ToBytes(Vector3 v, byte[] preAlloc = null)
    {
        const int length = 12;
        if (preAlloc == null || preAlloc.Length < length)
        {
            preAlloc = new byte[length];
        }

        using (MemoryStream ms = new MemoryStream(preAlloc))
        {
            using (BinaryWriter w = new BinaryWriter(ms))
            {
                w.Write(v.x);
                w.Write(v.y);
                w.Write(v.z);
            }
        }

        return preAlloc;
    }

    /// <summary>
    /// Reads sixteen floats, 64 bytes, row by row (m00, m01, m02, m03, m10, ...), matching
    /// MatrixToBytes. Shorter input gives the all-zero matrix, not identity.
    /// </summary>
    public static Matrix4x4 BytesToMatrix(byte[] bytes)
    {
        Matrix4x4 result = new Matrix4x4();
        if (bytes != null && bytes.Length >= 64)
        {
            using (MemoryStream ms = new MemoryStream(bytes))
            {
                using (BinaryReader r = new BinaryReader(ms))
                {
                    result.m00 = r.ReadSingle();
                    result.m01 = r.ReadSingle();
                    result.m02 = r.ReadSingle();
                    result.m03 = r.ReadSingle();
                    result.m10 = r.ReadSingle();
                    result.m11 = r.ReadSingle();
                    result.m12 = r.ReadSingle();
                    result.m13 = r.ReadSingle();
                    result.m20 = r.ReadSingle();
                    result.m21 = r.ReadSingle();
                    result.m22 = r.ReadSingle();
                    result.m23 = r.ReadSingle();
                    result.m30 = r.ReadSingle();
                    result.m31 = r.ReadSingle();
                    result.m32 = r.ReadSingle();
                    result.m33 = r.ReadSingle();
                }
            }
        }
        return result;
    }

    public static byte[] MatrixToBytes(Matrix4x4 m, byte[] preAlloc = null)
    {
        const int length = 64;
        if (preAlloc == null || preAlloc.Length < length)
        {
            preAlloc = new byte[length];
        }

        using (MemoryStream ms = new MemoryStream(preAlloc))
        {
            using (BinaryWriter w = new BinaryWriter(ms))
            {
                w.Write(m.m00);
                w.Write(m.m01);
                w.Write(m.m02);
                w.Write(m.m03);
                w.Write(m.m10);
                w.Write(m.m11);
                w.Write(m.m12);
                w.Write(m.m13);
                w.Write(m.m20);
                w.Write(m.m21);
                w.Write(m.m22);
                w.Write(m.m23);
                w.Write(m.m30);
                w.Write(m.m31);
                w.Write(m.m32);
                w.Write(m.m33);
            }
        }

        return preAlloc;
    }

    /// <summary>
    /// The same reference, including both null, counts as equal, while exactly one null or
    /// differing lengths does not.
    /// </summary>
    public static bool AreAllBytesEqual(byte[] b0, byte[] b1)
    {
        if (b0 == b1)
        {
            return true;
        }

        if (b0 != null && b1 != null && b0.Length == b1.Length)
        {
            for (int i = 0; i < b0.Length; ++i)
            {
                if (b0[i] != b1[i])
                {
                    return false;
                }
            }
            return true;
        }

        return false;
    }
    #endregion

    #region input helpers
    /// <summary>
    /// Blocks the named button now and queues its unblock through EarlyUpdater on the fixed-update
    /// path or the regular update path, chosen by IsFixedUpdate. The lambda captures input so the
    /// same button is unblocked later.
    /// </summary>
    public static void DisableInputForOneFrame(string input)
    {
        Singletons.inputController.GetRawInputQuick().BlockButton(input);

        if (Singletons.inputController.IsFixedUpdate())
        {
            EarlyUpdater.DoAtStartOfFixedUpdate(() => { Singletons.inputController.GetRawInputQuick().UnblockButton(input); });
        }
        else
        {
            EarlyUpdater.DoAtStartOfUpdate(() => { Singletons.inputController.GetRawInputQuick().UnblockButton(input); });
        }
    }
    #endregion

    #region action invoking
    /// <summary>
    /// The field is cleared before invoking. A handler that assigns a new delegate to the same
    /// field keeps it, and a re-entrant call through this method on that field finds it already
    /// null. The generic overloads below follow the same order.
    /// </summary>
    public static void SafeInvokeAndNull(ref Action action)
    {
        Action temp = action;
        action = null;
        temp.SafeInvoke();
    }

    public static void SafeInvokeAndNull<Arg0>(ref Action<Arg0> action, Arg0 arg0)
    {
        Action<Arg0> temp = action;
        action = null;
        temp.SafeInvoke<Arg0>(arg0);
    }

    public static void SafeInvokeAndNull<Arg0, Arg1>(ref Action<Arg0, Arg1> action, Arg0 arg0, Arg1 arg1)
    {
        Action<Arg0, Arg1> temp = action;
        action = null;
        temp.SafeInvoke<Arg0, Arg1>(arg0, arg1);
    }

    public static void SafeInvokeAndNull<Arg0, Arg1, Arg2>(ref Action<Arg0, Arg1, Arg2> action, Arg0 arg0, Arg1 arg1, Arg2 arg2)
    {
        Action<Arg0, Arg1, Arg2> temp = action;
        action = null;
        temp.SafeInvoke<Arg0, Arg1, Arg2>(arg0, arg1, arg2);
    }

    public static void SafeInvokeAndNull<Arg0, Arg1, Arg2, Arg3>(ref Action<Arg0, Arg1, Arg2, Arg3> action, Arg0 arg0, Arg1 arg1, Arg2 arg2, Arg3 arg3)
    {
        Action<Arg0, Arg1, Arg2, Arg3> temp = action;
        action = null;
        temp.SafeInvoke<Arg0, Arg1, Arg2, Arg3>(arg0, arg1, arg2, arg3);
    }
    #endregion

    #region int to byte[] calculations
    /// <summary>
    /// Packs bytes into big-endian Int32s, four per int, and zero-pads the last group. {0, 0, 1, 2,
    /// 5} gives two ints, 258 and 0x05000000, and null input gives an empty array.
    /// </summary>
    public static int[] ByteArrayToIntArray(byte[] data)
    {
        if (data == null)
        {
            return new int[0];
        }
        // Rounds up, so 5 bytes need 2 ints.
        int intArrayLength = (data.Length % 4 > 0) ? data.Length / 4 + 1 : data.Length / 4;
        int[] intArray = new int[intArrayLength];

        byte[] tempBytesArray = new byte[4];
        for (int i = 0; i < intArray.Length; i++)
        {
            for (int j = 0; j < tempBytesArray.Length; ++j)
            {
                int indexInArray = i * 4 + j;
                tempBytesArray[j] = (indexInArray < data.Length) ? data[indexInArray] : (byte)0;
            }

            // BitConverter reads in machine order, so reversing on little-endian machines makes
            // the first byte the most significant on every platform.
            if (BitConverter.IsLittleEndian)
            {
                Array.Reverse(tempBytesArray);
            }

            intArray[i] = BitConverter.ToInt32(tempBytesArray, 0);
        }

        return intArray;
    }

    /// <summary>
    /// Inverse of ByteArrayToIntArray that writes each int big-endian. Padding added by that method
    /// is not removed, so 5 bytes round-trip to 8.
    /// </summary>
    public static byte[] IntArrayToByteArray(int[] data)
    {
        if (data == null)
        {
            return new byte[0];
        }

        byte[] byteArray = new byte[data.Length * 4];

        for (int i = 0; i < data.Length; ++i)
        {
            byte[] tempBytesArray = BitConverter.GetBytes(data[i]);

            if (BitConverter.IsLittleEndian)
            {
                Array.Reverse(tempBytesArray);
            }

            for (int j = 0; j < tempBytesArray.Length && j < 4; ++j)
            {
                int indexInArray = i * 4 + j;
                byteArray[indexInArray] = tempBytesArray[j];
            }
        }

        return byteArray;
    }
    #endregion 
}
