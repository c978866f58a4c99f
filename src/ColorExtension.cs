/*
 * Returns a copy of a color with only its alpha replaced.
 */
using UnityEngine;

public static class ColorExtension
{
    public static Color ToAlpha(this Color color, float alpha)
    {
        return new Color(color.r, color.g, color.b, alpha);
    }
}
