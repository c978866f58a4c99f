/*
 * Applies a setting to a transform and then recursively to each child, so the whole hierarchy
 * below it is covered. Visibility switches any Renderer, while color and alpha change only
 * SpriteRenderer components.
 */
using UnityEngine;

public class RendererUtil {
  public static void SetAllRenderersVisibility(Transform transform, bool isVisible) {
    Renderer renderer = transform.GetComponent<Renderer>();

    if (renderer != null)
      renderer.enabled = isVisible;

    foreach(Transform t in transform) {
      SetAllRenderersVisibility(t, isVisible);
    }
  }

  public static void SetAllRenderersColor(Transform transform, Color color) {
    SpriteRenderer renderer = transform.GetComponent<SpriteRenderer>();

    if (renderer != null)
      renderer.color = color;

    foreach(Transform t in transform) {
      SetAllRenderersColor(t, color);
    }
  }

  public static void SetAllRenderersAlpha(Transform transform, float alpha) {
    SpriteRenderer renderer = transform.GetComponent<SpriteRenderer>();

    if (renderer != null) {
      // Color is a struct, so it is copied, changed and assigned back, which keeps the RGB and
      // replaces only alpha.
      Color color = renderer.color;

      color.a = alpha;

      renderer.color = color;
    }

    foreach(Transform t in transform) {
      SetAllRenderersAlpha(t, alpha);
    }
  }
}
