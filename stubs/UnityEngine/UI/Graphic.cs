// Stand-in for Unity's UnityEngine.UI graphics (Graphic, MaskableGraphic, Text, Image, RawImage): they keep their
// text, sprite, texture, colour, material and fill; nothing is drawn.
using System;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    /// <summary>Base of the UI elements that would draw something.</summary>
    [RequireComponent(typeof(RectTransform))]
    public abstract class Graphic : UIBehaviour
    {
        private static Material s_DefaultGraphicMaterial;

        [SerializeField]
        private Color m_Color = Color.white;

        [SerializeField]
        private Material m_Material;

        /// <summary>The material used when none is set, shared by every graphic.</summary>
        public static Material defaultGraphicMaterial
        {
            get
            {
                if (s_DefaultGraphicMaterial == null)
                {
                    s_DefaultGraphicMaterial = new Material(Shader.Find("UI/Default"));
                }
                return s_DefaultGraphicMaterial;
            }
        }

        public virtual Color color
        {
            get { return m_Color; }
            set { m_Color = value; }
        }

        /// <summary>The material set on the graphic, else the default UI material.</summary>
        public virtual Material material
        {
            get { return m_Material != null ? m_Material : defaultGraphicMaterial; }
            set { m_Material = value; }
        }

        public RectTransform rectTransform => transform as RectTransform;
    }

    /// <summary>A graphic that a Mask can clip.</summary>
    public abstract class MaskableGraphic : Graphic
    {
    }

    public class Text : MaskableGraphic
    {
        [SerializeField]
        private string m_Text = string.Empty;

        [SerializeField]
        private Font m_Font;

        /// <summary>The text shown; setting null keeps an empty text.</summary>
        public virtual string text
        {
            get { return m_Text; }
            set { m_Text = value ?? string.Empty; }
        }

        public Font font
        {
            get { return m_Font; }
            set { m_Font = value; }
        }
    }

    public class Image : MaskableGraphic
    {
        public enum Type
        {
            Simple = 0,
            Sliced = 1,
            Tiled = 2,
            Filled = 3
        }

        [SerializeField]
        private Sprite m_Sprite;

        [SerializeField]
        private Type m_Type;

        [SerializeField]
        private float m_FillAmount = 1f;

        [NonSerialized]
        private Sprite m_OverrideSprite;

        public Sprite sprite
        {
            get { return m_Sprite; }
            set { m_Sprite = value; }
        }

        /// <summary>The sprite shown in place of sprite while set; reading it gives the sprite shown.</summary>
        public Sprite overrideSprite
        {
            get { return m_OverrideSprite != null ? m_OverrideSprite : m_Sprite; }
            set { m_OverrideSprite = value; }
        }

        public Type type
        {
            get { return m_Type; }
            set { m_Type = value; }
        }

        /// <summary>How much of a Filled image shows, from 0 to 1.</summary>
        public float fillAmount
        {
            get { return m_FillAmount; }
            set { m_FillAmount = Mathf.Clamp01(value); }
        }
    }

    public class RawImage : MaskableGraphic
    {
        [SerializeField]
        private Texture m_Texture;

        public Texture texture
        {
            get { return m_Texture; }
            set { m_Texture = value; }
        }
    }
}
