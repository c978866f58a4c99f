/*
 * Integer counterpart of MinMax, with the same ordering rules in its constructor and getters.
 */
using UnityEngine;
using System;

[Serializable]
public struct MinMaxInt
{
    [SerializeField]
    private int minimum;
    [SerializeField]
    private int maximum;

    public MinMaxInt(int a, int b)
    {
        minimum = Mathf.Min(a, b);
        maximum = Mathf.Max(a, b);
    }

    public int min
    {
        get { return Mathf.Min(minimum, maximum); }
        set { minimum = value; }
    }
    public int max
    {
        get { return Mathf.Max(minimum, maximum); }
        set { maximum = value; }
    }

    public int random 
    {
        get
        {
            int min = this.min;
            int max = this.max;
            // The integer Random.Range excludes its upper bound, so max + 1 makes the draw
            // inclusive; a range of 2..4 yields 2, 3 or 4.
            return (min == max) ? min : UnityEngine.Random.Range(min, max + 1);
        }
    }
}
