/*
 * Trigger that starts a timed zoom of the shared 2D camera to a set pixels per meter whenever a
 * collider tagged Player enters.
 */
using UnityEngine;

public class CameraZoom : MonoBehaviour
{
    public float zoomToPixelsPerMeter;
    public float zoomTime;
    public ETweenFunctions easing;

    void OnTriggerEnter2D(Collider2D other)
    {
        if (other.tag != "Player")
            return;

        Singletons.camera2d.ZoomTo(zoomToPixelsPerMeter, zoomTime, easing);
    }

}
