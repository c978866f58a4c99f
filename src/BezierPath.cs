/*
 * Holds an ordered list of nodes that form a chain of cubic Bezier curves, one per pair of
 * consecutive nodes, plus a closing curve back to the first node when isClosed is set. Each curve
 * is sampled into `segments` straight pieces, and the sample points, piece lengths, per-curve
 * lengths, total length and bounds are cached lazily. Distance queries (GetPositionAtLength,
 * FindLengthForPosition) walk those cached pieces, while the axis and line queries solve the cubic
 * exactly through SolveCubicEquation and share the `roots` scratch list. Adding or removing nodes,
 * a node's onValueChange, a moved transform or a changed segment count all call InvalidateCache,
 * so the next property read rebuilds the caches.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/* 2D Bezier Path class
 * 
 * Usage:
 * 1. Create new empty object, add BezierPath2D and set it anywhere you want
 * 2. Hit play and edit as usual
 * 3. Hit stop and copy your BezierPath2D object and paste inside object where you want to follow it
 * 4. Call GetPositionAtLength() from Update() and enjoy!
 */
[ExecuteInEditMode]
public class BezierPath2D : MonoBehaviour, IEnumerable<BezierNode2D>
{
    public Color lineColor = Color.magenta;

    /// <summary>
    /// Number of straight pieces each curve is sampled into, with step 1/segments. Positions,
    /// SegmentsLengths and DrawSegmentsForNodes all depend on it, so Update clears the caches when
    /// it changes.
    /// </summary>
    [Range(1, 100)]
    public int segments = 16;

    /// <summary>
    /// When true, GetNodeAt and nodesCount treat nodes[0] as one extra node after the last one,
    /// which adds a closing curve, and GetPositionAtLength wraps lengths instead of clamping them.
    /// </summary>
    public bool isClosed;

    /// <summary>
    /// Node list in path order; consecutive entries bound one curve, using the first node's handle1
    /// and the second node's handle2 as inner control points.
    /// </summary>
    [HideInInspector]
    public List<BezierNode2D> nodes;
    /// <summary>
    /// One entry per curve holding the sum of its piece lengths; null means stale.
    /// </summary>
    [SerializeField, HideInInspector]
    private List<float> nodesCachedLengths;
    /// <summary>
    /// For each curve, `segments` chord lengths between successive samples, ending at t = 1; null
    /// means stale.
    /// </summary>
    [SerializeField, HideInInspector]
    private List<List<float>> segmentsCachedLengths;
    /// <summary>
    /// For each curve, samples at t = 0, step, ..., 1 - step; only the last curve also gets its end
    /// point, so consecutive lists join into one polyline.
    /// </summary>
    [SerializeField, HideInInspector]
    private List<List<Vector2>> cachedPositions;
    /// <summary>
    /// Box around the node points; Bounds rebuilds it whenever IsZeroSize reports true.
    /// </summary>
    [SerializeField, HideInInspector]
    private LightFallRect cachedBounds;
    /// <summary>
    /// A negative value marks the total length as not computed.
    /// </summary>
    [SerializeField, HideInInspector]
    private float cachedTotalLength = -1;

    /// <summary>
    /// Values seen on the previous Update and FixedUpdate, used to detect changes that need a cache
    /// reset.
    /// </summary>
    private int previousSegments;
    private Vector3 previousPosition;

    /// <summary>
    /// Shared scratch list for cubic roots; SolveCubicBezier returns this same instance, so its
    /// contents are overwritten by the next solve and must be used first.
    /// </summary>
    private List<float> roots;

    /// <summary>
    /// Only nodes with no onValueChange handler at all are subscribed, so enabling again does not
    /// add InvalidateCache a second time.
    /// </summary>
    private void OnEnable()
    {
        if (nodes == null)
        {
            Reset();
        }

        foreach(BezierNode2D node in this)
        {
            if (node.onValueChange == null)
            {
                node.onValueChange += InvalidateCache;
            }
        }

        // The root solvers need this list, so they can only run after OnEnable.
        roots = new List<float>(3);
    }

    /* Create new default path
     */
    public void Reset()
    {
        // Clears the caches first, because the node list is about to be replaced.
        InvalidateCache();

        nodes = new List<BezierNode2D>();

        isClosed = false;

        Vector2 pos = transform.position.ToVector2();
        BezierNode2D node1 = new BezierNode2D(pos, pos + Vector2.up, pos - Vector2.up, transform); 		// left to right
        BezierNode2D node2 = new BezierNode2D(node1, transform) + Vector2.right; 		// -> 1 unit to the right

        nodes.Add(node1);
        nodes.Add(node2);

        node1.onValueChange += InvalidateCache;
        node2.onValueChange += InvalidateCache;
    }

    public void AddNode()
    {
        // Needs at least one node; on an empty list this index is -1.
        BezierNode2D refNode = nodes[nodes.Count - 1]; // add based on last node
        AddNode(refNode.point + Vector2.right);
    }

    /* Ads new node in given position
     * Handle1 and handle2 are calculated based on position -/+ (1 unit up)
     */
    public void AddNode(Vector2 position)
    {
        AddNode(position, position + Vector2.up, position - Vector2.up);
    }

    public void AddNode(Vector2 position, Vector2 handle1, Vector2 handle2)
    {
        // The subscription makes later edits to this node clear the caches, and the explicit
        // InvalidateCache accounts for the change in curve count.
        BezierNode2D node = new BezierNode2D(position, handle1, handle2, transform);
        node.onValueChange += InvalidateCache;
        nodes.Add(node);
        InvalidateCache();
    }

    public void AddNodeAfter(BezierNode2D node)
    {
        // A node that is not in the list is ignored; if it occurs twice, the new node goes after
        // its first occurrence.
        int index = nodes.IndexOf(node);
        if (index == -1)
        {
            return;
        }

        Vector2 pos = node.point + Vector2.right;

        BezierNode2D newNode = new BezierNode2D(pos, pos + Vector2.up, pos - Vector2.up, transform); 		// -> 1 unit to the right
        newNode.onValueChange += InvalidateCache;

        nodes.Insert(index + 1, newNode);

        InvalidateCache();
    }

    public void RemoveNode(BezierNode2D node)
    {
        // Unsubscribes and clears the caches even when the node is not in the list.
        node.onValueChange -= InvalidateCache;
        if (nodes.Contains(node))
        {
            nodes.Remove(node);
        }

        InvalidateCache();
    }

    /* Returns distance moved on bezier path for a point
     * which is nearest to the given position.
     */
    public float FindLengthForPosition(Vector2 position)
    {
        // Walks the sampled polyline piece by piece, projects the position onto each piece's line
        // and keeps the nearest projection. The result is the arc length before that piece plus
        // the distance from the piece start to the projection, or -1 when no projection qualified.
        Vector2 closestProjection = Vector2.zero;
        float smallestLength = float.MaxValue;
        float distance = -1;
        float currentDistance = 0;

        Vector2 p1 = Vector2.zero;
        // Seeding p2 with the first sample lets the first loop step form the piece from sample 0
        // to sample 1.
        Vector2 p2 = Positions[0][0];

        int lengthNodeIndex = 0;
        int lengthSegmentIndex = 0;

        // The closure captures p1, p2, currentDistance and both indices, so each call sees their
        // values at that moment.
        System.Action Evaluate = () =>
        {
            Vector2 projection = Vector2Extension.ProjectPointOnLine(position, p1, p2);
            // A projection that lands exactly on a piece end is skipped.
            if (projection != p1 && projection != p2)
            {
                float len = Vector2.Distance(projection, position);
                if (len < smallestLength)
                {
                    smallestLength = len;
                    closestProjection = projection;

                    // what was length before this segment (easy, already in currentDistance)
                    // + length to go from p1 to medium
                    float tmpDistance = currentDistance - SegmentsLengths[lengthNodeIndex][lengthSegmentIndex];
                    float restToGo = Vector2.Distance(p1, projection);

                    distance = tmpDistance + restToGo;
                }
            }
        };

        for (int j = 0; j < Positions.Count; ++j)
        {
            List<Vector2> curves = Positions[j];
            // Curve 0 starts at index 1 because its sample 0 is already in p2. Later curves start
            // at 0, so their first piece runs from the previous curve's last sample to this
            // curve's first one.
            int start = j == 0 ? 1 : 0;
            for (int i = start; i < curves.Count; ++i)
            {
                p1 = p2;
                p2 = curves[i];

                // The piece's own length is added before Evaluate, which is why Evaluate subtracts
                // it back to get the length at the piece start.
                currentDistance += SegmentsLengths[lengthNodeIndex][lengthSegmentIndex];


                Evaluate();

                // update counters
                ++lengthSegmentIndex;
                // Each curve has `segments` piece lengths. With segments = 16 and two nodes, 16
                // pieces are walked over 17 positions, and the indices move to the next curve
                // after every 16 pieces.
                if (lengthSegmentIndex >= SegmentsLengths[lengthNodeIndex].Count)
                {
                    lengthSegmentIndex = 0;
                    lengthNodeIndex++;
                }
            }
        }

        return distance;
    }

    public Vector2 GetPositionAtTime(float time)
    {
        // Time is a fraction of the total arc length, so 0.5 means about halfway along the
        // polyline, not the curve parameter t = 0.5.
        return GetPositionAtLength(Length * time);
    }

    /* Main method in this class - returns position for given length
     * it's easy if lenth is lower that length between first 2 nodes
     * otherwise it "walks" between nodes
     * so if we have for example 200 units and 5 node path we need to:
     * if length < (Lengths[0] + Lengths[1]) - position is between 1st and 2nd node
     * if length < (Lengths[0] + Lengths[1] + Lengths[2]) - position is between 2nd and 3rd node
     * and so on
     */
    public Vector2 GetPositionAtLength(float length)
    {
        if (!isClosed)
        {
            // Open paths clamp: any length at or beyond the end returns the last node's point, and
            // any length at or below 0 returns the first node's point.
            if (length >= Length)
            {
                return CalculatePositionAtTime(1, GetNodeAt(nodesCount-2), GetNodeAt(nodesCount-1));
            }

            if (length <= 0)
            {
                return CalculatePositionAtTime(0, GetNodeAt(0), GetNodeAt(1));
            }
        }
        else
        {
            // Closed paths wrap. With Length 10, a length of 23 becomes 3, and -3 becomes 10 + (-3
            // % 10) = 7, because C# % keeps the dividend's sign.
            if (length >= 0)
            {
                length %= Length;
            }
            else
            {
                length = Length + (length % Length);
            }
        }

        float tempLength = 0;
        int lengthsIndex = 0;
        bool found = false;

        // Finds the first curve whose cumulative end exceeds the length; tempLength is then backed
        // off to that curve's start.
        for (; lengthsIndex < Lengths.Count; ++lengthsIndex)
        {
            tempLength += Lengths[lengthsIndex];
            if (tempLength > length)
            {
                tempLength -= Lengths[lengthsIndex];
                found = true;
                break;
            }
        }

        // Reached when the length is not below the summed curve lengths.
        if (!found)
        {
            return Vector2.zero;
        }

        // This local shadows the `segments` field and holds the chosen curve's piece lengths.
        List<float> segments = SegmentsLengths[lengthsIndex];

        int index = 0;

        float internalLength = 0;
        for (; index < segments.Count; ++index)
        {
            internalLength += segments[index];
            if (tempLength + internalLength > length)
            {
                internalLength -= segments[index];
                break;
            }
        }
        float missingLength = length - (tempLength + internalLength);

        Vector2 position1 = Positions[lengthsIndex][index];
        // The piece end is the next sample in the same curve or, past its last sample, the first
        // sample of the next curve; the last curve's extra end point covers its final piece.
        Vector2 position2 = index + 1 < Positions[lengthsIndex].Count ? Positions[lengthsIndex][index + 1] : Positions[lengthsIndex + 1][0];
        // Linear interpolation along the chord. For example, with a piece length of 2 and
        // missingLength 0.5, the result lies a quarter of the way from position1 to position2.
        Vector2 position = position1 + (position2 - position1) * (missingLength / SegmentsLengths[lengthsIndex][index]);

        return position;
    }

    /// <summary>
    /// Resets every cache to its stale marker; each property rebuilds on its next read, so calling
    /// this often costs only the later rebuild.
    /// </summary>
    public void InvalidateCache()
    {
        cachedTotalLength = -1;
        nodesCachedLengths = null;
        segmentsCachedLengths = null;
        cachedPositions = null;
        cachedBounds = new LightFallRect();
    }

    public List<List<Vector2>> Positions
    {
        get
        {
            if (cachedPositions == null)
            {
                cachedPositions = new List<List<Vector2>>();

                // t accumulates step by addition, so sample times can drift slightly from exact
                // multiples of 1/segments.
                float step = 1.0f / segments;

                BezierNode2D prev = GetNodeAt(0);
                BezierNode2D cur = GetNodeAt(1);

                // j is the index of the node after cur; GetNodeAt returns null past the end, and
                // that ends the loop.
                for (int j = 2; cur != null; j++)
                {
                    List<Vector2> positions = new List<Vector2>();

                    float t = 0;
                    for (int i = 0; i < segments; ++i)
                    {
                        positions.Add(CalculatePositionAtTime(t, prev, cur));
                        t += step;
                    }

                    cachedPositions.Add(positions);

                    prev = cur;
                    cur = (j < nodesCount) ? GetNodeAt(j) : null;
                }

                // Needs at least two nodes, otherwise no list exists here. On a closed path the
                // appended point is nodes[0], which closes the polyline.
                cachedPositions[cachedPositions.Count - 1].Add(GetNodeAt(nodesCount - 1).point);
            }

            return cachedPositions;
        }
    }

    public List<List<float>> SegmentsLengths
    {
        get
        {
            if (segmentsCachedLengths == null)
            {
                segmentsCachedLengths = new List<List<float>>();

                float step = 1.0f / segments;

                BezierNode2D prev = GetNodeAt(0);
                BezierNode2D cur = GetNodeAt(1);

                // prevPos carries over between curves, so each curve's first chord starts at the
                // previous curve's t = 1 point. With segments = 4, chords end at t = 0.25, 0.5,
                // 0.75 and 1.
                Vector2 prevPos = CalculatePositionAtTime(0, prev, cur);
                Vector2 newPos = Vector2.zero;

                for (int j = 2; cur != null; j++)
                {
                    List<float> lengths = new List<float>();

                    float t = 0;
                    for (int i = 0; i < segments; ++i)
                    {
                        t += step;
                        newPos = CalculatePositionAtTime(t, prev, cur);
                        lengths.Add(Vector2.Distance(prevPos, newPos));

                        prevPos = newPos;
                    }

                    segmentsCachedLengths.Add(lengths);

                    prev = cur;
                    cur = (j < nodesCount) ? GetNodeAt(j) : null;
                }
            }

            return segmentsCachedLengths;
        }
    }

    public List<float> Lengths
    {
        get
        {
            // Built from SegmentsLengths, so both caches must be cleared together.
            if(nodesCachedLengths == null)
            {
                nodesCachedLengths = new List<float>();
                foreach(List<float> segment in SegmentsLengths)
                {
                    float fullLength = 0;
                    foreach(float length in segment)
                    {
                        fullLength += length;
                    }
                    nodesCachedLengths.Add(fullLength);
                }
            }
            return nodesCachedLengths;
        }
    }

    public float Length
    {
        get
        {
            if (cachedTotalLength < 0)
            {
                cachedTotalLength = 0;
                foreach (float length in Lengths)
                {
                    cachedTotalLength += length;
                }
            }
            return cachedTotalLength;
        }
    }

    /// <summary>
    /// Box around the node points only, not the handles or curve samples. Any side below about 0.05
    /// gets its shortfall passed to Grow; for example, a width of 0.02 gives 0.03.
    /// </summary>
    public LightFallRect Bounds
    {
        get
        {
            if(cachedBounds.IsZeroSize() && nodes != null && nodesCount > 0)
            {
                cachedBounds = new LightFallRect(nodes[0].point, Vector2.zero);
                for(int i = 1; i < nodesCount; ++i)
                {
                    cachedBounds.Encapsulate(GetNodeAt(i).point);
                }
                cachedBounds.Grow(
                    !LightfallUtilities.IsApproxOrMore(cachedBounds.width, 0.05f) ? 0.05f - cachedBounds.width : 0,
                    !LightfallUtilities.IsApproxOrMore(cachedBounds.height, 0.05f) ? 0.05f - cachedBounds.height : 0
                );
            }
            return cachedBounds;
        }
    }

    /// <summary>
    /// The plain overloads return a new list, the ref overloads clear the given list and then fill
    /// it, and the Additive overloads append to it.
    /// </summary>
    public List<Vector2> GetPointsForX(float xPosition)
    {
        return GetProjectionOnBezier(xPosition, true);
    }

    public List<Vector2> GetPointsForY(float yPosition)
    {
        return GetProjectionOnBezier(yPosition, false);
    }

    public void GetPointsForX(float xPosition, ref List<Vector2> points)
    {
        GetProjectionOnBezier(xPosition, true, ref points);
    }

    public void GetPointsForY(float yPosition, ref List<Vector2> points)
    {
        GetProjectionOnBezier(yPosition, false, ref points);
    }

    public void GetAdditivePointsForX(float xPosition, ref List<Vector2> points)
    {
        GetProjectionOnBezier_Additive(xPosition, true, ref points);
    }

    public void GetAdditivePointsForY(float yPosition, ref List<Vector2> points)
    {
        GetProjectionOnBezier_Additive(yPosition, false, ref points);
    }

    private List<Vector2> GetProjectionOnBezier(float position, bool isX)
    {
        List<Vector2> result = new List<Vector2>();
        GetProjectionOnBezier_Additive(position, isX, ref result);
        return result;
    }

    private void GetProjectionOnBezier(float position, bool isX, ref List<Vector2> points)
    {
        if (points != null)
        {
            points.Clear();
        }
        GetProjectionOnBezier_Additive(position, isX, ref points);
    }

    /// <summary>
    /// For each curve, solves where its x or y coordinate equals the given value and keeps the
    /// roots in [0, 1]. A curve can cross several times, and a crossing exactly at a shared node
    /// can be found on both neighbouring curves.
    /// </summary>
    private void GetProjectionOnBezier_Additive(float position, bool isX, ref List<Vector2> points)
    {
        // Through ref, the caller's variable receives the list created for a null input.
        if (points == null)
        {
            points = new List<Vector2>();
        }

        BezierNode2D prev = GetNodeAt(0);
        BezierNode2D cur = GetNodeAt(1);

        for (int j = 2; cur != null; j++)
        {
            List<float> solution;

            if (isX)
            {
                solution = SolveCubicBezier(
                    prev.point.x,
                    prev.handle1.x,
                    cur.point.x,
                    cur.handle2.x,
                    position
                );
            }
            else
            {
                solution = SolveCubicBezier(
                    prev.point.y,
                    prev.handle1.y,
                    cur.point.y,
                    cur.handle2.y,
                    position
                );
            }

            foreach (float sol in solution)
            {
                if (sol >= 0 && sol <= 1)
                {
                    points.Add(CalculatePositionAtTime(sol, prev, cur));
                }
            }

            prev = cur;
            cur = (j < nodesCount) ? GetNodeAt(j) : null;
        }
    }

    /* Solves cubic Bezier equation for point of projection on one of axis
     * by taking "n0" and "n1" - node's point positions
     * "h0" and "h1" - nodes handle position and
     * "p" - position of already-known axis of projection
     *
     * Instead of taking "y" as constant it can be "x" as well
     */
    private List<float> SolveCubicBezier(float node1, float handle1, float node2, float handle2, float position)
    {
        // Shifting every control value by the target value turns 'coordinate equals position' into
        // 'cubic equals zero'.
        node1 -= position;
        handle1 -= position;
        handle2 -= position;
        node2 -= position;

        roots.Clear();

        // Bernstein to power-basis coefficients with control values node1, handle1, handle2,
        // node2. For example, values 0, 1, 2, 3 at position 1.5 shift to -1.5, -0.5, 0.5, 1.5,
        // which gives a = b = 0, c = 3 and d = -1.5, so the single root is t = 0.5.
        SolveCubicEquation(roots, node2 - 3 * handle2 + 3 * handle1 - node1, 3 * handle2 - 6 * handle1 + 3 * node1, 3 * handle1 - 3 * node1, node1);
        return roots;
    }

    /* Returns position on the curve between node1 and node2
     * for given time [0-1]:
     * CalculatePositionAtTime(0, node1, node2) == node1.position
     * CalculatePositionAtTime(1, node1, node2) == node2.position
     */
    private Vector2 CalculatePositionAtTime(float time, BezierNode2D node1, BezierNode2D node2)
    {
        // t is clamped to [0, 1]. The weights are the cubic Bernstein terms, for example 0.125,
        // 0.375, 0.375 and 0.125 at t = 0.5, and node1.handle1 acts as the outgoing handle while
        // node2.handle2 acts as the incoming one.
        time = time < 0 ? 0 : time;
        time = time > 1 ? 1 : time;

        float it = 1 - time;
        float itSqr = it * it;
        float tSqr = time * time;

        float itCubeSqr = itSqr * it; // Cube{it}
        float tCube = tSqr * time;

        Vector2 ret = itCubeSqr * node1.point;
            ret += 3 * itSqr * time * node1.handle1;
            ret += 3 * it * tSqr * node2.handle2;
            ret += tCube * node2.point;

        return ret;
    }

    /* Just a math stuff, that solves cubic equation - for points of projection on one axis.
     */
    private void SolveCubicEquation(List<float> solution, float a, float b, float c, float d)
    {
        // A zero leading coefficient, e.g. a segment that is quadratic or straight in this axis,
        // is solved as a quadratic or linear equation instead.
        if (a == 0)
        {
            // When b is also zero the equation is linear, and when c is also zero no root is
            // added.
            if (b == 0)
            {
                if (c != 0)
                {
                    solution.Add(-d / c);
                }
                return;
            }
            // A negative discriminant adds no roots; a zero discriminant adds the double root
            // twice.
            float disc = c * c - 4 * b * d;
            if (disc >= 0)
            {
                solution.Add((-c + Mathf.Sqrt(disc)) / (2 * b));
                solution.Add((-c - Mathf.Sqrt(disc)) / (2 * b));
            }
            return;
        }

        // Normalises to a monic cubic.
        b /= a;
        c /= a;
        d /= a;

        // Substituting t = y - b/3 gives the depressed cubic y³ + py + q = 0, so every root below
        // is shifted back by -b/3.
        float p = (3 * c - b * b) / 3;
        float q = (2 * b * b * b - 9 * b * c + 27 * d) / 27;

        if (p == 0)
        {
            // SmartPow keeps the sign because Mathf.Pow of a negative base with a fractional
            // exponent returns NaN.
            float y = SmartPow(-q, 1.0f / 3);
            solution.Add(y - b / 3);
            return;
        }

        if (q == 0)
        {
            // With q = 0, y(y² + p) = 0, so y = 0 always, plus ±√(-p) when p < 0.
            solution.Add(-b / 3);
            if (p < 0)
            {
                solution.Add(Mathf.Sqrt(-p) - b / 3);
                solution.Add(-Mathf.Sqrt(-p) - b / 3);
            }
            return;
        }

        float discriminant = Mathf.Pow(q / 2, 2) + Mathf.Pow(p / 3, 3);

        if (discriminant == 0)
        {
            solution.Add(SmartPow(q / 2, 1.0f / 3) - b / 3);
            return;
        }

        // A positive discriminant means one real root, given by Cardano's formula.
        if (discriminant > 0)
        {
            solution.Add(SmartPow(-(q / 2) + Mathf.Sqrt(discriminant), 1.0f / 3) - SmartPow(q / 2 + Mathf.Sqrt(discriminant), 1.0f / 3) - b / 3);
            return;
        }

        // Negative discriminant: three real roots in trigonometric form. Here p < 0, so radius is
        // positive and amplitude equals 2√(-p/3); the roots are the cosines of angle/3 shifted by
        // 0, 2π/3 and 4π/3.
        float radius = Mathf.Sqrt(Mathf.Pow(-(p / 3), 3));
        float angle = Mathf.Acos(-(q / (2 * Mathf.Sqrt(Mathf.Pow(-(p / 3), 3)))));
        float amplitude = 2 * Mathf.Pow(Mathf.Abs(radius), 1.0f / 3);
        amplitude *= Mathf.Sign(radius);

        solution.Add(amplitude * Mathf.Cos(angle / 3) - b / 3);
        solution.Add(amplitude * Mathf.Cos((angle + 2 * Mathf.PI) / 3) - b / 3);
        solution.Add(amplitude * Mathf.Cos((angle + 4 * Mathf.PI) / 3) - b / 3);
    }

    /// <summary>
    /// Concatenates the crossings of every curve with the segment from lineP1 to lineP2; it uses
    /// the shared roots list, so it must not run inside another root query.
    /// </summary>
    public List<Vector2> GetLineIntersections(Vector2 lineP1, Vector2 lineP2)
    {
        BezierNode2D prev = GetNodeAt(0);
        BezierNode2D cur = GetNodeAt(1);

        List<Vector2> ret = new List<Vector2>();

        for (int j = 2; cur != null; j++)
        {
            ret.AddRange(GetLineIntersectionsBetweenNodes(prev, cur, lineP1, lineP2));

            prev = cur;
            cur = (j < nodesCount) ? GetNodeAt(j) : null;
        }

        return ret;
    }

    /// <summary>
    /// Rewrites the curve in power form pa·t³ + pb·t² + pc·t + pd and the line as u·X + c2 = 0,
    /// with normal u. Substituting gives a cubic in t. For example, a line from (0, 0) to (1, 0)
    /// gives u = (0, 1) and c2 = 0, so the roots are where the curve's y equals 0.
    /// </summary>
    private List<Vector2> GetLineIntersectionsBetweenNodes(BezierNode2D node1, BezierNode2D node2, Vector2 a1, Vector2 a2)
    {
        Vector2 sp = node1.point;
        Vector2 sh = node1.handle1;
        Vector2 eh = node2.handle2;
        Vector2 ep = node2.point;

        Vector2 t, u, v, w, pa, pb, pc, pd;
        float c2;

        Vector2 a1_a2_min = new Vector2(Mathf.Min(a1.x, a2.x), Mathf.Min(a1.y, a2.y));
        Vector2 a1_a2_max = new Vector2(Mathf.Max(a1.x, a2.x), Mathf.Max(a1.y, a2.y));

        List<Vector2> ret = new List<Vector2>();

        // Convert line to normal form: ax + by + c = 0
        t = sp * -1f;
        u = sh * 3f;
        v = eh * -3f;

        // pa, pb, pc and pd use the same expansion as SolveCubicBezier, with control points sp,
        // sh, eh and ep.
        w = t + u + v + ep;
        pa = new Vector2(w.x, w.y);

        t = sp * 3f;
        u = sh * -6;
        v = eh * 3f;

        w = t + u + v;
        pb = new Vector2(w.x, w.y);

        t = sp * -3f;
        u = sh * 3f;

        w = t + u;
        pc = new Vector2(w.x, w.y);

        pd = new Vector2(sp.x, sp.y);

        u = new Vector2(a1.y - a2.y, a2.x - a1.x);
        c2 = a1.x * a2.y - a2.x * a1.y;

        roots.Clear();

        SolveCubicEquation(roots, Vector2.Dot(u, pa), Vector2.Dot(u, pb), Vector2.Dot(u, pc), Vector2.Dot(u, pd) + c2);

        for (int i = 0; i < roots.Count; i++)
        {
            float t2 = roots[i];

            if (0 <= t2 && t2 <= 1f)
            {
                // De Casteljau evaluation at t2, which matches CalculatePositionAtTime for t in
                // [0, 1].
                u = Vector2.Lerp(sp, sh, t2);
                v = Vector2.Lerp(sh, eh, t2);
                w = Vector2.Lerp(eh, ep, t2);

                Vector2 p1 = Vector2.Lerp(u, v, t2);
                Vector2 p2 = Vector2.Lerp(v, w, t2);

                Vector2 p = Vector2.Lerp(p1, p2, t2);

                // Roots lie on the infinite line, so only points within the box of a1 and a2 are
                // kept. For vertical or horizontal lines, only the varying axis is checked, so
                // rounding on the constant axis cannot reject a point.
                if (a1.x == a2.x)
                {
                    //line x is constant, y changes
                    if (a1_a2_min.y <= p.y && p.y <= a1_a2_max.y)
                    {
                        ret.Add(p);
                    }
                }
                else if (a1.y == a2.y)
                {
                    //line y is constant x changes
                    if (a1_a2_min.x <= p.x && p.x <= a1_a2_max.x)
                    {
                        ret.Add(p);
                    }
                }
                else if (p.x >= a1_a2_min.x && p.y >= a1_a2_min.y && p.x <= a1_a2_max.x && p.y <= a1_a2_max.y)
                {
                    ret.Add(p);
                }
            }
        }

        return ret;
    }

    /// <summary>
    /// Sign-preserving power; for example, f = -8 and p = 1/3 give -2.
    /// </summary>
    private float SmartPow(float f, float p)
    {
        float val = Mathf.Pow(Mathf.Abs(f), p);
        return val * Mathf.Sign(f);
    }

    /// <summary>
    /// On a closed path, index == nodes.Count maps to nodes[0]; a larger index returns null, which
    /// every curve loop uses as its stop signal.
    /// </summary>
    public BezierNode2D GetNodeAt(int index)
    {
        if (index < nodes.Count)
        {
            return nodes[index];
        }

        if (index == nodes.Count && isClosed)
        {
            return nodes[0];
        }


        return null;
    }

    public int nodesCount
    {
        get
        {
            // On a closed path this counts the repeated first node, so the number of curves is
            // always nodesCount - 1.
            return isClosed ? nodes.Count + 1 : nodes.Count;
        }
    }

    public IEnumerator<BezierNode2D> GetEnumerator()
    {
        // isClosed is copied when the enumerator is created, so toggling it later does not change
        // an enumeration already in progress.
        BezierPath2DIterator it = new BezierPath2DIterator(nodes, isClosed);
        return it;
    }

    System.Collections.IEnumerator IEnumerable.GetEnumerator()
    {
        return GetEnumerator();
    }

    private void FixedUpdate()
    {
        // Any change of the transform position since the previous physics step clears every cache.
        if (previousPosition != transform.position)
        {
            InvalidateCache();
        }
        previousPosition = transform.position;
    }

    private void Update()
    {
        if(segments != previousSegments)
        {
            InvalidateCache();
        }
        previousSegments = segments;
    }

    public void DrawSegmentsForNodes(BezierNode2D n0, BezierNode2D n1, float duration = 0)
    {
        DrawSegmentsForNodes(n0, n1, lineColor, duration);
    }

    /// <summary>
    /// Draws the curve as straight lines through DrawTool. The loop stops only after t has been
    /// clamped to 1, so the last line always ends at n1's point.
    /// </summary>
    public void DrawSegmentsForNodes(BezierNode2D n0, BezierNode2D n1, Color color, float duration = 0)
    {
        float step = 1.0f / segments;

        float t = 0;

        Vector2 startPosition = CalculatePositionAtTime(t, n0, n1);
        Vector2 endPosition = Vector2.zero;

        bool final = false;

        do
        {
            t += step;
            if (t > 1)
            {
                final = true;
                t = 1;
            }

            endPosition = CalculatePositionAtTime(t, n0, n1);

            DrawTool.GetInstance().DrawLine(startPosition, endPosition, color, duration);

            startPosition = endPosition;
        } while (!final);
    }
}

/// <summary>
/// Yields the nodes in order and then, on a closed path, nodes[0] once more, matching GetNodeAt.
/// Current is null before the first MoveNext.
/// </summary>
public class BezierPath2DIterator : IEnumerator<BezierNode2D>
{
    /// <summary>
    /// curIndex starts at -1 so that the first MoveNext lands on index 0.
    /// </summary>
    private int curIndex;
    BezierNode2D curNode;

    private List<BezierNode2D> nodes;
    private bool isClosed;

    public BezierPath2DIterator(List<BezierNode2D> nodesList, bool closed)
    {
        nodes = nodesList;
        curIndex = -1;
        curNode = null;
        isClosed = closed;
    }

    public BezierNode2D Current
    {
        get
        {
            return curNode;
        }
    }

    object IEnumerator.Current
    {
        get
        { 
            return Current;
        }
    }

    public bool MoveNext()
    {
        ++curIndex;

        if (curIndex < nodes.Count)
        {
            curNode = nodes[curIndex];
            return true;
        }
        else if (curIndex == nodes.Count && isClosed)
        {
            curNode = nodes[0];
            return true;
        }
        else
        {
            return false;
        }
    }

    public void Reset()
    {
        curIndex = -1;
    }

    public void Dispose() { }
}
