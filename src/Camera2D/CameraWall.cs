/*
 * Keeps the camera target on one side of a wall traced by the attached Bezier path. IsBlocked
 * finds where the path crosses the horizontal line through the target's next position, and then
 * the vertical line. Each crossing, shifted by distance, is a limit that the target may not pass
 * from the enabled sides. The last crossing visited becomes the fallback position. With
 * canGoThrough, a target far enough past the limit is released.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Camera2D
{
    [RequireComponent(typeof(BezierPath2D))]
    public class CameraWall : AbstractBlocker
    {
        public bool canGoThrough = false;
        /// Use the distance mainly when can go through
        public Vector2 distance;
        public bool blockFromLeft;
        public bool blockFromRight;
        public bool blockFromTop;
        public bool blockFromBottom;

        private BezierPath2D bezier;

        /// <summary>
        /// While this is false, IsBlocked returns at once with no side flagged.
        /// </summary>
        private bool canBlock = false;
        public bool enableOnPlay = true;



        void Start()
        {
            if (enableOnPlay)
            {
                Enable();
            }
            canBlock = false;

            bezier = GetComponent<BezierPath2D>();
        }

        public void Enable()
        {
        }

        public void Disable()
        {
        }

        public override BlockedInfo IsBlocked(AbstractCameraTarget target)
        {
            BlockedInfo info = new BlockedInfo();
            // The fallback defaults to the target's own position, so an unblocked result leaves
            // the camera where the target wants it.
            info.fallbackPosition = target.nextPosition;

            if (canBlock == false)
            {
                return info;
            }

            if (blockFromLeft  ||  blockFromRight)
            {
                // Example: a crossing at (5,0) with distance (-1,0) gives a limit at x 4. A next
                // position at x 6 sets blockFromLeft, because it lies right of the limit; it would
                // set blockFromRight if it lay at x 3.
                List<Vector2> cuts = bezier.GetPointsForY(target.nextPosition.y);
                for (int i = 0; i < cuts.Count; i++)
                {
                    Vector2 cut = cuts[i];
                    Vector2 nextPos = target.nextPosition.ToVector2();

                    if (blockFromLeft == true)
                    {
                        if (nextPos.x > (cut + distance).x)
                        {
                            info.blockFromLeft = true;
                        }
                    }
                    if (blockFromRight == true)
                    {
                        if (nextPos.x < (cut + distance).x)
                        {
                            info.blockFromRight = true;
                        }
                    }

                    // This is overwritten for each crossing visited, so the loop leaves either the
                    // first blocking crossing or the last one in the list.
                    info.fallbackPosition = cut + distance;

                    if (info.isBlocked)
                    {
                        break;
                    }
                }
            }
            // The vertical pass uses its own crossings. When it finds any, it overwrites the
            // fallback chosen by the horizontal pass.
            if (blockFromTop | blockFromBottom)
            {
                List<Vector2> cuts = bezier.GetPointsForX(target.nextPosition.x);
                for (int i = 0; i < cuts.Count; i++)
                {
                    Vector2 cut = cuts[i];
                    Vector2 nextPos = target.nextPosition.ToVector2();

                    if (blockFromTop == true)
                    {
                        if (nextPos.y < (cut + distance).y)
                        {
                            info.blockFromTop = true;
                        }
                    }
                    if (blockFromBottom == true)
                    {
                        if (nextPos.y > (cut + distance).y)
                        {
                            info.blockFromBottom = true;
                        }
                    }

                    info.fallbackPosition = cut + distance;

                    if (info.isBlocked)
                    {
                        break;
                    }
                }
            }

            // Example: distance (2,0) gives a threshold of 2. A fallback 3 units from the target
            // clears every flag and hands the target its own position, so it passes the wall.
            if (canGoThrough == true  &&  Vector2.Distance(info.fallbackPosition, target.nextPosition) > Mathf.Abs(distance.magnitude))
            {
                info.fallbackPosition = target.nextPosition;
                info.blockFromBottom = false;
                info.blockFromLeft = false;
                info.blockFromRight = false;
                info.blockFromTop = false;
            }

            return info;
        }

        void OnTriggerEnter2D(Collider2D other)
        {
        }

        void OnTriggerExit2D(Collider2D other)
        {
        }
    }
}
