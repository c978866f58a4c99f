// Stand-in for UnityEngine's 2D colliders: they hold their shape settings and work out their world
// bounds from the transform (position, rotation, scale); no contacts are ever simulated.
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Base of the 2D colliders. <see cref="bounds"/> is the world-space box around the shape, with
    /// <see cref="offset"/> and the shape taken through the transform.
    /// </summary>
    public class Collider2D : Behaviour
    {
        private Vector2 shapeOffset;

        public bool isTrigger { get; set; }

        /// <summary>The shape's centre in the collider's local space.</summary>
        public Vector2 offset
        {
            get { return shapeOffset; }
            set { shapeOffset = value; }
        }

        public Bounds bounds
        {
            get { return GetWorldBounds(); }
        }

        /// <summary>The box around the local outline's corners taken to world space.</summary>
        internal virtual Bounds GetWorldBounds()
        {
            Transform t = transform;
            List<Vector2> outline = GetLocalOutline();
            if (outline.Count == 0)
            {
                return new Bounds(ToWorld(t, shapeOffset), Vector3.zero);
            }
            Bounds world = new Bounds(ToWorld(t, outline[0]), Vector3.zero);
            for (int i = 1; i < outline.Count; i++)
            {
                world.Encapsulate(ToWorld(t, outline[i]));
            }
            return world;
        }

        /// <summary>The shape's outline in local space, offset included; empty for a bare collider.</summary>
        internal virtual List<Vector2> GetLocalOutline()
        {
            return new List<Vector2>();
        }

        private static Vector3 ToWorld(Transform t, Vector2 local)
        {
            return t.TransformPoint(new Vector3(local.x, local.y, 0f));
        }
    }

    public class BoxCollider2D : Collider2D
    {
        private Vector2 boxSize = new Vector2(1f, 1f);

        public Vector2 size
        {
            get { return boxSize; }
            set { boxSize = value; }
        }

        internal override List<Vector2> GetLocalOutline()
        {
            Vector2 c = offset;
            float hx = boxSize.x * 0.5f;
            float hy = boxSize.y * 0.5f;
            return new List<Vector2>
            {
                new Vector2(c.x - hx, c.y - hy),
                new Vector2(c.x + hx, c.y - hy),
                new Vector2(c.x + hx, c.y + hy),
                new Vector2(c.x - hx, c.y + hy)
            };
        }
    }

    /// <summary>
    /// A circle. As in Unity its world radius is the local radius times the larger of the
    /// transform's absolute x/y world scales, so it stays a circle under uneven scale.
    /// </summary>
    public class CircleCollider2D : Collider2D
    {
        private float circleRadius = 0.5f;

        public float radius
        {
            get { return circleRadius; }
            set { circleRadius = value; }
        }

        internal override Bounds GetWorldBounds()
        {
            Transform t = transform;
            Vector3 scale = t.lossyScale;
            float worldRadius = circleRadius * Mathf.Max(Mathf.Abs(scale.x), Mathf.Abs(scale.y));
            Vector3 center = t.TransformPoint(new Vector3(offset.x, offset.y, 0f));
            return new Bounds(center, new Vector3(worldRadius * 2f, worldRadius * 2f, 0f));
        }
    }

    /// <summary>A closed path of points; arrays handed in and out are copies, as in Unity.</summary>
    public class PolygonCollider2D : Collider2D
    {
        private Vector2[] path = new Vector2[0];

        public Vector2[] points
        {
            get { return (Vector2[])path.Clone(); }
            set { path = value != null ? (Vector2[])value.Clone() : new Vector2[0]; }
        }

        internal override List<Vector2> GetLocalOutline()
        {
            List<Vector2> outline = new List<Vector2>(path.Length);
            Vector2 c = offset;
            for (int i = 0; i < path.Length; i++)
            {
                outline.Add(new Vector2(path[i].x + c.x, path[i].y + c.y));
            }
            return outline;
        }
    }
}
