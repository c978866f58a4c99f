/*
 * Holds one news slide's image and text, with a cached RectTransform and its world-space width,
 * used to place and tween slides.
 */
using UnityEngine;
using UnityEngine.UI;

public class NewsSlide : MonoBehaviour
{
    public Image                image;
    public Text                 text;

    RectTransform               rectT;
    public RectTransform    rectTransform
    {
        get
        {
            if (rectT == null)
                rectT = GetComponent<RectTransform>();
            return rectT;
        }
    }

    Vector3[]                   worldCorners = new Vector3[4];
    public float                width
    {
        get
        {
            // Corners come bottom-left, top-left, top-right, bottom-right, so 2 minus 1 is the top
            // edge's world width; the array is reused on each call.
            rectTransform.GetWorldCorners(worldCorners);
            return worldCorners[2].x - worldCorners[1].x;
        }
    }
}
