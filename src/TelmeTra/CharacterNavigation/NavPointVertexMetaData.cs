namespace TelmeTra.CharacterNavigation
{
    /// <summary>
    /// Carries whether a nav point can be grabbed through the polygon operations, so points rebuilt
    /// from a union keep it.
    /// </summary>
    public class NavPointVertexMetaData : ComplexPolygon.MetaData
    {
        public bool isGrabbable;

        public NavPointVertexMetaData(bool isGrabbable)
        {
            this.isGrabbable = isGrabbable;
        }

        /// <summary>
        /// A vertex shared by two outlines stays grabbable only if both allow it.
        /// </summary>
        public override void Combine(ComplexPolygon.MetaData other)
        {
            NavPointVertexMetaData navOther = other as NavPointVertexMetaData;
            if (navOther != null)
            {
                isGrabbable = isGrabbable && navOther.isGrabbable;
            }
        }

        public override ComplexPolygon.MetaData Copy()
        {
            return new NavPointVertexMetaData(isGrabbable);
        }
    }
}
