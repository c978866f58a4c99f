/*
 * Serializable link to a neighbouring map level container, giving the offset from a position to
 * it.
 */
using UnityEngine;

[System.Serializable]
public class MapNavigationData {
    public MapLevelContainerUI target;

    public MapNavigationData() {
        target = null;
    }

    public MapNavigationData(MapLevelContainerUI obj) {
        target = obj;
    }

    public Vector2 GetDir(Vector2 pos) {
        if (target != null) {
            return target.transform.position.ToVector2() - pos;
        }
        // With no target the result is zero, which normalizes to zero.
        return Vector2.zero;
    }

    public Vector2 GetDirNormalized(Vector2 pos) {
        return GetDir(pos).normalized;
    }
}
