/*
 * Layout helpers for UI RectTransforms. They read a world-space rect, fold offsets into anchors or
 * snap edges onto anchors, stretch a rect to fill its parent, measure the combined world bounds of
 * all descendants, and copy layout values to another transform. The helpers that depend on the
 * parent return without changes when the parent is not a RectTransform.
 */
using System.Linq;
using UnityEngine;

public static class RectTransformExtension
{
    public static Rect GetWorldRect(this RectTransform transform)
    {
        Rect rect = new Rect(transform.rect);
        // rect is measured from the pivot, so shifting its center by the world position gives
        // world placement, without rotation or scale. For example, a centered 100x50 rect at
        // (200,100) becomes (150,75)-(250,125).
        rect.center += transform.position.ToVector2();
        return rect;
    }
    public static void AnchorsToCorners(this RectTransform rectTransform)
    {
        RectTransform parent_transform = rectTransform.parent as RectTransform;
        if (parent_transform == null)
            return;

        // Offsets become fractions of the parent's size: anchorMin.x 0.25 with offsetMin.x 20 in a
        // 200-wide parent gives 0.35. Zeroing the offsets afterwards keeps the same on-screen
        // rect. The parent needs a non-zero size for this division.
        Vector2 newAnchorsMin = new Vector2( rectTransform.anchorMin.x + rectTransform.offsetMin.x / parent_transform.rect.width, rectTransform.anchorMin.y + rectTransform.offsetMin.y / parent_transform.rect.height );
        Vector2 newAnchorsMax = new Vector2( rectTransform.anchorMax.x + rectTransform.offsetMax.x / parent_transform.rect.width, rectTransform.anchorMax.y + rectTransform.offsetMax.y / parent_transform.rect.height );

        rectTransform.anchorMin = newAnchorsMin;
        rectTransform.anchorMax = newAnchorsMax;
        rectTransform.offsetMax = rectTransform.offsetMin = new Vector2( 0, 0 );
    }

    public static void CornersToAnchors(this RectTransform rectTransform)
    {
        // Zeroing both offsets moves the edges onto the anchors, so the rect takes the anchors'
        // area.
        rectTransform.offsetMax = rectTransform.offsetMin = new Vector2( 0, 0 );
    }

    public static void FitToParent(this RectTransform rectTransform)
    {
        RectTransform parent_transform = rectTransform.parent as RectTransform;
        if (parent_transform == null)
            return;
        
        rectTransform.sizeDelta = parent_transform.sizeDelta;
        // Full-stretch anchors with zero offsets make the rect cover the parent exactly and follow
        // it when it resizes.
        rectTransform.anchorMin = Vector2.zero;
        rectTransform.anchorMax = Vector2.one;
        rectTransform.offsetMin = rectTransform.offsetMax = Vector2.zero;
    }

    public static UnityEngine.Rect GetChildrenBounds( this RectTransform rectTransform )
    {
        // Passing true includes inactive children. The result also contains this transform, which
        // the next line filters out.
        RectTransform[] children = rectTransform.GetComponentsInChildren<RectTransform>(true);
        children = children.Where(child => child != rectTransform).ToArray();

        // Find bounds of children
        if (children.Length == 0)
        {
            // With no descendants the result is an empty rect at the origin.
            return new UnityEngine.Rect();
        }

        Vector3[] currentBoundPoints = new Vector3[4];
        Vector3[] childBoundPoints = new Vector3[4];

        children[0].GetWorldCorners( currentBoundPoints );
        // The box starts with zero size at one real corner and grows from there, so the world
        // origin cannot slip into the bounds.
        Bounds containingBound = new Bounds( currentBoundPoints[0], Vector3.zero );
        for (int j = 1; j < currentBoundPoints.Length; ++j)
            containingBound.Encapsulate( currentBoundPoints[j] );
        for (int i = 1; i < children.Length; ++i)
        {
            children[i].GetWorldCorners( childBoundPoints );
            Bounds childBound = new Bounds( childBoundPoints[0], Vector3.zero );

            for (int j = 1; j < childBoundPoints.Length; ++j)
                childBound.Encapsulate( childBoundPoints[j] );

            containingBound.Encapsulate( childBound );
        }

        // The box is built from world corners, so the returned rect is in world units.
        return containingBound.ToRect();
    }

    /// <summary>
    /// Copies transform info (position, scale, bounds) into another RectTransform object
    /// </summary>
    /// <param name="copyTo"></param>
    public static void CopyValues( this RectTransform thisRect, RectTransform copyTo )
    {
        // The anchor, offset and size writes that follow also reset anchoredPosition, so they
        // decide the final placement after position is set.
        copyTo.position = thisRect.position;
        copyTo.anchorMin = thisRect.anchorMin;
        copyTo.anchorMax = thisRect.anchorMax;
        copyTo.offsetMin = thisRect.offsetMin;
        copyTo.offsetMax = thisRect.offsetMax;
        copyTo.sizeDelta = thisRect.sizeDelta;
    }
}
