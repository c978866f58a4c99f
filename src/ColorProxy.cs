/*
 * Drives a SpriteRenderer colour as a blend of two colours: a palette colour, looked up by name
 * once in Init, and a custom colour, weighted by paletteRatio. Update repaints only when the ratio
 * or the custom colour changed since the last frame. The static helpers push a colour or an alpha
 * down a hierarchy and leave the repaint to each proxy's next Update.
 */
using UnityEngine;

public class ColorProxy : MonoBehaviour
{
		public string paletteName;
		public float customFloat;
		public Color color = Color.white;
		public Color paletteColor;

		[Range(0, 1)]
		public float paletteRatio = 1;

		private SpriteRenderer spriteRenderer;
		private float previousRatio;
		private Color previousColor;

		void Start()
		{
				Init();
		}

		public void Init()
		{
				spriteRenderer = GetComponent<SpriteRenderer>();
				paletteColor = Singletons.palettes.GetColor(paletteName);
				// With no palette name, ratio 1 keeps the Lerp fully on the custom colour, since
				// paletteColor is only the white fallback from GetColor.
				if(string.IsNullOrEmpty(paletteName)) { paletteRatio = 1; }
		}

		void Update()
		{
        if(paletteRatio != previousRatio || color != previousColor) { UpdateColor(); }
		    previousColor = color;
		    previousRatio = paletteRatio;
		}

		public void UpdateColor()
    {
        // The blend runs from the palette colour to the custom colour: ratio 0 gives the palette
        // colour, 1 gives the custom one, and 0.5 gives an even mix.
        var finalColor = Color.Lerp(paletteColor, color, paletteRatio);
        spriteRenderer.color = finalColor;
    }

		public static void SetAllToColor(Transform transform, Color color)
		{
				var colorProxy = transform.GetComponent<ColorProxy>();
				if(colorProxy != null) { colorProxy.color = color; }

				foreach(Transform childTransform in transform)
				{
						SetAllToColor(childTransform,color);
				}
		}

		public static void SetAllToAlpha(Transform transform, float alpha)
		{
				var colorProxy = transform.GetComponent<ColorProxy>();
				// Color is a struct, so it is copied, its alpha changed, and the copy written
				// back; the RGB channels are kept.
				if(colorProxy != null) { var c = colorProxy.color; c.a = alpha; colorProxy.color = c; }

				foreach(Transform childTransform in transform)
				{
						SetAllToAlpha(childTransform, alpha);
				}
		}
}
