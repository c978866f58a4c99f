using System;
using UnityEngine;

/// <summary>
/// This class is mainly a bezier node a bezier, it contains informations about one node.
/// A bezier is composed by multiple bezier nodes, so they must know the parent transform to operate.
/// </summary>
[System.Serializable]
public class BezierNode2D
{
	public System.Action onValueChange;

    /// The object from wich I take reference for points, etc, because I use localPositions to get world position
    [SerializeField]
    private Transform parent;
    [SerializeField]
    private Vector2 currentPoint;
    /// X and Y : two tangeants used by the curve
    [SerializeField]
    private Vector2 currentHandle1;
    [SerializeField]
    private Vector2 currentHandle2;

    public BezierNode2D (BezierNode2D toCopy, Transform theParent)
    {
        parent = theParent;
        point = toCopy.point;
        handle1 = toCopy.handle1;
        handle2 = toCopy.handle2;
    }

    public BezierNode2D (Vector2 nodePoint, Vector2 nodeHandle1, Vector2 nodeHandle2, Transform theParent)
    {
        parent = theParent;
        point = nodePoint;
        handle1 = nodeHandle1;
        handle2 = nodeHandle2;
    }

	/// <summary>
	/// Moving the point drags both handles by the same amount so the curve shape around it holds.
	/// </summary>
	public Vector2 localPoint
	{
		get { return currentPoint; }
		set
		{
			if (value != currentPoint)
			{
				Vector2 dist = value - currentPoint;
				localHandle1 += dist;
				localHandle2 += dist;
				currentPoint = value;

				if (onValueChange != null)
				{
					onValueChange();
				}
			}
		}
	}
    /// <summary>
    /// World-space values are the local ones offset by parent position only; parent rotation and
    /// scale are ignored.
    /// </summary>
    public Vector2 point
    {
		get { return currentPoint + parent.position.ToVector2(); }
        set {
			// onValueChange can fire twice here, once from localPoint and again below; listeners
			// must tolerate repeat calls.
			localPoint = -parent.position.ToVector2() + value;

            if (onValueChange != null)
            {
               onValueChange();
            }
		}
    }

    public Vector2 localHandle1
    {
        get { return currentHandle1; }
        set
        {
            if (value != currentHandle1)
            {
                currentHandle1 = value;
                
                if (onValueChange != null)
                {
                    onValueChange();
                }
            }
        }
    }
    public Vector2 handle1
    {
		get { return currentHandle1 + parent.position.ToVector2(); }
        set {
			// Fires even when the handle did not change, unlike localHandle1.
			localHandle1 = -parent.position.ToVector2() + value;

            if (onValueChange != null)
            {
                onValueChange();
            }
		}
    }
    
    public Vector2 localHandle2
    {
        get { return currentHandle2; }
        set
        {
            if (value != currentHandle2)
            {
                currentHandle2 = value;
                if (onValueChange != null)
                {
                    onValueChange();
                }
            }
        }
    }
    public Vector2 handle2
    {
		get { return currentHandle2 + parent.position.ToVector2(); }
        set {
			localHandle2 = -parent.position.ToVector2() + value;

            if (onValueChange != null)
            {
                onValueChange();
            }
		}
    }

    /// Operator +
    public static BezierNode2D operator + (BezierNode2D b, Vector2 v)
    {
        // The point field is moved directly so that the handles, moved below, shift only once
        // by v.
        b.currentPoint += v;
        b.handle1 += v;
        b.handle2 += v;
        return b;
    }
}
