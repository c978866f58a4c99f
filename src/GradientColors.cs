/*
 * A serializable pair of colours: a default colour and a gradient colour.
 */
using UnityEngine;

[System.Serializable]
public struct GradientColors{
	public Color defaultColor;
	public Color gradientColor;
}
