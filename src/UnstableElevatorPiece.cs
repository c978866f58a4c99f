/*
 * Counts how long the player touches this piece and, when the touch timer completes, raises the
 * static onShouldFall event with this piece. StartFalling then runs fallingOp, which detaches the
 * piece, moves it down each tick and hides it once it leaves the camera view. A death teleport
 * cancels both timers, re-enables the piece, restores its stored transform and clears the animator
 * flags.
 */
using System;
using UnityEngine;

public class UnstableElevatorPiece : MonoBehaviour
{
	private const float OUT_OF_SCREEN_RADIUS = 2.0f;

	public float touchTimeToFall = 2.0f;
	public bool resetTouchTime = true;
	public float fallSpeed = 20.0f;

	[SerializeField]
	private string touchingAnimParam = "IsTouching";

	[SerializeField]
	private string fallingAnimParam = "IsFalling";

	private Animator cachedAnimator;
	private TransformData initialPos;
	private AsyncOperation fallingOp;
	private TimerWrapper touchTimer;

	/// <summary>
	/// Touch calls are ignored for inactive pieces, and a piece counts as inactive both while
	/// disabled and while its fall is running.
	/// </summary>
	public bool isActive
	{
		get { return gameObject.activeSelf && !isFalling; }
	}

	public bool isFalling
	{
		get { return fallingOp.isRunning; }
	}

	/// <summary>
	/// Static, so it is shared by every piece in the scene; listeners get the piece whose touch
	/// timer ran out.
	/// </summary>
	public static event Action<UnstableElevatorPiece> onShouldFall;

	private void Awake()
	{
		fallingOp = new AsyncOperation(this.InitFall, this.Fall, this.FinishFall);
		touchTimer = new TimerWrapper();
	}

	private void Start()
	{
		cachedAnimator = this.GetComponentInHierarchy<Animator>();
		// Saved before any fall, because InitFall unparents the piece and ResetOnDeath must put it
		// back here.
		initialPos.SetFromTransform(transform);

		Singletons.noxState.onDeathTeleport += ResetOnDeath;
	}

	private void OnDestroy()
	{
		fallingOp.SafeCancel();
		touchTimer.SafeCancel();

		Singletons.noxState.onDeathTeleport -= ResetOnDeath;
	}

	private void ResetOnDeath()
	{
		fallingOp.SafeCancel();
		touchTimer.SafeCancel();

		gameObject.SetActive(true);
		initialPos.ApplyToTransform(transform);

		if (cachedAnimator != null)
		{
			cachedAnimator.SetBool(touchingAnimParam, false);
			cachedAnimator.SetBool(fallingAnimParam, false);
		}
	}

	public void StartTouching()
	{
		if (isActive)
		{
			ResumeTimer();
		}
	}

	public void StopTouching()
	{
		if (isActive)
		{
			StopTimer();
		}
	}

	public void ResetOnFallingPieces()
	{
		if (isActive)
		{
			StopTouching();
			// With resetTouchTime set, StopTouching has already cancelled the timer; otherwise it
			// only paused it. This cancel means accumulated touch time is discarded in both modes
			// when another piece falls.
			if (!resetTouchTime)
			{
				touchTimer.SafeCancel();
			}
		}
	}

	private void ResumeTimer()
	{
		// A paused timer keeps the time already touched; otherwise the full touchTimeToFall
		// countdown starts again.
		if (touchTimer.IsRunningSafe())
		{
			touchTimer.SafeUnpause();
		}
		else
		{
			touchTimer.StartAutoTimer(touchTimeToFall, OnTouchedForTime);
		}

		if (cachedAnimator != null)
		{
			cachedAnimator.SetBool(touchingAnimParam, true);
		}
	}

	private void StopTimer()
	{
		// Leaving the piece loses all progress when resetTouchTime is true, and keeps it for the
		// next touch when false.
		if (resetTouchTime)
		{
			touchTimer.SafeCancel();
		}
		else
		{
			touchTimer.SafePause();
		}

		if (cachedAnimator != null)
		{
			cachedAnimator.SetBool(touchingAnimParam, false);
		}
	}

	private void OnTouchedForTime()
	{
		UnstableElevatorPiece.onShouldFall.SafeInvoke(this);
	}

	public void StartFalling()
	{
		fallingOp.SafeReset();
		fallingOp.Run();
	}

	private void InitFall()
	{
		touchTimer.SafeCancel();

		// Detach from parent
		transform.SetParent(null, true);

		if (cachedAnimator != null)
		{
			cachedAnimator.SetBool(fallingAnimParam, true);
		}
	}

	private bool Fall(float deltaTime)
	{
		// Move downwards
		Vector3 position = transform.position;
		// For example, fallSpeed 20 and deltaTime 0.02 move the piece down 0.4 units.
		position.y -= fallSpeed * deltaTime;
		transform.position = position;

		// Check that it is still some distance above of the camera's screen bottom end.
		// If it is below, we can stop because we already reached it.
		position.y += OUT_OF_SCREEN_RADIUS;
		Vector3 viewPos = Singletons.camera2d.cam.WorldToViewportPoint(position);
		// The checked point sits 2 units above the piece, so this returns true only after the
		// piece is that far past the bottom edge of the viewport, or if the point is above the top
		// edge.
		if (viewPos.y < 0.0f || viewPos.y > 1.0f)
		{
			return true;
		}

		return false;
	}

	private bool FinishFall(bool wasCanceled)
	{
		if (!wasCanceled)
		{
			// Only a completed fall hides the piece; a cancelled one leaves it enabled.
			gameObject.SetActive(false);
		}

		return !wasCanceled;
	}
}
