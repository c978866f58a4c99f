/*
 * Sorts a body's physics contacts into four sides using each contact normal and keeps one
 * CollisionInfo2D per side. OnCollisionStay2D fills them, and the side queries read them.
 * LateRefresh clears all four, so a side stays flagged until that call, no matter how many physics
 * steps pass.
 */
using System.Collections.Generic;
using UnityEngine;

public class RectangularCollisionDetector : MonoBehaviour {
    /// <summary>
    /// Has exactly the BOTTOM, LEFT, RIGHT and TOP keys; there is no ERROR entry.
    /// </summary>
    private Dictionary<CollisionPosition2D, CollisionInfo2D> collisionInfos;

    void Awake() {
        collisionInfos = new Dictionary<CollisionPosition2D, CollisionInfo2D>();
        collisionInfos.Add(CollisionPosition2D.BOTTOM, new CollisionInfo2D(CollisionPosition2D.BOTTOM));
        collisionInfos.Add(CollisionPosition2D.LEFT, new CollisionInfo2D(CollisionPosition2D.LEFT));
        collisionInfos.Add(CollisionPosition2D.RIGHT, new CollisionInfo2D(CollisionPosition2D.RIGHT));
        collisionInfos.Add(CollisionPosition2D.TOP, new CollisionInfo2D(CollisionPosition2D.TOP));
    }

    public void LateRefresh() {
        foreach (KeyValuePair<CollisionPosition2D, CollisionInfo2D> info in collisionInfos) {
            info.Value.LateRefresh();
        }
    }

    void OnCollisionStay2D(Collision2D other) {
        // One Collision2D can mark several sides when its contacts have different normals. A later
        // collision in the same step overwrites the one stored for a side.
        for (int i = 0; i < other.contacts.Length; i += 1) {
            ContactPoint2D contact = other.contacts[i];

            // We can get multiple collision types at once thanks to the
            // contact's normal
            CollisionPosition2D position = CollisionInfo2D.GetCollisionPositionForNormal(contact.normal);

            // A NaN normal maps to ERROR, which has no key here, so the Dictionary indexer would
            // throw KeyNotFoundException.
            collisionInfos[position].RefreshStay(other);

            // Debug
            Debug.DrawRay((Vector3) contact.point, contact.normal * 0.25f, Color.yellow);
        }
    }

    public bool HasCollision(CollisionPosition2D position) {
        return collisionInfos[position].HasCollision();
    }

    public Collider2D GetCollider(CollisionPosition2D position) {
        return collisionInfos[position].GetCollider();
    }

    public CollisionInfo2D GetCollisionInfo(CollisionPosition2D position) {
        return collisionInfos[position];
    }

    public Collision2D GetCollision(CollisionPosition2D position) {
        return collisionInfos[position].GetCollision();
    }
}
