/*
 * Adds a RectLocalSpacePoint to the segment-and-distance pair, keeping the same plain-or-squared
 * distance rule.
 */
using UnityEngine;

namespace TelmeTra.CharacterNavigation
{
    public class LineDistanceAndCorner : LineAndDistance
    {
        public RectLocalSpacePoint point { get; private set; }

        public LineDistanceAndCorner(LineSegment line, RectLocalSpacePoint point, float dist, bool isSqDist) : 
            base(line, dist, isSqDist)
        {
            this.point = point;
        }
    }
}
