using UnityEngine;
using System.Runtime.CompilerServices;

namespace FerrPoly2Tri
{
	/// <summary>
	/// Collinear covers a zero-area turn, where neither winding applies.
	/// </summary>
	public enum Orientation
	{
		CW,
		CCW,
		Collinear
	}

	/// <summary>
	/// DTSweep is the only member, so it is also the default value.
	/// </summary>
	public enum TriangulationAlgorithm
	{
		DTSweep
	}

	/// <summary>
	/// Polygon point ordering.
	/// </summary>
	public enum TriangulationMode
	{
		/// <summary>
		/// Example: nothing, simple 5-point polygon, super complex murder polygon
		/// </summary>
		Unconstrained,

		Constrained,

		/// <summary>
		/// Allows cavities inside polygon. Cavity polygons require Counter-clockwise order, as to not appear as filled polygons.
		/// </summary>
		Polygon
	}
}
