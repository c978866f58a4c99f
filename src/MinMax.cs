/*
 * Stores a serializable float range whose getters report the smaller stored value as min and the
 * larger as max, even after setters store them out of order.
 */
using UnityEngine;
using System;

[Serializable]
public struct MinMax 
{
    [SerializeField]
    private float minimum;
    [SerializeField]
    private float maximum;

    public MinMax(float a, float b)
    {
        minimum = Mathf.Min(a, b);
        maximum = Mathf.Max(a, b);
    }

    public float min
    {
        get { return Mathf.Min(minimum, maximum); }
        set { minimum = value; }
    }
    public float max
    {
        get { return Mathf.Max(minimum, maximum); }
        set { maximum = value; }
    }

    public float random
    {
        get { return UnityEngine.Random.Range(min, max); }
    }
}
