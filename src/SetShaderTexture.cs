/*
 * Copies the tex field into a named texture property of a material whenever the field changes,
 * checking once per frame. Start chooses the material, the renderer's own instance or its shared
 * one if none is assigned, and caches the property id.
 */
using TelmeTra;
using UnityEngine;
using Debug = UnityEngine.Debug;

public class SetShaderTexture : MonoBehaviour
{
    public Material mat;
    public Texture2D tex;
    public string matTexName;

    private Texture2D lastTex;
    private int propertyId;

    public bool useMatInstance = true;

    private void Start()
    {
        Renderer r = GetComponent<Renderer>();
        if (mat == null)
        {
            mat = useMatInstance ? r.material : r.sharedMaterial;
        }

        lastTex = tex;
        propertyId = Shader.PropertyToID(matTexName);
    }
    private void Update()
    {
        // A reference compare; lastTex starts equal to tex, so the texture present at Start is
        // never pushed.
        if (tex == lastTex) return;

        Debug.Log("Set tex");
        mat.SetTexture(propertyId, tex);
        lastTex = tex;
    }
}
