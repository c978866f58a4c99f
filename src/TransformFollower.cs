/*
 * Copies toFollow's world position onto this object every physics step.
 */
using UnityEngine;

public class TransformFollower : MonoBehaviour
{
    public Transform toFollow;

    void FixedUpdate()
    {
        transform.position = toFollow.position;
    }
}
