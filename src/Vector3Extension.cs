using UnityEngine;

/// <summary>
/// Class to hold extention methods for Vector3.
/// </summary>
public static class Vector3Extension
{
    /// <summary>
    /// Cast this Vector3 to a Vector2 with no z (ignores z)
    /// </summary>
    public static Vector2 ToVector2(this Vector3 v)
    {
        // Drops z.
        return new Vector2(v.x, v.y);
    }

    /// <summary>
    /// Component-wise product, e.g. (1,2,3) by (2,2,2) gives (2,4,6).
    /// </summary>
    public static Vector3 Multiply(this Vector3 v, Vector3 other)
    {
        return Vector3.Scale(v, other);
    }
}
