/*
 * Declares a delegate type that takes four floats and returns a float.
 */
using UnityEngine;

public delegate float EasingDelegate(float t, float b, float c, float d);
