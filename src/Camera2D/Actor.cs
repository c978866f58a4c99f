using UnityEngine;

namespace Camera2D
{
    //
    // This component is just a stub we need to hook up to signal stuff to the camera.
    //
    public class Actor : MonoBehaviour
    {
        /// <summary>
        /// Marks the character the camera should treat as lead.
        /// </summary>
        public bool leadCamera = false;                          // Is this the character lead?
        public Vector2 cameraOffset = Vector2.zero;        // For adjusting the framing of the character
    }
}
