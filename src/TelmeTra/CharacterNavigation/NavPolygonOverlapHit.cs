using System.Collections.Generic;
using UnityEngine;

namespace TelmeTra.CharacterNavigation
{
    /// <summary>
    /// An outline edge cutting into a polygon: the edge's start point, the edge and the points
    /// where it lies in the polygon, in the order the test found them.
    /// </summary>
    public struct NavPolygonOverlapHit
    {
        public bool hasHit;
        public NavPoint nav;
        public LineSegment line;
        public List<Vector2> hits;

        /// <summary>
        /// The points are copied, since the test reuses its list for the next edge.
        /// </summary>
        public NavPolygonOverlapHit(NavPoint nav, LineSegment line, List<Vector2> hits)
        {
            this.nav = nav;
            this.line = line;
            this.hits = hits != null ? new List<Vector2>(hits) : new List<Vector2>();
            this.hasHit = nav != null && this.hits.Count > 0;
        }
    }
}
