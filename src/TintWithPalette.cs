/*
 * At Start, looks up one palette colour by name and assigns it to every listed SpriteRenderer.
 * With no name set, it logs an error and tints nothing.
 */
using UnityEngine;

public class TintWithPalette : MonoBehaviour
{
		public string paletteName;
		public SpriteRenderer[] renderersToTint;

		void Start()
		{
				if(string.IsNullOrEmpty(paletteName))
				{
						Debug.LogError("Property 'paletteName' must be set on the TintWithPalette component of '" + gameObject.name + "'");
						return;
				}

				SetTint();
		}

		void SetTint()
		{
				var color = Singletons.palettes.GetColor(paletteName);
				for(int i = 0; i < renderersToTint.Length; ++i)
				{
						renderersToTint[i].color = color;
				}
		}
}
