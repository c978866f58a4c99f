/*
 * Feeds the material's DynamicHeight each frame from the ground's screen position.
 */
using UnityEngine;

using TelmeTra;
public class SimpleMirror : MonoBehaviour
{
	public Transform ground;

	private Camera cam;


	void Start()
	{
		cam = Singletons.camera2d.cam;
	}

	void Update()
	{
		Vector3 viewportPosition = cam.WorldToViewportPoint( ground.position );
		// Maps viewport y to 1 - 2y: 0.5 gives 0, 0 gives 1, and 1 gives -1.
		viewportPosition.y = (0.5f - (1f - viewportPosition.y)) * -2f;
		this.GetComponent<Renderer>().sharedMaterial.SetFloat( "DynamicHeight", viewportPosition.y );
	}
}
