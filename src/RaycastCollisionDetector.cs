/*
 * Casts a row of parallel rays from this object and keeps every hit except its own collider.
 * DidHitWall then reports whether any hit surface is roughly vertical. Start must run first
 * because it creates the hits list.
 */
using System.Collections.Generic;
using UnityEngine;

public class RaycastCollisionDetector : MonoBehaviour {

    public string littleName;

    public int nbRaycast = 2;

    public Vector2 castDirection = Vector2.right;
    public Vector2 castDistance = -Vector2.up;
    public Vector2 transformOffset = Vector2.zero;
    public bool drawCasts = false;

    [HideInInspector]
    public List<RaycastHit2D> hits;

    private Collider2D col2D;

    void Start() {
        col2D = GetComponent<Collider2D>();
        hits = new List<RaycastHit2D>();
    }

    public void LaunchCast() {
        hits.Clear();

        for (int i = 0; i < nbRaycast; i++) {
            // Each ray starts one castDistance step further along. With nbRaycast 2 and
            // castDistance (0,-1), the origins are pos+offset and pos+offset-(0,1). Each ray's
            // length is castDirection.magnitude.
            Vector2 origin = transform.position.ToVector2() + castDistance * i + transformOffset;
            // This local array hides the field; AddToList writes into the field.
            RaycastHit2D[] hits = Physics2D.RaycastAll(origin, castDirection, castDirection.magnitude);
            AddToList(hits);
        }
    }

    private void AddToList(RaycastHit2D[] hitsArray) {
        foreach (RaycastHit2D hit in hitsArray) {
            if (hit.collider != col2D) {
                this.hits.Add(hit);
            }
        }
    }

    public bool DidHitWall() {
        foreach (RaycastHit2D hit in hits) {
            float hitAngle = Vector2.Angle(Vector2.up, hit.normal);
            // A normal 85 to 95 degrees away from up, exclusive at both ends, counts as a wall.
            if (hitAngle > 85 && hitAngle < 95) {
                return true;
            }
        }
        return false;
    }
}
