/*
 * An actor that sits at the average of its targets every frame. It also zooms the shared 2D camera
 * by how far apart the first two targets are: the farther apart they are, the lower the pixels per
 * meter.
 */
using UnityEngine;

namespace Camera2D
{
    public class DoubleTargetActor : Actor
    {
        public float zoomOutLimit = 20f;
        public float zoomInLimit = 55f;
        public float maxDistance = 40f;
        public float translateSpeed = .2f;

        [HideInInspector()]
        public Transform[] targets = new Transform[2];

        private float zoomRange;

        void LateUpdate()
        {
            zoomRange = zoomInLimit - zoomOutLimit;
            var targetPos = Vector3.zero;
            Vector2 xy;
            for (int i = 0; i < targets.Length; i++)
            {
                targetPos += targets[i].position;
            }
            targetPos /= targets.Length;
            transform.position = targetPos;
            // Distance uses only targets 0 and 1, so at least two must be set.
            xy = targets[0].position;
            Vector2 zw = targets[1].position;
            
            var distance = Mathf.Min(maxDistance, Mathf.Abs((xy - zw).magnitude));
            // For example, with limits 20 and 55 and distance 20 of max 40, the result is (1 -
            // 0.5) * 35 + 20 = 37.5. A distance of 40 or more gives 20.
            var pixelPM = ((1 - distance / maxDistance) * zoomRange) + zoomOutLimit;
            // Moves at most translateSpeed per frame, so how fast the zoom changes depends on the
            // frame rate.
            Singletons.camera2d.pixelsPerMeter = Mathf.MoveTowards(Singletons.camera2d.pixelsPerMeter, pixelPM, translateSpeed);
        }
    }
}
