/*
 * Builds an opaque colour whose red, green and blue channels are each drawn separately from
 * Random.Range(min, max).
 */
using UnityEngine;

public class ColorUtil
{

		public static Color GetRandomColor(float min, float max)
		{
				float r = Random.Range(min,max);
				float g = Random.Range(min,max);
				float b = Random.Range(min,max);
				return new Color(r,g,b);
		}
}
