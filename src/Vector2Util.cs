using UnityEngine;

/**
 * Contains utils functions for Vector2
 */
public class Vector2Util {
  /// <summary>
  /// Find the intersection point between two lines (does not check if they SEGMENTS intersect!)
  /// </summary>
  /// <returns>The intersection point.</returns>
  /// <param name="fromV1">Vector v1 from point.</param>
  /// <param name="toV1">Vector v1 to point.</param>
  /// <param name="fromV2">Vector v2 from point.</param>
  /// <param name="toV2">Vector v2 to point.</param>
  /// <param name="doIntersect">Set to true if the segments do intersect and the result is valid, false otherwise.</param>
  public static Vector2 FindIntersectionPoint(Vector2 fromV1, Vector2 toV1, Vector2 fromV2, Vector2 toV2, out bool doIntersect) {
    // The point lies on both segments when it is within each segment's bounding box, with EPSILON
    // tolerance at the edges.
    Vector2 result = FindIntersectionPoint(fromV1, toV1, fromV2, toV2);

    float d = ((toV1.y - fromV1.y) * (fromV2.x - toV2.x)) - ((toV2.y - fromV2.y) * (fromV1.x - toV1.x));

    doIntersect = d != 0
      && FloatUtil.ASoE(Mathf.Min(fromV1.x, toV1.x), result.x) && FloatUtil.ASoE(result.x, Mathf.Max(fromV1.x, toV1.x))
      && FloatUtil.ASoE(Mathf.Min(fromV1.y, toV1.y), result.y) && FloatUtil.ASoE(result.y, Mathf.Max(fromV1.y, toV1.y))
      && FloatUtil.ASoE(Mathf.Min(fromV2.x, toV2.x), result.x) && FloatUtil.ASoE(result.x, Mathf.Max(fromV2.x, toV2.x))
      && FloatUtil.ASoE(Mathf.Min(fromV2.y, toV2.y), result.y) && FloatUtil.ASoE(result.y, Mathf.Max(fromV2.y, toV2.y));

    return result;
  }

  /// <summary>
  /// Finds the intersection point between lines. This does not verify that the segments intersect!
  /// </summary>
  /// <returns>The intersection point.</returns>
  /// <param name="fromV1">Vector v1 from point.</param>
  /// <param name="toV1">Vector v1 to point.</param>
  /// <param name="fromV2">Vector v2 from point.</param>
  /// <param name="toV2">Vector v2 to point.</param>
  public static Vector2 FindIntersectionPoint(Vector2 fromV1, Vector2 toV1, Vector2 fromV2, Vector2 toV2) {
    //convert all points to lines
    float a1 = toV1.y - fromV1.y;
    // Each line is written as a·x + b·y = c; from (0,0) to (2,2) gives a = 2, b = -2, c = 0.
    float b1 = fromV1.x - toV1.x;
    float c1 = (a1 * fromV1.x) + (b1 * fromV1.y);

    float a2 = toV2.y - fromV2.y;
    float b2 = fromV2.x - toV2.x;
    float c2 = (a2 * fromV2.x) + (b2 * fromV2.y);


    // d is the determinant; zero means parallel or coincident lines.
    float d = (a1 * b2) - (a2 * b1);

    // The lines are parallel.
    if (d == 0)
      return Vector2.zero;

    // Cramer's rule: lines y = x and x + y = 2 meet at (1,1).
    return new Vector2(
      ((b2*c1)-(b1*c2))/d,
      ((a1*c2)-(a2*c1))/d
    );
  }

  /// <summary>
  /// Approximatly compares two vectors
  /// </summary>
  public static bool Approximatly(Vector2 p1, Vector2 p2) {
    return(FloatUtil.Approximately (p1.x, p2.x) && FloatUtil.Approximately (p1.y, p2.y));
  }
}
