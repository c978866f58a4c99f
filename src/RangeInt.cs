/*
 * Serializable pair of int min and max values, stored exactly as given.
 */
using UnityEngine;

[System.SerializableAttribute]
public struct RangeInt {
  public int min;
  public int max;

  public RangeInt(int min, int max) {
    this.min = min;
    this.max = max;
  }
}
