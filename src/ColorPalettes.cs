/*
 * Holds an inspector list of named colours and returns the colour of the first entry whose name
 * matches, falling back to white when none does.
 */
using UnityEngine;

[ExecuteInEditMode]
public class ColorPalettes : MonoBehaviour
{
		[System.Serializable]
		public class ColorPaletteData
		{
				public string name;
				public Color color = Color.white;
		}

		public ColorPaletteData[] palettes;

		public Color GetColor(string paletteName)
		{
				for(int i = 0; i < palettes.Length; ++i)
				{
						if(palettes[i].name == paletteName) { return palettes[i].color; }
				}
				return Color.white;
		}
}
