// Stand-in for UnityEngine's Sprite, Mesh and Font assets: plain holders of their data (a sprite's
// texture area, pivot and size in world units; a mesh's UVs; a font's name).
using System;

namespace UnityEngine
{
    /// <summary>
    /// An area of a texture shown in world units. As in Unity, Create takes a normalised pivot,
    /// while <see cref="pivot"/> reads it back in pixels.
    /// </summary>
    public class Sprite : Object
    {
        private Sprite()
        {
        }

        public Texture2D texture { get; private set; }

        public Rect rect { get; private set; }

        public Vector2 pivot { get; private set; }

        public float pixelsPerUnit { get; private set; }

        /// <summary>Local bounds in world units, relative to the pivot.</summary>
        public Bounds bounds
        {
            get
            {
                float ppu = pixelsPerUnit != 0f ? pixelsPerUnit : 1f;
                Vector3 size = new Vector3(rect.width / ppu, rect.height / ppu, 0f);
                Vector3 center = new Vector3((rect.width * 0.5f - pivot.x) / ppu, (rect.height * 0.5f - pivot.y) / ppu, 0f);
                return new Bounds(center, size);
            }
        }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot)
        {
            return Create(texture, rect, pivot, 100f);
        }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
        {
            if (texture == null)
            {
                throw new ArgumentNullException("texture");
            }
            if (rect.x < 0f || rect.y < 0f || rect.xMax > texture.width || rect.yMax > texture.height)
            {
                throw new ArgumentException("Could not create sprite: the rect is outside the texture.");
            }
            Sprite sprite = new Sprite();
            sprite.texture = texture;
            sprite.rect = rect;
            sprite.pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height);
            sprite.pixelsPerUnit = pixelsPerUnit;
            return sprite;
        }
    }

    /// <summary>
    /// Vertex data; only the UVs are used here. The array getter hands out a copy, as in Unity, so
    /// callers edit it and assign it back.
    /// </summary>
    public class Mesh : Object
    {
        private Vector2[] uvArray = new Vector2[0];

        public Vector2[] uv
        {
            get { return (Vector2[])uvArray.Clone(); }
            set { uvArray = value != null ? (Vector2[])value.Clone() : new Vector2[0]; }
        }
    }

    /// <summary>A font asset: only its name is held, no glyphs are rasterised.</summary>
    public class Font : Object
    {
    }
}
