/*
 * Contract for a camera target: it exposes the followed actor, a settable next position and its
 * current position.
 */
using UnityEngine;

namespace Camera2D
{
    public abstract class AbstractCameraTarget : MonoBehaviour
    {
        public abstract Actor actor { get; }

        public abstract Vector3 nextPosition { get; set; }
        public abstract Vector3 currentPosition { get; }
    }

}
