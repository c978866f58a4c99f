using UnityEngine;

public class AnimationTiming : MonoBehaviour {
	public float startTime = 0.0f;
	public float speedRatio = 1.0f;
	public string stateName = string.Empty;

	private void Start() {
		Animator anim = this.GetComponent<Animator>();

		// 4/15/2015: unity warns if the string passed in is an empty constant. Avoid warning
		if ( !string.IsNullOrEmpty( this.stateName ) ) {
			// startTime is normalized, so 0.5 starts the state halfway through.
			anim.Play( this.stateName, layer: 0, normalizedTime: this.startTime );
		}

		// 6/30/2015: hack in a little configurable speed for your animating pleasure
		anim.speed = this.speedRatio;
	}
}
