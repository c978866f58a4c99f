/*
 * Pairs a line segment with a distance that may be given plain or squared; whichever form is
 * missing is computed on first read and cached, so squared comparisons avoid a square root.
 */
using UnityEngine;

namespace TelmeTra.CharacterNavigation
{
    public class LineAndDistance
    {
        private float? sqd;
        private float? d;

        public LineSegment line { get; private set; }

        /// <summary>
        /// The constructor sets exactly one of sqd and d; a plain distance of 3 yields 9 here,
        /// cached for later reads.
        /// </summary>
        public float sqDistance
        {
            get
            {
                if (sqd == null)
                {
                    float dReal = d.Value;
                    sqd = dReal * dReal;
                }

                return sqd.Value;
            }
        }

        public float distance
        {
            get
            {
                if (d == null)
                {
                    d = Mathf.Sqrt(sqd.Value);
                }

                return d.Value;
            }
        }

        public LineAndDistance(LineSegment line, float dist, bool isSqDist)
        {
            this.line = line;

            if (isSqDist)
            {
                sqd = dist;
                d = null;
            }
            else
            {
                sqd = null;
                d = dist;
            }
        }
    }
}
