/*
 * Runs the camera image through a material built from the Hidden/DitherPostProcess shader, in edit
 * mode as well as play mode.
 */
using UnityEngine;

[ExecuteInEditMode]
public class DitherEffect : MonoBehaviour
{
    private Material material;

    void Awake()
    {
        material = new Material(Shader.Find("Hidden/DitherPostProcess"));
    }

    void OnRenderImage(RenderTexture source, RenderTexture destination)
    {
        Graphics.Blit(source, destination, material);
    }

}
