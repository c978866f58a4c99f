/*
 * Keeps a platform on a circle around a center, at an angle that follows half of the rotation
 * accumulated by the referenced Rotate script.
 */
using UnityEngine;

public class MoulinPlatform : MonoBehaviour
{
    public Transform center;
    public Rotate rotateScript;

    private float angleStart;
    private Transform cachedTransform;
    private Vector3 tempV = new Vector3();
    private float radius;


    void Start()
    {
        cachedTransform = transform;
        angleStart = Mathf.Atan2(cachedTransform.localPosition.y, cachedTransform.localPosition.x);
        tempV.z = cachedTransform.localPosition.z;
        Vector2 center2d = (Vector2)center.transform.position;
        Vector2 cachedTransform2d = (Vector2)cachedTransform.position;
        // The radius is measured in world space.
        radius = (center2d - cachedTransform2d).magnitude;
    }

    void FixedUpdate()
    {
        // With totalRotation 180 the angle moves 90 degrees from its start; z keeps the value read
        // in Start.
        tempV.x = Mathf.Cos(rotateScript.totalRotation * Mathf.Deg2Rad * 0.5f + angleStart) * radius;
        tempV.y = Mathf.Sin(rotateScript.totalRotation * Mathf.Deg2Rad * 0.5f + angleStart) * radius;
        cachedTransform.localPosition = tempV;
    }
}
