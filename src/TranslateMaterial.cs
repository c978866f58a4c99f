using UnityEngine;
using UnityEngine.UI; // add for UI Image support

/// <summary>
/// Scrolls the main texture offset by velocity every frame, not per second, so the speed depends on
/// the frame rate.
/// </summary>
public class TranslateMaterial : MonoBehaviour {

	public Vector2 velocity;

	private Vector2 offset;
	private Mesh mesh;
	private int id;
	private Material mat;

	void Start () {
		id = Shader.PropertyToID("_MainTex");
		//Should be able to handle materials for Mesh Renderers, 2D Renderers and 2D Image components in Canvas
		Renderer renderer = this.GetComponent<Renderer>();
		// renderer.material creates an instance for this renderer; the Image fallback edits
		// whatever material the Image returns.
		if (renderer != null)
			mat = renderer.material;
		else
		{
			Image imageRenderer = this.GetComponent<Image>();
			if (imageRenderer != null)
				mat = imageRenderer.material;
		}
	}

	void Update () {
		offset.x += velocity.x;
		offset.y += velocity.y;

		// Without a Renderer or Image, mat stays null and this call throws every frame.
		mat.SetTextureOffset(id, offset);
	}
}
