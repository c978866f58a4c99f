// Stand-in for UnityEngine.RectTransform: a Transform with UI layout values (anchors, pivot, size, offsets);
// the rect follows from the parent's rect, the anchors and sizeDelta, and the anchored position from localPosition.
namespace UnityEngine
{
    public class RectTransform : Transform
    {
        private Vector2 m_AnchorMin = new Vector2(0.5f, 0.5f);
        private Vector2 m_AnchorMax = new Vector2(0.5f, 0.5f);
        private Vector2 m_SizeDelta = new Vector2(100f, 100f);
        private Vector2 m_Pivot = new Vector2(0.5f, 0.5f);

        protected RectTransform()
        {
        }

        public Vector2 anchorMin
        {
            get { return m_AnchorMin; }
            set { KeepAnchoredPosition(() => m_AnchorMin = value); }
        }

        public Vector2 anchorMax
        {
            get { return m_AnchorMax; }
            set { KeepAnchoredPosition(() => m_AnchorMax = value); }
        }

        public Vector2 pivot
        {
            get { return m_Pivot; }
            set { KeepAnchoredPosition(() => m_Pivot = value); }
        }

        public Vector2 sizeDelta
        {
            get { return m_SizeDelta; }
            set { KeepAnchoredPosition(() => m_SizeDelta = value); }
        }

        /// <summary>
        /// This stub keeps only localPosition and works anchoredPosition out from the parent's
        /// current rect on every read. So when a parent RectTransform is resized, the child's
        /// localPosition stays put and its anchoredPosition shifts. In Unity the anchored position
        /// is what stays, and the child moves with its anchors.
        /// </summary>
        public Vector2 anchoredPosition
        {
            get
            {
                Vector3 local = localPosition;
                return new Vector2(local.x, local.y) - AnchorReference();
            }
            set
            {
                Vector2 reference = AnchorReference();
                localPosition = new Vector3(reference.x + value.x, reference.y + value.y, localPosition.z);
            }
        }

        public Vector2 offsetMin
        {
            get { return anchoredPosition - Vector2.Scale(m_SizeDelta, m_Pivot); }
            set
            {
                Vector2 offset = value - offsetMin;
                Vector2 oldPosition = anchoredPosition;
                m_SizeDelta -= offset;
                anchoredPosition = oldPosition + Vector2.Scale(offset, Vector2.one - m_Pivot);
            }
        }

        public Vector2 offsetMax
        {
            get { return anchoredPosition + Vector2.Scale(m_SizeDelta, Vector2.one - m_Pivot); }
            set
            {
                Vector2 offset = value - offsetMax;
                Vector2 oldPosition = anchoredPosition;
                m_SizeDelta += offset;
                anchoredPosition = oldPosition + Vector2.Scale(offset, m_Pivot);
            }
        }

        public Rect rect
        {
            get
            {
                Vector2 size = ParentSize();
                float width = size.x * (m_AnchorMax.x - m_AnchorMin.x) + m_SizeDelta.x;
                float height = size.y * (m_AnchorMax.y - m_AnchorMin.y) + m_SizeDelta.y;
                return new Rect(-m_Pivot.x * width, -m_Pivot.y * height, width, height);
            }
        }

        // Bottom-left, top-left, top-right, bottom-right, in world space.
        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
            if (fourCornersArray == null || fourCornersArray.Length < 4)
            {
                Debug.LogError("Calling GetWorldCorners with an array that is null or has less than 4 elements.");
                return;
            }
            Rect r = rect;
            fourCornersArray[0] = TransformPoint(new Vector3(r.xMin, r.yMin, 0f));
            fourCornersArray[1] = TransformPoint(new Vector3(r.xMin, r.yMax, 0f));
            fourCornersArray[2] = TransformPoint(new Vector3(r.xMax, r.yMax, 0f));
            fourCornersArray[3] = TransformPoint(new Vector3(r.xMax, r.yMin, 0f));
        }

        private Vector2 ParentSize()
        {
            RectTransform parentRect = parent as RectTransform;
            if (parentRect == null)
            {
                return Vector2.zero;
            }
            Rect r = parentRect.rect;
            return new Vector2(r.width, r.height);
        }

        // The point in the parent's space that anchoredPosition is measured from.
        private Vector2 AnchorReference()
        {
            RectTransform parentRect = parent as RectTransform;
            if (parentRect == null)
            {
                return Vector2.zero;
            }
            Rect r = parentRect.rect;
            float x = r.xMin + r.width * (m_AnchorMin.x + (m_AnchorMax.x - m_AnchorMin.x) * m_Pivot.x);
            float y = r.yMin + r.height * (m_AnchorMin.y + (m_AnchorMax.y - m_AnchorMin.y) * m_Pivot.y);
            return new Vector2(x, y);
        }

        private void KeepAnchoredPosition(System.Action change)
        {
            Vector2 kept = anchoredPosition;
            change();
            anchoredPosition = kept;
        }
    }
}
