namespace TelmeTra.CharacterNavigation
{
    /// <summary>
    /// An outline edge cutting into a circle: the edge's start point, the edge and the one or two
    /// points where it enters the circle. hit1 is left default when only one point was found.
    /// </summary>
    public struct NavCircleOverlapHit
    {
        public bool hasHit;
        public NavPoint nav;
        public LineSegment line;
        public CircleLocalSpacePoint hit0;
        public CircleLocalSpacePoint hit1;

        public NavCircleOverlapHit(NavPoint nav, LineSegment line, CircleLocalSpacePoint hit0, CircleLocalSpacePoint hit1)
        {
            this.hasHit = nav != null;
            this.nav = nav;
            this.line = line;
            this.hit0 = hit0;
            this.hit1 = hit1;
        }
    }
}
