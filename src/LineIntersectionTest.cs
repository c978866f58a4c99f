/*
 * In the editor, draws the segment for each pair of assigned transforms with Debug.DrawLine. When
 * all four are set, it also computes their intersection through Vector2Util, and testIsOnLine
 * picks the overload that reports whether the segments meet.
 */
using UnityEngine;

#pragma warning disable 0414

public class LineIntersectionTest : MonoBehaviour {
  public Transform v1p1;
  public Transform v1p2;

  public Transform v2p1;
  public Transform v2p2;

  public bool testIsOnLine;

  public Color color1 = Color.magenta;
  public Color color2 = Color.magenta;

  // Use this for initialization
  void Start() {

  }

  // Update is called once per frame
  void Update() {

  }

  void OnDrawGizmos() {
    if (v1p1 != null && v1p2 != null)
      Debug.DrawLine(v1p1.position, v1p2.position, color1);

    if (v2p1 != null && v2p2 != null)
      Debug.DrawLine(v2p1.position, v2p2.position, color2);

    if (v1p1 != null && v1p2 != null && v2p1 != null && v2p2 != null) {
      Vector2 result = Vector2.zero;
      bool doIntersect = true;

      // Positions convert to Vector2, dropping z; only this branch sets doIntersect, otherwise it
      // stays true.
      if (testIsOnLine)
        result = Vector2Util.FindIntersectionPoint(v1p1.position, v1p2.position, v2p1.position, v2p2.position, out doIntersect);
      else
        result = Vector2Util.FindIntersectionPoint(v1p1.position, v1p2.position, v2p1.position, v2p2.position);

      if (doIntersect) {
      }
    }
  }
}
