/*
 * A UI mesh effect that recolours every vertex by its height, from bottomColor at the lowest
 * vertex to topColor at the highest. GetColors and SetColors map the two colours to
 * GradientColors' defaultColor and gradientColor.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using System.Collections.Generic;

[AddComponentMenu("UI/Effects/TextGradient")]
public class TextGradient : BaseMeshEffect 
{
    [SerializeField] private Color topColor = Color.white;
    [SerializeField] private Color bottomColor = Color.black;

	private List<UIVertex> vertices = new List<UIVertex>();

	public GradientColors GetColors()
	{
		return new GradientColors
		{
			defaultColor   = topColor,
			gradientColor  = bottomColor
		};
	}

	public void SetColors(GradientColors colors)
	{
		topColor    = colors.defaultColor;
		bottomColor = colors.gradientColor;
	}

	/// <summary>
	/// Reads the mesh as a flat triangle list, recolours it in place, then rebuilds the mesh from
	/// that list.
	/// </summary>
	public override void ModifyMesh(VertexHelper vh) 
	{
		vertices.Clear();
		vh.GetUIVertexStream(vertices);
		ModifyVertices(vertices);
		vh.Clear();
		vh.AddUIVertexTriangleStream(vertices);
	}

	private void ModifyVertices(List<UIVertex> vertexList) 
	{
		if(!IsActive() || vertexList.Count == 0) { return; }

		int       vertexCount = vertexList.Count;
		float minY = vertexList[0].position.y, maxY = vertexList[0].position.y;

		for(int i = 1; i < vertexCount; i++)
		{
			float y = vertexList[i].position.y;

			if(y > maxY) { maxY = y; }
			else if(y < minY) { minY = y; }
		}

		float height = maxY - minY;

		// We don't need try catch because unity color clamps automatically 0-1
		for(int i = 0; i < vertexCount; i++) 
		{
			var v   = vertexList[i];
			// The blend factor is the vertex's height within the span; with minY 0 and maxY 20, a
			// vertex at y 5 gets 0.25, a quarter of the way toward topColor.
			v.color = Color32.Lerp(bottomColor, topColor, (v.position.y - minY) / height);
			vertexList[i] = v;
		}
	}
}
