// Stand-in for UnityEngine's Camera: renders nothing, but converts between world, viewport and screen
// points for real from its transform, its projection and the screen size.
namespace UnityEngine
{
    /// <summary>
    /// A camera looks down its transform's forward axis and draws to the whole screen. It is
    /// orthographic, as every camera of this 2D game is: the view is 2 * orthographicSize high and
    /// aspect times that wide. Screen points are pixels from the bottom-left of the screen; their z
    /// is the distance along the camera's forward axis.
    /// </summary>
    public class Camera : Behaviour
    {
        public delegate void CameraCallback(Camera cam);

        /// <summary>Raised after a camera renders; nothing renders here, so it is never raised.</summary>
        public static CameraCallback onPostRender;

        private float orthoSize = 5f;

        /// <summary>The first enabled camera tagged "MainCamera", else the first enabled camera.</summary>
        public static Camera main
        {
            get
            {
                Camera[] cameras = FindObjectsOfType<Camera>();
                Camera fallback = null;
                for (int i = 0; i < cameras.Length; i++)
                {
                    Camera cam = cameras[i];
                    if (cam == null || !cam.isActiveAndEnabled)
                    {
                        continue;
                    }
                    if (cam.CompareTag("MainCamera"))
                    {
                        return cam;
                    }
                    if (fallback == null)
                    {
                        fallback = cam;
                    }
                }
                return fallback;
            }
        }

        public float orthographicSize
        {
            get { return orthoSize; }
            set { orthoSize = value; }
        }

        /// <summary>Width over height of the screen the camera draws to.</summary>
        public float aspect
        {
            get { return Screen.height > 0 ? (float)Screen.width / Screen.height : 1f; }
        }

        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            Vector3 local = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            Vector2 half = HalfExtents();
            return new Vector3(local.x / half.x * 0.5f + 0.5f, local.y / half.y * 0.5f + 0.5f, local.z);
        }

        public Vector3 ViewportToWorldPoint(Vector3 position)
        {
            Vector2 half = HalfExtents();
            Vector3 local = new Vector3((position.x * 2f - 1f) * half.x, (position.y * 2f - 1f) * half.y, position.z);
            return transform.position + transform.rotation * local;
        }

        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            return ViewportToScreenPoint(WorldToViewportPoint(position));
        }

        public Vector3 ScreenToWorldPoint(Vector3 position)
        {
            return ViewportToWorldPoint(ScreenToViewportPoint(position));
        }

        private static Vector3 ViewportToScreenPoint(Vector3 position)
        {
            return new Vector3(position.x * Screen.width, position.y * Screen.height, position.z);
        }

        private static Vector3 ScreenToViewportPoint(Vector3 position)
        {
            float x = Screen.width != 0 ? position.x / Screen.width : 0f;
            float y = Screen.height != 0 ? position.y / Screen.height : 0f;
            return new Vector3(x, y, position.z);
        }

        /// <summary>Half the view's width and height, in world units.</summary>
        private Vector2 HalfExtents()
        {
            float halfHeight = orthoSize;
            if (halfHeight == 0f)
            {
                halfHeight = 1e-6f;
            }
            return new Vector2(halfHeight * aspect, halfHeight);
        }
    }
}
