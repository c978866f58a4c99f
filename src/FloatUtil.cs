using UnityEngine;

/// <summary>
/// Class containing util methods for floats
/// </summary>
public static class FloatUtil {
  /// <summary>
  /// The float comparison tolerance.
  /// </summary>
  public const float EPSILON = 0.0001f;

  /// <summary>
  /// Is a greater or approximately equal to b
  /// </summary>
  public static bool ABoE(float a, float b) {
    // Approximately is checked first so values within EPSILON count as equal even when a is just
    // below b.
    return Approximately(a, b) || a > b;
  }

  /// <summary>
  /// Is a lesser or approximately equal to b
  /// </summary>
  public static bool ASoE(float a, float b) {
    return Approximately(a, b) || a < b;
  }

  /// <summary>
  /// Checks if a is approx. equal to b.
  /// </summary>
  /// <returns><c>true</c>, if a is approx. equal to b, <c>false</c> otherwise.</returns>
  /// <param name="a">The definition to compare.</param>
  /// <param name="b">The one to compare to.</param>
  public static bool Approximately(float a, float b) {
    // Fixed absolute tolerance of 0.0001, independent of the magnitudes compared.
    return Mathf.Abs(a - b) < EPSILON;
  }
}
