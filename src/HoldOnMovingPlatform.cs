/*
 * Parents this object to the moving platform it stands on or leans against, so it rides along, and
 * unparents it when there is none. Each physics step it first checks the side contacts cached by
 * the RectangularCollisionDetector, then falls back to two short downward raycasts near the bottom
 * corners.
 */
using UnityEngine;

[RequireComponent(typeof(RectangularCollisionDetector))]
public class HoldOnMovingPlatform : MonoBehaviour {
    
    private RectangularCollisionDetector collisionDetector;
    private Collider2D col2D;
    
    void Start() {
        col2D = GetComponent<Collider2D>();
        collisionDetector = GetComponent<RectangularCollisionDetector>();
    }
    
    void FixedUpdate() {
        UpdateMovingPlatform();
    }
    
    void UpdateMovingPlatform() {
        Collider2D movingPlatformCollision = GetMovingPlatformCollision();
        
        if (movingPlatformCollision != null) {
            transform.parent = movingPlatformCollision.transform;
        } else {
            // Both ray origins sit 0.1 above the bottom edge and 0.1 inside it. With bounds min
            // (0,0) and width 2, they start at (0.1,0.1) and (1.9,0.1), and each ray reaches 0.6
            // below the bottom.
            Vector2 shift = new Vector2(0, 0.1f);
            
            Vector2 bottomLeft = new Vector2(col2D.bounds.min.x, col2D.bounds.min.y) + shift + Vector2.right * 0.1f;
            Vector2 bottomRight = bottomLeft + (Vector2.right * col2D.bounds.size.x) + (-Vector2.right * 0.1f);
            
            // The mask limits both raycasts to the moving-platform layer.
            int mask = 1 << LayerMask.NameToLayer(ELayer.MOVING_PLATFORM);
            RaycastHit2D[] results = Physics2D.RaycastAll(bottomRight, -Vector2.up, 0.7f, mask);
            
            Transform collidingTransform = null;
            bool hasHit = false;
            // If several colliders are hit, the last one in the results is kept.
            foreach (RaycastHit2D result in results) {
                if (result.collider != null && result.collider != col2D) {
                    hasHit = true;
                    collidingTransform = result.collider.transform;
                }
            }
            
            // The left-corner ray is cast only when the right-corner ray found nothing.
            if (!hasHit) {
                RaycastHit2D[] results2 = Physics2D.RaycastAll(bottomLeft, -Vector2.up, 0.7f, mask);
                foreach (RaycastHit2D result in results2) {
                    if (result.collider != null && result.collider != col2D) {
                        collidingTransform = result.collider.transform;
                    }
                }
            }
            
            if (collidingTransform != null) {
                transform.SetParent(collidingTransform, true);
            } else {
                Unparent();
            }
        }
    }
    
	/// <summary>
	/// Keeps the world position when detaching.
	/// </summary>
	public void Unparent() {
		transform.SetParent(null, true);

		// Reset rotation because depending on when/if the object is re-parented
		// it may cause weird behaviour.
		transform.rotation = Quaternion.identity;
	}
    
    /// <summary>
    /// Checks BOTTOM, then RIGHT, then LEFT and returns the first match; a TOP contact is never
    /// used.
    /// </summary>
    Collider2D GetMovingPlatformCollision() {
        if (IsTouchingAMovingPlatform(CollisionPosition2D.BOTTOM)) {
            return collisionDetector.GetCollider(CollisionPosition2D.BOTTOM);
        }
        if (IsTouchingAMovingPlatform(CollisionPosition2D.RIGHT)) {
            return collisionDetector.GetCollider(CollisionPosition2D.RIGHT);
        }
        if (IsTouchingAMovingPlatform(CollisionPosition2D.LEFT)) {
            return collisionDetector.GetCollider(CollisionPosition2D.LEFT);
        }
        return null;
    }
    
    bool IsTouchingAMovingPlatform(CollisionPosition2D direction) {
        CollisionInfo2D collision = collisionDetector.GetCollisionInfo(direction);
        return collision.HasColliderLayer(ELayer.MOVING_PLATFORM) && collisionDetector.HasCollision(direction);
    }
}
