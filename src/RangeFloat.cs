/*
 * Serializable pair of float min and max values, stored exactly as given.
 */
using UnityEngine;

[System.SerializableAttribute]
public struct RangeFloat {
  public float min;
  public float max;

  public RangeFloat(float min, float max) {
    this.min = min;
    this.max = max;
  }
}
