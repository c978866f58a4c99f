/*
 * After Activate, each physics step turns every listed transform, or this object's own when the
 * list is empty, about the z axis by speed times a fixed modifier.
 */
using UnityEngine;

public class ActivableRotate : AbstractActivable {
	
	public float speed;
	public Transform[] toRotate;
	public float totalRotation;

	private bool isActivated;

	void Start() {
		if(toRotate == null || toRotate.Length == 0) {
			toRotate = new Transform[] {this.transform};
		}
	}

	public override void Activate() {
		isActivated = true;
	}

	void FixedUpdate() {
		if(!this.isActivated) return;
		for (int i = 0; i < toRotate.Length; ++i) {
			float rotation = speed * ApplicationData.FIXED_DELTA_TIME_MODIFIER;
			toRotate[i].rotation *= Quaternion.AngleAxis(rotation, Vector3.forward);
			totalRotation += rotation;
		}
	}
}
