using UnityEngine;

namespace Camera2D
{
    public partial class ScreenRectangleBounds : AbstractBounds
    {
        /// <summary>
        /// The bounds are centred on the camera each call, so they follow it while keeping the size
        /// fixed at Start. Only x and y are tested; the fallback is the nearest point inside the
        /// rectangle, keeping the target's own z.
        /// </summary>
        public override bool IsOutsideBounds(AbstractCameraTarget target, out Vector3 fallbackPosition)
        {
            Vector3 position = target.nextPosition;
            Vector3 cameraPosition = boundsCamera.transform.position;
            bounds.center = new Vector3(cameraPosition.x, cameraPosition.y, position.z);

            Vector3 min = bounds.min;
            Vector3 max = bounds.max;
            fallbackPosition = new Vector3(Mathf.Clamp(position.x, min.x, max.x), Mathf.Clamp(position.y, min.y, max.y), position.z);

            // A target on the edge counts as inside, so the fallback equals its own position.
            return (fallbackPosition.x != position.x || fallbackPosition.y != position.y);
        }
    }
}
