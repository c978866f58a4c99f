/*
 * A contract for a moving character that exposes its transform, 2D position and velocity.
 */
using UnityEngine;

public interface IMovingCharacter {
	Transform GetTransform();
	Vector2 GetPosition();
	Vector2 GetVelocity();
}
