using UnityEngine;

public static class Vector2Extension
{
    public static Vector2 RotateAround(this Vector2 v, Vector2 pivot, float degrees)
    {
        // Find offset of this point from pivot
        Vector2 offset = v - pivot;

        // Rotate the offset
        offset = offset.Rotate(degrees);

        // Return as world point
        return offset + pivot;
    }

    /// <summary>
    /// Counter-clockwise for positive degrees; (1,0) by 90 gives (0,1), give or take float error.
    /// </summary>
    public static Vector2 Rotate(this Vector2 v, float degrees)
    {
        float sin = Mathf.Sin(degrees * Mathf.Deg2Rad);
        float cos = Mathf.Cos(degrees * Mathf.Deg2Rad);

        float x = v.x;
        float y = v.y;

        v.x = (cos * x) - (sin * y);
        v.y = (sin * x) + (cos * y);

        return v;
    }

    /// <summary>
    /// Cast this Vector2 to a Vector3 with no z (Assumes z = 0)
    /// </summary>
    public static Vector3 ToVector3(this Vector2 v)
    {
        return new Vector3(v.x, v.y, 0.0f);
    }

    /// <summary>
    /// Cast this Vector2 to a Vector3
    /// </summary>
    public static Vector3 ToVector3(this Vector2 v, float z)
    {
        return new Vector3(v.x, v.y, z);
    }

    public static Vector2 Multiply(this Vector2 v, Vector2 other)
    {
        return Vector2.Scale(v, other);
    }
    
    public static bool Approximately(this Vector2 v, Vector2 other)
    {
        // Per-component comparison with Unity's float tolerance, not a distance threshold.
        return Mathf.Approximately(v.x, other.x) && Mathf.Approximately(v.y, other.y);
    }

    public static string ToStringDetailed(this Vector2 v)
    {
        return "(" + v.x + ", " + v.y + ")";
    }

    /// <summary>
    /// Nearest point on segment AB, clamped to the ends; e.g. p=(5,5), A=(0,0), B=(10,0) gives
    /// (5,0).
    /// </summary>
    public static Vector2 ProjectPointOnLine(this Vector2 p, Vector2 A, Vector2 B)
    {
        // get dot product of e1, e2            
		Vector2 e1 = B - A;
        float len2 = Vector2.Dot(e1, e1);
        // A and B coincide, so the projection would divide by zero.
        if (len2 == 0) // line does not occupy 2 unique points
            return A;
        Vector2 e2 = p - A;
		float valueDP = Vector2.Dot(e2, e1);
		float proj = valueDP / len2;
        if (proj < 0) // closer to A
            return A;
        else if (proj > 1) // closer to B
            return B;
        else
            return A + (proj * e1);
    }
}
