/*
 * Changes the shared 2D camera's pixels per meter while the camera position is inside a rectangle
 * centred on this object. On entry it records a start ppm. Inside, ppm moves from that value
 * toward targetPPM by horizontal position, and a strip of width zoneSizeAtTargetPPM on the right,
 * left or middle is held at targetPPM. On exit, a timed ZoomTo goes either to targetPPM or back to
 * the start ppm, depending on the side. Zone edges are cached at Start, so moving the object later
 * does not move the zone.
 */
using UnityEngine;

public class ProgressiveCameraZoom : MonoBehaviour
{
    /// <summary>
    /// True from zone entry until exit. It ensures entry and exit work runs once each.
    /// </summary>
    public bool isActive { get; private set; }

    public float zoneSize = 50f;
    public float zoneHeight = 50f;
    /// <summary>
    /// Width of the strip held at targetPPM. Whatever remains of zoneSize is ramp.
    /// </summary>
    public float zoneSizeAtTargetPPM = 20f;
    /// <summary>
    /// Only used in SmoothDamp mode.
    /// </summary>
    public float dampTime = 0.2f;

    [Header("Zone")]
    public EZoomDirection direction;

    [Header("Zoom")]
    public EPPMMode zoomMode;
    public float startPPM = 50f;
    public float targetPPM = 35f;
    /// <summary>
    /// When set, the ramp starts from startPPM instead of the ppm the camera had on entry.
    /// </summary>
    public bool setStartPPM;
    public float exitZoomTime = 0.25f;
    public ETweenFunctions exitZoomMode = ETweenFunctions.QuadEaseOut;

    private float currentStartPPM;
    /// <summary>
    /// SmoothDamp velocity carried from step to step.
    /// </summary>
    private float dampVelo;

    [Header("Misc")]
    public bool isFixedUpdate = true;

    // base.transform.position.x is center
    private float cachedZoneLeft;
    private float cachedZoneRight;
    /// <summary>
    /// Offsets from the zone centre x where the targetPPM strip starts and ends.
    /// </summary>
    private float cachedPPMZoneStartDelta;
    private float cachedPPMZoneEndDelta;

    // base.transform.position.y is center
    private float cachedZoneTop;
    private float cachedZoneBottom;

    // Use this for initialization
    void Start()
    {
        RefreshCachedData();
    }

    void RefreshCachedData()
    {
        Vector2 halfHalf = new Vector2(zoneSize / 2, zoneHeight / 2);

        cachedZoneLeft = transform.position.x - halfHalf.x;
        cachedZoneRight = transform.position.x + halfHalf.x;
        cachedZoneTop = transform.position.y + halfHalf.y;
        cachedZoneBottom = transform.position.y - halfHalf.y;

        // For example, with centre x 0, zoneSize 50 and strip 20: LeftToRight gives start 5 and
        // end 25, RightToLeft gives -5 and -25, and Center gives -10 and 10.
        switch (direction)
        {
            case EZoomDirection.LeftToRight:
                cachedPPMZoneStartDelta = (cachedZoneRight - zoneSizeAtTargetPPM) - transform.position.x;
                cachedPPMZoneEndDelta = cachedZoneRight - transform.position.x;
                break;
            case EZoomDirection.RightToLeft:
                cachedPPMZoneStartDelta = (cachedZoneLeft + zoneSizeAtTargetPPM) - transform.position.x;
                cachedPPMZoneEndDelta = cachedZoneLeft - transform.position.x;
                break;
            case EZoomDirection.Center:
            default:
                cachedPPMZoneEndDelta = zoneSizeAtTargetPPM / 2;
                cachedPPMZoneStartDelta = -cachedPPMZoneEndDelta;
                break;
        }
    }


    void FixedUpdate()
    {
        if (isFixedUpdate)
            DoUpdate(Time.fixedDeltaTime);
    }

    void Update()
    {
        if (isFixedUpdate)
            return;

        DoUpdate(Time.deltaTime);
    }

    /// <summary>
    /// Tests the camera's own position, not the player's, against the zone.
    /// </summary>
    private void DoUpdate(float deltaTime)
    {
        Camera2D.SimpleCamera2D cam = Singletons.camera2d;
        Vector2 camPos = cam.transform.position.ToVector2();

        // The comparisons are strict, so a camera exactly on an edge still counts as inside.
        if (camPos.y > cachedZoneTop || camPos.y < cachedZoneBottom || camPos.x > cachedZoneRight || camPos.x < cachedZoneLeft)
        {
            ExitZoneIfAppropriate(cam);
            return;
        }

        // Entry runs before any interpolation, so currentStartPPM is set before it is used.
        EnterZoneIfAppropriate(cam);

        float position = (camPos.x - transform.position.x);
        switch (direction)
        {
            case EZoomDirection.LeftToRight:
                // At or right of the start offset the camera is in the strip. Left of it, the ramp
                // runs from the left edge.
                if (position >= cachedPPMZoneStartDelta)
                {
                    SetPPM(cam, targetPPM);
                }
                else
                {
                    // Ramp length. Zero or negative means there is no ramp, which also avoids
                    // dividing by zero.
                    float zoneSizeDist = zoneSize - zoneSizeAtTargetPPM;
                    if (LightfallUtilities.IsApproxOrLess(zoneSizeDist, 0f, 0.001f))
                    {
                        SetPPM(cam, targetPPM);
                    }
                    else
                    {
                        // For example, with zone 50 centred at 0 and ramp 30, camera x -10 gives
                        // 15/30 = 0.5, so ppm lies halfway between start and target.
                        float magnitude = (camPos.x - cachedZoneLeft) / zoneSizeDist;
                        SetPPM(cam, magnitude * (targetPPM - currentStartPPM) + currentStartPPM);
                    }
                }
                break;
            case EZoomDirection.RightToLeft:
                if (position <= cachedPPMZoneStartDelta)
                {
                    SetPPM(cam, targetPPM);
                }
                else
                {
                    float zoneSizeDist = zoneSize - zoneSizeAtTargetPPM;
                    if (LightfallUtilities.IsApproxOrLess(zoneSizeDist, 0f, 0.001f))
                    {
                        SetPPM(cam, targetPPM);
                    }
                    else
                    {
                        // Measured from the right edge, so the fraction grows as the camera moves
                        // left.
                        float magnitude = -(camPos.x - cachedZoneRight) / zoneSizeDist;
                        SetPPM(cam, magnitude * (targetPPM - currentStartPPM) + currentStartPPM);
                    }
                }
                break;
            case EZoomDirection.Center:
            default:
                // Center has a ramp of (zoneSize - strip) / 2 on each side, with targetPPM held
                // between them.
                if (position < cachedPPMZoneStartDelta)
                {
                    float zoneSizeDist = (zoneSize - zoneSizeAtTargetPPM) / 2;
                    if (LightfallUtilities.IsApproxOrLess(zoneSizeDist, 0f, 0.001f))
                    {
                        SetPPM(cam, targetPPM);
                    }
                    else
                    {
                        float magnitude = (camPos.x - cachedZoneLeft) / zoneSizeDist;
                        SetPPM(cam, magnitude * (targetPPM - currentStartPPM) + currentStartPPM);
                    }
                }
                else if (position > cachedPPMZoneEndDelta)
                {
                    float zoneSizeDist = (zoneSize - zoneSizeAtTargetPPM) / 2;
                    if (LightfallUtilities.IsApproxOrLess(zoneSizeDist, 0f, 0.001f))
                    {
                        SetPPM(cam, targetPPM);
                    }
                    else
                    {
                        // Measured from the right edge. For example, with zone 50 and strip 20,
                        // position 10 gives 15/15 = 1, which is exactly targetPPM.
                        float magnitude = -(camPos.x - cachedZoneRight) / zoneSizeDist;
                        SetPPM(cam, magnitude * (targetPPM - currentStartPPM) + currentStartPPM);
                    }
                }
                else
                {
                    SetPPM(cam, targetPPM);
                }
                break;
        }
    }

    /// <summary>
    /// Its body runs only on the first in-zone step after being outside, because it sets isActive.
    /// The start ppm is then fixed for the whole stay.
    /// </summary>
    private void EnterZoneIfAppropriate(Camera2D.SimpleCamera2D cam)
    {
        if (isActive)
            return;

        isActive = true;
        cam.StopZoom();
        if (setStartPPM)
        {
            currentStartPPM = startPPM;
        }
        else
        {
            currentStartPPM = cam.pixelsPerMeter;
        }
    }

    /// <summary>
    /// Leaving past the far edge keeps targetPPM; that edge is the right one for LeftToRight and
    /// the left one for RightToLeft. Leaving by any other side, or by any side in Center mode,
    /// zooms back to the start ppm over exitZoomTime.
    /// </summary>
    private void ExitZoneIfAppropriate(Camera2D.SimpleCamera2D cam)
    {
        if (isActive)
        {
            isActive = false;
            switch (direction)
            {
                case EZoomDirection.LeftToRight:
                    if (cam.transform.position.x >= cachedZoneRight)
                    {
                        cam.ZoomTo(targetPPM, exitZoomTime, exitZoomMode);
                    }
                    else
                    {
                        cam.ZoomTo(currentStartPPM, exitZoomTime, exitZoomMode);
                    }
                    break;
                case EZoomDirection.RightToLeft:
                    if (cam.transform.position.x <= cachedZoneLeft)
                    {
                        cam.ZoomTo(targetPPM, exitZoomTime, exitZoomMode);
                    }
                    else
                    {
                        cam.ZoomTo(currentStartPPM, exitZoomTime, exitZoomMode);
                    }
                    break;
                case EZoomDirection.Center:
                default:
                    cam.ZoomTo(currentStartPPM, exitZoomTime, exitZoomMode);
                    break;
            }
        }
    }

    /// <summary>
    /// Instant mode writes the value directly. SmoothDamp moves partway there from the current ppm
    /// using dampVelo. StopZoom is called before every write.
    /// </summary>
    private void SetPPM(Camera2D.SimpleCamera2D cam, float ppm)
    {
        switch (zoomMode)
        {
            case EPPMMode.Instant:
            default:
                break;
            case EPPMMode.SmoothDamp:
                ppm = Mathf.SmoothDamp(cam.pixelsPerMeter, ppm, ref dampVelo, dampTime);
                break;
        }

        cam.StopZoom();
        cam.pixelsPerMeter = ppm;
    }

    public enum EPPMMode
    {
        Instant,
        SmoothDamp
    }

    public enum EZoomDirection
    {
        Center,
        LeftToRight,
        RightToLeft
    }
}
