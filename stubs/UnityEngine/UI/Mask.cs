// Stand-in for Unity's UnityEngine.UI mask and mesh-effect types (Mask, BaseMeshEffect, VertexHelper): a Mask names
// the rect that would clip its children; meshes are never built here, so a VertexHelper holds only what an effect puts back.
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    /// <summary>Clips its children to its rect.</summary>
    [RequireComponent(typeof(RectTransform))]
    public class Mask : UIBehaviour
    {
        public RectTransform rectTransform => transform as RectTransform;
    }

    /// <summary>Holds the vertices of a UI mesh being built, three for each triangle.</summary>
    public class VertexHelper
    {
        private readonly List<UIVertex> vertexStream = new List<UIVertex>();

        /// <summary>Replaces the list's content with the mesh's vertices.</summary>
        public void GetUIVertexStream(List<UIVertex> stream)
        {
            stream.Clear();
            stream.AddRange(vertexStream);
        }

        public void Clear()
        {
            vertexStream.Clear();
        }

        /// <summary>Adds the vertices, three for each triangle.</summary>
        public void AddUIVertexTriangleStream(List<UIVertex> verts)
        {
            vertexStream.AddRange(verts);
        }
    }

    /// <summary>Base of the components that change a graphic's mesh while it is built.</summary>
    public abstract class BaseMeshEffect : UIBehaviour
    {
        public abstract void ModifyMesh(VertexHelper vh);
    }
}
