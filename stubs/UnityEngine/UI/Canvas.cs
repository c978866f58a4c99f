// Stand-in for Unity's canvas types in UnityEngine (Canvas, CanvasGroup, RenderMode, UIVertex, ICanvasRaycastFilter):
// they keep the values set on them; nothing is drawn.
namespace UnityEngine
{
    public enum RenderMode
    {
        ScreenSpaceOverlay = 0,
        ScreenSpaceCamera = 1,
        WorldSpace = 2
    }

    /// <summary>The root of a UI; it holds how and through which camera it would be drawn.</summary>
    [RequireComponent(typeof(RectTransform))]
    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }

        public Camera worldCamera { get; set; }
    }

    /// <summary>Holds the alpha that a UI subtree would be drawn with.</summary>
    [RequireComponent(typeof(RectTransform))]
    public sealed class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
    }

    /// <summary>One vertex of a UI mesh.</summary>
    public struct UIVertex
    {
        public Vector3 position;
        public Color32 color;
    }

    /// <summary>Lets a UI element say whether a pointer hit at a screen point counts.</summary>
    public interface ICanvasRaycastFilter
    {
        bool IsRaycastLocationValid(Vector2 sp, Camera eventCamera);
    }
}
