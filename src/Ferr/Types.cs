/*
 * Declares two contracts: one for objects that react to brush painting calls, and one for objects
 * that expose a generated mesh and rebuild it.
 */
using I2.Loc;
using UnityEngine;

namespace Ferr
{
	public interface IBlendPaintable
	{
		bool OverridePainting { get; }

		void OnPaint( Vector3 aBrushPoint, float aBrushSize, float aBrushStrength, Color aColor );
		bool OnSetPaintObject();
		void OnBeginPaint();
		void OnEndPaint();
	}

	public interface IProceduralMesh
	{
		Mesh MeshData { get; }
		MeshFilter MeshFilter { get; }

		void Build( bool aFullBuild );
	}
}
