/*
 * Finds the camera that renders a canvas and converts world positions to screen space for it,
 * using Camera.main or the canvas's worldCamera depending on render mode.
 */
using UnityEngine;

public static class CanvasExtension
{
	public static Camera GetCamera( this Canvas canvas )
	{
		if (canvas.renderMode == RenderMode.ScreenSpaceOverlay)
			return Camera.main;
		return canvas.worldCamera;
	}

	public static Vector3 CanvasToWorld( this Canvas canvas, Vector3 pos )
	{
		// Overlay canvases already work in screen pixels, so a null camera passes the position's x
		// and y through unchanged.
		if (canvas.renderMode == RenderMode.ScreenSpaceOverlay)
			return RectTransformUtility.WorldToScreenPoint( null, pos );
		return canvas.GetCamera().WorldToScreenPoint( pos );
	}
}
