/*
 * Drives a circle-fade effect from the height of the nox controller, checked each frame: above
 * topPoint the offset is clearestFade, below bottomPoint it is darkestFade, and in between it
 * moves linearly from one to the other. Start caches the two spans that Update uses, so topPoint
 * and bottomPoint must be assigned before Start runs.
 */
using UnityEngine;

public class CircleFadeMenu_Level41 : AbstractMenu
{
    public float clearestFade;
    public float darkestFade = 0f;
    public _2dxFX_CircleFade circleFade;

    [HideInInspector]
    public GameObject topPoint;
    [HideInInspector]
    public GameObject bottomPoint;

    private float pointsDistance;
    private float fadeDistance;

    protected override void Start()
    {
        base.Start();

        fadeDistance = clearestFade - darkestFade;
        // topPoint sits above bottomPoint, so this span is negative.
        pointsDistance = bottomPoint.transform.position.y - topPoint.transform.position.y;
    }

    void Update()
    {
        float liquidPosY = Singletons.noxController.transform.position.y;

        if (liquidPosY > topPoint.transform.position.y)
        {
            circleFade._Offset = clearestFade;
        }
        else if (liquidPosY < bottomPoint.transform.position.y)
        {
            circleFade._Offset = darkestFade;
        }
        else
        {
            float pointDist = liquidPosY - topPoint.transform.position.y;
            // Both values are negative inside the band, so the ratio runs from 0 at topPoint to 1
            // at bottomPoint. For example, with top at 10, bottom at 0, clearest 1 and darkest 0,
            // a liquid height of 4 gives -6 / -10 = 0.6, and an offset of 1 - 0.6 = 0.4.
            float pointDistInPercent = pointDist / pointsDistance;
            float fadeDist = clearestFade - (pointDistInPercent * fadeDistance);

            circleFade._Offset = fadeDist;
        }
    }
}
