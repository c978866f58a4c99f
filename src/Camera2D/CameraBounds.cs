/*
 * Bounds components tell whether a camera target is outside them and give a fallback position.
 * ScreenRectangleBounds sizes its Bounds at Start from a viewport fraction of its camera. When no
 * camera is assigned, it uses the shared 2D camera.
 */
using UnityEngine;

namespace Camera2D
{
    public abstract class AbstractBounds : MonoBehaviour
    {
        public abstract bool IsOutsideBounds(AbstractCameraTarget target, out Vector3 fallbackPosition);
    }

    public partial class ScreenRectangleBounds : AbstractBounds
    {
        public Camera boundsCamera;

        public Vector2 screenRatio;
        public bool drawGizmos = true;

        private Bounds bounds;

        // Use this for initialization
        void Start()
        {
            if (boundsCamera == null)
            {
                boundsCamera = Singletons.camera2d.cam;
            }

            bounds = new Bounds();
            // The size is the world span from viewport origin to screenRatio. For example, (0.5,
            // 0.5) gives half the visible width and height. The centre keeps its default of zero.
            bounds.size = boundsCamera.ViewportToWorldPoint(screenRatio) - boundsCamera.ViewportToWorldPoint(Vector3.zero);
        }
    }
}
