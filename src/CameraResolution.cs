/*
 * Keeps an orthographic camera's size matched to a pixels-per-meter value and a reference
 * resolution. It recomputes whenever pixelsPerMeter drifts more than 0.001 from the last applied
 * value, in edit mode as well as at runtime.
 */
using UnityEngine;

[ExecuteInEditMode]
[RequireComponent(typeof (Camera))]
public class CameraResolution : MonoBehaviour
{
    //Editor data
    [SerializeField]
    public float pixelsPerMeter;

	[SerializeField]
	public Vector2 resolution;

    //Reference data
    private float previousPiexelsPerMeter;

    //Cached data
    Camera cam;
	
	//Main
	void OnEnable()
	{
        cam = GetComponent<Camera>();
        SetOrthoSize();
	}

    void Update()
    {
        if (!LightfallUtilities.IsApproxEqual(pixelsPerMeter, previousPiexelsPerMeter, 0.001f))
        {
            previousPiexelsPerMeter = pixelsPerMeter;
			SetOrthoSize();
		}
    }

    void SetOrthoSize()
    {
        // Half the reference height in world units. For example, height 1080 at 54 ppm gives size
        // 10.
        cam.orthographicSize = resolution.y * 0.5f * (1f / pixelsPerMeter);
    }

    public Vector2 GetViewportSizeForPPM(float ppm)
    {
        float height = resolution.y / ppm;
        // The width follows the camera's current aspect rather than resolution.x.
        return new Vector2(cam.aspect * height, height);
    }
}
