using UnityEngine;

/// <summary>
/// Runs in edit mode too, so the layer can move while the camera is dragged in the editor.
/// </summary>
[ExecuteInEditMode]
public class GameParallaxLayer : MonoBehaviour {

	/// <summary>
	/// Fraction of the camera's per-step motion applied to this layer; 0 keeps the layer fixed.
	/// </summary>
	public float speedX = 0;						// z = 3 => speed = 1 - 1/3 = 0/67
	public float speedY = 0;						// z = 3 => speed = 1 - 1/3 = 0/67
	public bool moveInOppositeDirection = false;	// Default parallax motion is the same as the camera. This flag inverses it.

	private bool wasInit = false;
	private Transform cameraTransform;
	private Vector3 previousCameraPosition;
	private bool previousMoveParallax;
	private ParallaxOption options;
	private Camera2D.SimpleCamera2D cam;

	public void EnsureInitialization() {
		if (wasInit) {
			return;
		}

		wasInit = true;

		// Needs an object named "GameCamera2D" that carries both SimpleCamera2D and
		// ParallaxOption.
		GameObject cameraObject = GameObject.Find("GameCamera2D");
		cam = cameraObject.GetComponent<Camera2D.SimpleCamera2D>();
		options = cameraObject.GetComponent<ParallaxOption>();
		cameraTransform =  cameraObject.transform;
		previousCameraPosition = cameraTransform.position;
		previousMoveParallax = options.moveParallax;
	}

	void OnDestroy() {
		if(cam != null) {
			cam.RemoveFromList(this);
		}
	}

	/// <summary>
	/// EnsureInitialization must run before this, or options and cameraTransform are still null.
	/// </summary>
	public void Move() {
		if(options.moveParallax == false) {
			previousMoveParallax = options.moveParallax;
			// While parallax is off the baseline keeps following the camera, so turning it back on
			// adds no built-up offset.
			previousCameraPosition = cameraTransform.position;
			return;
		}

		if(previousMoveParallax == false) {
			// Parallax was turned back on since last refresh. We have to make sure to compute the distance the camera
			// traveled during the last motion or else we'll have a 'jump'.
			previousCameraPosition = cameraTransform.position;
		}

		// The camera's change since the last Move, scaled per axis. For example, a camera move of
		// (10,0) with speedX 0.5 shifts the layer by 5.
		Vector3 desiredPosition = cameraTransform.position - previousCameraPosition;
		float moveInOppositeDirectionMultiplier = moveInOppositeDirection ? -1 : 1;

		desiredPosition.x *= speedX * moveInOppositeDirectionMultiplier;
		desiredPosition.y *= speedY * moveInOppositeDirectionMultiplier;

		transform.position += desiredPosition;

		previousMoveParallax = options.moveParallax;
		previousCameraPosition = cameraTransform.position;
	}
}
