/*
 * Wraps selected transforms around a region bounded by two marker transforms, checking every
 * frame. On each enabled axis, a transform past the larger bound moves to the smaller one and vice
 * versa, leaving the other coordinates unchanged. The transforms come from toCheck or, when it is
 * empty, from direct children with a given name. TeleportedByOutOfBounds lets a moved object
 * react; if it has a child named Nox, the player is detached from movable navigation.
 */
using System.Collections.Generic;
using TelmeTra;
using UnityEngine;

public class TeleportOutOfBounds : MonoBehaviour
{
	public bool checkX;
	public bool checkY;
	public Transform boundA;
	public Transform boundB;
	public string nameOfChildsToCheck;
	public List<Transform> toCheck;

	private void Start()
	{
		if (toCheck == null || toCheck.Count == 0)
		{
			toCheck = new List<Transform>();
			// Only direct children are visited, not deeper descendants.
			foreach (Transform child in this.transform)
			{
				if (child.name == nameOfChildsToCheck)
				{
					toCheck.Add(child);
				}
			}
		}
	}

	private void Update()
	{
		foreach (Transform child in toCheck)
		{
			if (checkX)
			{
				// With bounds at x 0 and 10, a child at 10.5 moves to x 0 and one at -1 moves to x
				// 10; the bound order does not matter.
				if (child.position.x > Mathf.Max(boundA.position.x, boundB.position.x))
				{
					MoveTo(child, new Vector3(Mathf.Min(boundA.position.x, boundB.position.x), child.position.y, child.position.z));
				}
				else if (child.position.x < Mathf.Min(boundA.position.x, boundB.position.x))
				{
					MoveTo(child, new Vector3(Mathf.Max(boundA.position.x, boundB.position.x), child.position.y, child.position.z));
				}
			}
			// Y is checked after X, so a child outside on both axes wraps on both in the same
			// frame.
			if (checkY)
			{
				if (child.position.y > Mathf.Max(boundA.position.y, boundB.position.y))
				{
					MoveTo(child, new Vector3(child.position.x, Mathf.Min(boundA.position.y, boundB.position.y), child.position.z));
				}
				else if (child.position.y < Mathf.Min(boundA.position.y, boundB.position.y))
				{
					MoveTo(child, new Vector3(child.position.x, Mathf.Max(boundA.position.y, boundB.position.y), child.position.z));
				}
			}
		}
	}

	private void MoveTo(Transform child, Vector3 newPosition)
	{
		// The component is notified before the position changes.
		TeleportedByOutOfBounds teleportedComponent = child.GetComponent<TeleportedByOutOfBounds>();
		if (teleportedComponent != null)
		{
			teleportedComponent.Teleported(this);
		}

		child.position = newPosition;
	}
}

public class TeleportedByOutOfBounds : MonoBehaviour
{
	public void Teleported(TeleportOutOfBounds teleportedBy)
	{
		if (transform.Find("Nox") != null)
		{
			Singletons.noxController.DetachFromMovableNavigation();
		}
	}
}
