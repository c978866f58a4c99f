namespace TelmeTra.CharacterNavigation
{
    /// <summary>
    /// An outline edge cutting into a box: the edge's start point, the part of the edge inside the
    /// box (same direction as the edge) and its two ends as points of the box. The default value is
    /// no hit.
    /// </summary>
    public struct NavAABBOverlapHit
    {
        public bool hasHit;
        public NavPoint nav;
        public LineSegment overlapSegment;
        public RectLocalSpacePoint hit0;
        public RectLocalSpacePoint hit1;

        public NavAABBOverlapHit(NavPoint nav, LineSegment overlapSegment, RectLocalSpacePoint hit0, RectLocalSpacePoint hit1)
        {
            this.hasHit = nav != null;
            this.nav = nav;
            this.overlapSegment = overlapSegment;
            this.hit0 = hit0;
            this.hit1 = hit1;
        }

        /// <summary>
        /// The whole edge from nav to its next point, not only the overlapping part.
        /// </summary>
        public LineSegment GetNavLine()
        {
            return new LineSegment(nav.position, nav.GetNext().position, false);
        }
    }
}
