/*
 * After Activate, scrolls the mesh's texture coordinates every frame by velocity times frame time;
 * the UV array is read, shifted and written back whole.
 */
using UnityEngine;

public class ActivableTranslateMaterial : AbstractActivable {

	public Vector2 velocity;
	private Mesh mesh;
	private bool isActivated;

	void Start () {
		mesh = transform.GetComponent<MeshFilter>().mesh;
	}

	public override void Activate() {
		isActivated = true;
	}

	void Update () {
		if(!this.isActivated) return;
		Vector2[] nUVs = mesh.uv;
		for(int i=0; i<nUVs.Length; i++) {
			nUVs[i] += velocity * Time.deltaTime;
		}
		mesh.uv = nUVs;
	}
}
