/*
 * Tracks the most recent Collision2D seen on one side of a body and answers questions about it,
 * such as its tag, layer, collider and surface normal. A RectangularCollisionDetector feeds it:
 * each OnCollisionStay2D stores the collision through RefreshStay, and LateRefresh clears it, so
 * HasCollision only reports contacts made since the last clear. GetContactNormal refines the
 * contact normal with raycasts, and the static GetCollisionPositionForNormal maps a normal to the
 * side it belongs to.
 */
using UnityEngine;

public class CollisionInfo2D {

    /// <summary>
    /// Null means no contact on this side since the last LateRefresh, and every getter falls back
    /// to an empty result in that case.
    /// </summary>
    private Collision2D collision;
    public CollisionPosition2D position;

    public CollisionInfo2D(CollisionPosition2D positionParam) {
        position = positionParam;
    }

    public void LateRefresh() {
        collision = null;
    }

    public void RefreshStay(Collision2D other) {
        collision = other;
    }

    public bool HasCollision() {
        return collision != null;
    }

    public string GetTag() {
        if (collision != null) {
            return collision.gameObject.tag;
        }
        return string.Empty;
    }

    public bool HasColliderLayer(string layerName) {
        if (collision != null) {
            return LayerMask.NameToLayer(layerName) == collision.gameObject.layer;
        }
        return false;
    }

    public Collider2D GetCollider() {
        Collider2D col = null;

        if (collision != null) {
            col = collision.collider;
        }

        return col;
    }

    public Collision2D GetCollision() {
        return collision;
    }

    /// <summary>
    /// Uses only the first contact, moves its point onto the ray origin's x (LEFT/RIGHT) or y
    /// (TOP/BOTTOM), and casts toward the contact twice, offset 0.05 either side of that point. The
    /// first raycast normal that differs from the contact normal wins; otherwise the contact normal
    /// is returned. For example, with from.x = 0 and the contact at x = 0.5, the rays point along
    /// +x.
    /// </summary>
    public Vector2 GetContactNormal(Vector2 from, float raycastLength = 4f) {
        if (collision == null) {
            return Vector2.zero;
        }

        ContactPoint2D contact = collision.contacts[0];
        Vector2 contactNormal = Vector2.zero;
        Vector2 offset = Vector2.zero;
        Vector2 from2 = contact.point;

        switch(position) {
            case CollisionPosition2D.LEFT:
            case CollisionPosition2D.RIGHT:
                // We project the point to the ray's `x`
                from2.x = from.x;

                offset = Vector2.up * .05f;
                contactNormal = Mathf.Sign(contact.point.x - from.x) * Vector2.right;
                break;
            case CollisionPosition2D.TOP:
            case CollisionPosition2D.BOTTOM:
                // We project the point to the ray's `y`
                from2.y = from.y;

                offset = Vector2.right * .05f;
                contactNormal = Mathf.Sign(contact.point.y - from.y) * Vector2.up;
                break;
        }

        Debug.DrawRay((Vector3) (from2 + offset), (Vector3) (contactNormal * raycastLength), Color.magenta);

        Vector2 foundNormal = GetRaycastNormal(from2 + offset, contactNormal, raycastLength, contact);

        if (foundNormal != contact.normal) {
            return foundNormal;
        }

        Debug.DrawRay((Vector3) (from2 - offset), (Vector3) (contactNormal * raycastLength), Color.yellow);

        Vector2 foundNormal2 = GetRaycastNormal(from2 - offset, contactNormal, raycastLength, contact);
        if (foundNormal2 != contact.normal) {
            return foundNormal2;
        }

        return contact.normal;
    }

    /// <summary>
    /// Keeps only hits on the contact collider's own transform whose normal maps to this info's
    /// side. When several hits match, the last one wins; with none it returns the contact normal.
    /// </summary>
    private Vector2 GetRaycastNormal(Vector2 from, Vector2 direction, float length, ContactPoint2D contact) {
        RaycastHit2D[] hits = Physics2D.RaycastAll(from, direction, length);
        Vector2 out_contactNormal = contact.normal;

        for (int j = 0; j < hits.Length; j += 1) {
            RaycastHit2D hit = hits[j];

            if(hit.transform != contact.collider.transform) {
                continue;
            }

            if(GetCollisionPositionForNormal(hit.normal) != position) {
                continue;
            }

            out_contactNormal = hit.normal;
        }

        return out_contactNormal;
    }

    // The order here is important!
    public static CollisionPosition2D GetCollisionPositionForNormal(Vector2 normal) {
        // Adding 180 names the side from the body's view: a normal of (0,1) gives 90 + 180 = 270,
        // which is BOTTOM, and (1,0) gives 180, which is LEFT.
        float angle = Mathf.Atan2(normal.y, normal.x) * Mathf.Rad2Deg + 180;

        if (angle >= 225 && angle < 315) {
            return CollisionPosition2D.BOTTOM;
        }
        if (angle >= 315 || angle < 45) {
            return CollisionPosition2D.RIGHT;
        }
        if (angle >= 135 && angle < 225) {
            return CollisionPosition2D.LEFT;
        }
        if (angle >= 45 && angle < 135) {
            return CollisionPosition2D.TOP;
        }

        // The result of Atan2 plus 180 always lies in 0..360, so only a NaN angle gets past all
        // four ranges.
        Debug.LogError("Unexpected angle " + angle);

        // Mega debug
        Vector2 point = (Vector2) Singletons.camera2d.cam.ScreenToWorldPoint(Input.mousePosition);

        RaycastHit2D raycastHit2D = Physics2D.Raycast(point, Vector2.down, 2);

        Debug.DrawRay(point, Vector2.down * 2, Color.blue);
        Debug.DrawRay(raycastHit2D.point, raycastHit2D.normal, Color.green);

        return CollisionPosition2D.ERROR;
    }
}
