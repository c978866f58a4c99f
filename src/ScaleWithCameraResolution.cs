/*
 * Scales this object's x and y inversely with the shared camera's pixels per meter relative to its
 * default, so the on-screen size stays the same. z keeps its initial value.
 */
using Camera2D;
using UnityEngine;

public class ScaleWithCameraResolution : MonoBehaviour
{
    private SimpleCamera2D cam;
    private Vector3 initialScale;

    private void Start() {
        initialScale = transform.localScale;
        cam = Singletons.camera2d;
    }

    // Update is called once per frame
    void Update()
    {
        // 1 = ppm / defaultPPM
        float percentChange = 1 / (cam.pixelsPerMeter / cam.defaultPPM);

        // For example, with default 50 and current 25 ppm the factor is 2, which doubles the
        // initial x and y scale.
        transform.localScale = new Vector3(percentChange * initialScale.x, percentChange * initialScale.y, initialScale.z);
    }
}
