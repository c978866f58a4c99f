/*
 * Every physics step, shifts the object by speed times Vector2.up rotated by the negated
 * direction.
 */
using UnityEngine;

public class MoveInDirection : MonoBehaviour
{
    public float direction = 0;
    public float speed = 0.15f;

    protected virtual void Start()
    {
    }

    protected virtual void FixedUpdate()
    {
        transform.position += Vector2Extension.ToVector3(Vector2.up.Rotate(-direction)) * speed;
    }
}
