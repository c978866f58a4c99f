/*
 * Keeps the material's texture tiling equal to the object's world scale, so a scale of (3,2)
 * repeats the texture three by two. It runs in edit mode too and updates only when the scale
 * changes.
 */
using UnityEngine;

[ExecuteInEditMode]
public class RepeatSprite : MonoBehaviour {
  Vector3 previousScale;

  Material mat;

  void OnEnable() {
    previousScale = transform.lossyScale;

    mat = GetComponent<Renderer>().material;
    mat.mainTextureScale = new Vector2(previousScale.x, previousScale.y);
  }

  void OnDestroy() {
    mat = null;
  }

  // Update is called once per frame
  void Update() {
    if (previousScale != transform.lossyScale) {
      mat.mainTextureScale = new Vector2(transform.lossyScale.x, transform.lossyScale.y);
      previousScale = transform.lossyScale;
    }
  }
}
