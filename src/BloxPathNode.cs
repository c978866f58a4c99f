/*
 * Caches twelve child transforms in Awake, four points named P1 to P4, each with children Handle1
 * and Handle2, and exposes their current world positions as 2D vectors. The properties read
 * positions on every access, so moving the children in the scene changes the returned values
 * without re-caching.
 */
using UnityEngine;

public class BloxPathNode : MonoBehaviour
{
    private Transform p1Transform;
    private Transform p1Handle1Transform;
    private Transform p1Handle2Transform;

    private Transform p2Transform;
    private Transform p2Handle1Transform;
    private Transform p2Handle2Transform;

    private Transform p3Transform;
    private Transform p3Handle1Transform;
    private Transform p3Handle2Transform;

    private Transform p4Transform;
    private Transform p4Handle1Transform;
    private Transform p4Handle2Transform;

    /// <summary>
    /// The z coordinate is discarded by the implicit Vector3 to Vector2 conversion.
    /// </summary>
    public Vector2 p1 { get { return p1Transform.position; } }
    public Vector2 p1Handle1 { get { return p1Handle1Transform.position; } }
    public Vector2 p1Handle2 { get { return p1Handle2Transform.position; } }

    public Vector2 p2 { get { return p2Transform.position; } }
    public Vector2 p2Handle1 { get { return p2Handle1Transform.position; } }
    public Vector2 p2Handle2 { get { return p2Handle2Transform.position; } }

    public Vector2 p3 { get { return p3Transform.position; } }
    public Vector2 p3Handle1 { get { return p3Handle1Transform.position; } }
    public Vector2 p3Handle2 { get { return p3Handle2Transform.position; } }

    public Vector2 p4 { get { return p4Transform.position; } }
    public Vector2 p4Handle1 { get { return p4Handle1Transform.position; } }
    public Vector2 p4Handle2 { get { return p4Handle2Transform.position; } }

    /// <summary>
    /// The hierarchy must contain P1 to P4 directly under this object; a missing point leaves its
    /// field null and the following Find on it throws. Properties are only usable after Awake has
    /// run.
    /// </summary>
    private void Awake()
    {
        p1Transform = transform.Find("P1");
        p1Handle1Transform = p1Transform.Find("Handle1");
        p1Handle2Transform = p1Transform.Find("Handle2");

        p2Transform = transform.Find("P2");
        p2Handle1Transform = p2Transform.Find("Handle1");
        p2Handle2Transform = p2Transform.Find("Handle2");

        p3Transform = transform.Find("P3");
        p3Handle1Transform = p3Transform.Find("Handle1");
        p3Handle2Transform = p3Transform.Find("Handle2");

        p4Transform = transform.Find("P4");
        p4Handle1Transform = p4Transform.Find("Handle1");
        p4Handle2Transform = p4Transform.Find("Handle2");

    }
}
