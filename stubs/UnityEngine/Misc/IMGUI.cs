// Stand-in for Unity's immediate-mode GUI (GUI, GUIStyle, GUIContent) and RectTransformUtility: styles keep their
// values and measure text with a plain estimate; nothing is drawn.
namespace UnityEngine
{
    public class GUIContent
    {
        public string text;

        public GUIContent(string text)
        {
            this.text = text;
        }
    }

    public class GUIStyleState
    {
        public Color textColor = Color.black;
    }

    public class GUIStyle
    {
        public Font font;
        public int fontSize;
        public GUIStyleState normal = new GUIStyleState();

        // About half the font size a character wide and one font size high (12 when no size is set).
        public Vector2 CalcSize(GUIContent content)
        {
            float size = fontSize > 0 ? fontSize : 12f;
            int length = content == null || content.text == null ? 0 : content.text.Length;
            return new Vector2(length * size * 0.5f, size);
        }
    }

    /// <summary>The styles' defaults of the immediate-mode GUI, its font among them.</summary>
    public class GUISkin
    {
        public Font font = new Font();
    }

    public static class GUI
    {
        public static GUISkin skin = new GUISkin();

        public static void Label(Rect position, GUIContent content, GUIStyle style)
        {
        }
    }

    public static class RectTransformUtility
    {
        // With no camera the world point is already a screen point (overlay canvases).
        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint)
        {
            return cam == null ? (Vector2)worldPoint : (Vector2)cam.WorldToScreenPoint(worldPoint);
        }
    }
}
