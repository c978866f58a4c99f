// Stand-in for Unity's UnityEngine.UI controls (Selectable, Scrollbar, InputField): they keep their values (clamped
// as Unity does); no input reaches them here.
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    /// <summary>Base of the UI controls.</summary>
    public class Selectable : UIBehaviour
    {
    }

    public class Scrollbar : Selectable
    {
        [SerializeField]
        private float m_Value;

        [SerializeField]
        private float m_Size = 0.2f;

        /// <summary>The scroll position, from 0 to 1.</summary>
        public float value
        {
            get { return m_Value; }
            set { m_Value = Mathf.Clamp01(value); }
        }

        /// <summary>The handle's share of the bar, from 0 to 1.</summary>
        public float size
        {
            get { return m_Size; }
            set { m_Size = Mathf.Clamp01(value); }
        }
    }

    public class InputField : Selectable
    {
        [SerializeField]
        private string m_Text = string.Empty;

        private int m_CaretPosition;

        /// <summary>The text typed; setting null keeps an empty text.</summary>
        public string text
        {
            get { return m_Text; }
            set { m_Text = value ?? string.Empty; }
        }

        /// <summary>The caret's index in the text, kept within 0 and the text's length.</summary>
        public int caretPosition
        {
            get { return Mathf.Clamp(m_CaretPosition, 0, m_Text.Length); }
            set { m_CaretPosition = value; }
        }

        public int caretWidth { get; set; } = 1;
    }
}
