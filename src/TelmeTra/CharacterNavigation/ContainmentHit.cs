using System.Collections.Generic;

namespace TelmeTra.CharacterNavigation
{
    /// <summary>
    /// A box found wholly inside a navigation area, with the area's edges that could not push it
    /// out, each with its distance from the box corner.
    /// </summary>
    public struct ContainmentHit
    {
        public NavArea area;
        public List<LineDistanceAndCorner> unresolvedLines;

        /// <summary>
        /// The lines are copied, since the navigator reuses its list on the next check.
        /// </summary>
        public ContainmentHit(NavArea area, List<LineDistanceAndCorner> unresolvedLines)
        {
            this.area = area;
            this.unresolvedLines = unresolvedLines != null ? new List<LineDistanceAndCorner>(unresolvedLines) : new List<LineDistanceAndCorner>();
        }
    }
}
