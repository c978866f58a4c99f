/*
 * Each frame places a transform on a Bezier path at the fraction ratio of the path's length. For
 * example, ratio 0.5 on a path of length 10 puts it at length 5. Missing references fall back to
 * this object's own components in Start.
 */
using UnityEngine;

public class MoveTransformOnBezier : MonoBehaviour
{
    [Range(0, 1)]
    public float ratio;

    public BezierPath2D path;
    public Transform trans;

    private void Start()
    {
        if (trans == null)
        {
            trans = GetComponent<Transform>();
        }
        if (path == null)
        {
            path = GetComponent<BezierPath2D>();
        }
    }

    private void Update()
    {
        float length = ratio * path.Length;
        trans.position = path.GetPositionAtLength(length);
    }
}
