/*
 * An editor-visible zone defined by a small and a big radius, each drawn as a wire sphere around
 * the object's position.
 */
using UnityEngine;

namespace Camera2D
{
    public class InfluenceZone : MonoBehaviour
    {
        public float smallRadius;
        public float bigRadius;

        void Start()
        {

        }

        void FixedUpdate()
        {

        }

        void OnDrawGizmos()
        {
            // The two colours keep the inner and outer spheres apart in the scene view.
            Gizmos.color = new Color(0.1f, 0.4f, 0.8f);
            Gizmos.DrawWireSphere(transform.position, smallRadius);
            Gizmos.color = new Color(0f, 0.7f, 0.5f);
            Gizmos.DrawWireSphere(transform.position, bigRadius);
        }
    }
}
