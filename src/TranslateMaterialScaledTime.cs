using UnityEngine;
using UnityEngine.UI; // add for UI Image support

/// <summary>
/// Like TranslateMaterial but velocity is per second of scaled time, so it stops when timeScale is
/// zero.
/// </summary>
public class TranslateMaterialScaledTime : MonoBehaviour {
	
	public Vector2 velocity;
	
	private Vector2 offset;
	private Mesh mesh;
	private int id;
	private Material mat;

	void Start () {
		id = Shader.PropertyToID("_MainTex");
		//Should be able to handle materials for Mesh Renderers, 2D Renderers and 2D Image components in Canvas
		Renderer renderer = this.GetComponent<Renderer>();
		// A Renderer is preferred; the Image is only looked at when there is no Renderer.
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
		offset.x += velocity.x * Time.deltaTime;
		offset.y += velocity.y * Time.deltaTime;
		
		// Without a Renderer or Image, mat stays null and this call throws every frame.
		mat.SetTextureOffset(id, offset);
	}
}
