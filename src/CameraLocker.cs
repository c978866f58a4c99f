/*
 * Toggle that, while active, takes free movement away from the camera, shows two blocking walls
 * and parks the camera on an anchor square where it keeps wobbling. Activating glides the camera
 * to the anchor over moveToCenterTime, and a timer then calls OnReachedPosition. That callback
 * re-arms itself every wobbleTime and nudges the camera a fixed distance toward a random point in
 * the square. Deactivating cancels the timer, stops the current camera move and gives movement
 * back to the camera.
 */
using UnityEngine;

public class CameraLocker : InteractibleToggle {
	//------------------------------------------------------------------//
	// MEMBERS															//
	//------------------------------------------------------------------//
	public RandomPointInSquare anchor = null;
	public float moveToCenterTime = 2f;
	public float wobbleTime = 1f;
	public float wobbleDistance = 3f;

	public Transform leftWall = null;
	public Transform rightWall = null;

	/// <summary>
	/// Drives the glide-then-wobble loop; it is cancelled on deactivation and on destroy, so the
	/// loop stops when the toggle turns off or the object goes away.
	/// </summary>
	TimerWrapper moveTimer = null;
	/// <summary>
	/// Target of the last move. Each wobble is measured from here, not from the camera's actual
	/// position, so steps chain from one target to the next.
	/// </summary>
	Vector2 previousCameraPos = Vector2.zero;
	int wobbleCount = 0;

	//------------------------------------------------------------------//
	// GENERIC METHODS													//
	//------------------------------------------------------------------//
	protected override void Start() {
		base.Start();
		moveTimer = new TimerWrapper();

		// Walls start out matching the initial toggle state.
		if (leftWall != null)
			leftWall.gameObject.SetActive(isInteracting);
		if (rightWall != null)
			rightWall.gameObject.SetActive(isInteracting);
	}

	void OnDestroy() {		
		moveTimer.SafeCancel();
		moveTimer = null;
	}

	//------------------------------------------------------------------//
	// CONTROLLED METHODS												//
	//------------------------------------------------------------------//
	public override void Activate() {
		base.Activate();
		// isInteracting is read after base.Activate, so free movement is off exactly while the
		// lock is on.
		Singletons.camera2d.allowMovement = !isInteracting;

		if (isInteracting) {
			StartCameraMove();
		} else {
			moveTimer.SafeCancel();
			Singletons.camera2d.StopCurrentMove();
		}

		if (leftWall != null)
			leftWall.gameObject.SetActive(isInteracting);
		if (rightWall != null)
			rightWall.gameObject.SetActive(isInteracting);
	}

	void StartCameraMove() {
		moveTimer.StartAutoTimer(moveToCenterTime, OnReachedPosition, true, GameUpdate.ETimerType.Time);

		Singletons.camera2d.MoveTo(anchor.transform.position, moveToCenterTime, ETweenFunctions.QuadEaseOut);
		previousCameraPos = anchor.transform.position;
		wobbleCount++;
	}

	void OnReachedPosition() {
		moveTimer.SafeCancel();

		// Re-arms the same callback, so wobbles keep coming every wobbleTime until the timer is
		// cancelled.
		moveTimer.StartAutoTimer(wobbleTime, OnReachedPosition, true, GameUpdate.ETimerType.Time);

		// Example: previous target (0,0), random point (4,3), wobbleDistance 3: the direction
		// normalizes to (0.8,0.6), giving a new target of (2.4,1.8). If the random point equals
		// the previous target, the normalized vector is zero and the camera stays put.
		Vector2 random = anchor.GetRandomPoint();
		Vector2 direction = random - previousCameraPos;
		Vector2 directionNorm = direction.normalized;
		Vector2 wobble = directionNorm * wobbleDistance;
		Vector2 camPos = wobble + previousCameraPos;
		Singletons.camera2d.MoveTo(camPos, wobbleTime, ETweenFunctions.QuadEaseInOut);
		previousCameraPos = camPos;
		wobbleCount++;
	}
}
