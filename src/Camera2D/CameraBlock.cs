/*
 * Blockers report, for a camera target, which sides block it and a fallback position. BlockedInfo
 * counts as blocked when any side flag or its own blocked flag is set.
 */
using UnityEngine;

namespace Camera2D
{
    public abstract class AbstractBlocker : MonoBehaviour
    {
        public abstract BlockedInfo IsBlocked(AbstractCameraTarget target);
    }

    public struct BlockedInfo
    {
        public bool blockFromLeft;
        public bool blockFromRight;
        public bool blockFromTop;
        public bool blockFromBottom;

        public Vector2 fallbackPosition;

        public bool isBlocked
        {
            get
            {
                // Setting isBlocked to false clears only the private flag, so any side flag still
                // makes the getter return true.
                return blockFromLeft || blockFromRight || blockFromTop || blockFromBottom || blocked;
            }

            set
            {
                blocked = value;
            }
        }

        private bool blocked;
    }

}
