/*
 * Blends a palette colour, looked up by name once at Start, with a custom colour by ratio. The
 * blend is recomputed every frame, also in edit mode, and assigned to the SpriteRenderer only when
 * it differs.
 */
using UnityEngine;

[ExecuteInEditMode]
public class PaletteColorProxy : MonoBehaviour
{

		public string paletteName;
		public Color color = Color.white;
		public Color paletteColor;
		private SpriteRenderer spriteRenderer;

		[Range(0, 1)]
		public float ratio;

		void Start()
		{
				spriteRenderer = GetComponent<SpriteRenderer>();

				UpdatePaletteColor();
		}

		void UpdatePaletteColor()
		{
				paletteColor = Singletons.palettes.GetColor(paletteName);
		}

		void Update()
		{
				Color c = Color.Lerp(paletteColor, color, ratio);
				if(spriteRenderer.color != c) { spriteRenderer.color = c; }
		}
}
