/*
 * A wave that, given ActivationData, snaps to the start transform, takes its scale, starts a
 * camera shake, sets the animator's IsActive flag, and then slides toward the target on each fixed
 * update. On reaching the target, or on Deactivate, it stops moving and shaking. It then disables
 * its GameObject either after the next animation or at once. A death teleport moves it back to its
 * initial position and hides it without animation.
 */
using System;
using UnityEngine;

public class AnimusWave : MonoBehaviour
{
	private const int ANIM_LAYER = 0;

	private const string ACTIVE_ANIM_PARAM = "IsActive";

	public CameraShakeParams activationShake = new CameraShakeParams();

	private ActivationData current;

	private TransformData initialPos;

	private UnhandledOperation.Wrapper animWaitOp;

	public Animator cachedAnimator { get; private set; }

	private void Awake()
	{
		cachedAnimator = GetComponentInChildren<Animator>();
		initialPos = new TransformData();
		animWaitOp = new UnhandledOperation.Wrapper();
	}

	private void Start()
	{
		initialPos.SetFromTransform(transform, false, false, true);

		Deactivate(false);

		Singletons.noxState.onDeathTeleport += ResetOnDeath;
	}

	private void OnDestroy()
	{
		activationShake.Stop();
		animWaitOp.SafeCancel();

		if (Singletons.noxState != null)
		{
			Singletons.noxState.onDeathTeleport -= ResetOnDeath;
		}

		if (Singletons.gameUpdate != null)
		{
			Singletons.gameUpdate.onFixedUpdate -= OnPositionUpdate;
		}
	}

	private void ResetOnDeath()
	{
		initialPos.ApplyToTransform(transform);

		Deactivate(false);
	}

	public void Activate(ActivationData data)
	{
		if (data == null || data.startPosition == null || data.targetPosition == null) return;

		// current is the only sign that the update handler is hooked; removing it first keeps a
		// single subscription when Activate is called while already moving.
		if (current != null)
		{
			Singletons.gameUpdate.onFixedUpdate -= OnPositionUpdate;
		}
		animWaitOp.SafeCancel();

		gameObject.SetActive(true);

		current = data;
		current.td.SetFromTransform(data.startPosition, false, false, false);
		current.td.ApplyToTransform(transform);
		transform.localScale = data.localScale;

		activationShake.Start();
		if (cachedAnimator != null)
		{
			cachedAnimator.SetBool(ACTIVE_ANIM_PARAM, true);
		}

		Singletons.gameUpdate.onFixedUpdate += OnPositionUpdate;
	}

	public void Deactivate(bool playAnim = true)
	{
		// Removing a handler that was never added leaves a delegate unchanged, so this is safe to
		// call when idle.
		Singletons.gameUpdate.onFixedUpdate -= OnPositionUpdate;

		current = null;

		activationShake.Stop();
		animWaitOp.SafeCancel();

		if (playAnim && cachedAnimator != null)
		{
			// Any earlier wait was cancelled just above, so only this wait can disable the object.
			animWaitOp = cachedAnimator.WaitForNextAnimation(ANIM_LAYER, null, OnDeactivate_Internal);
			cachedAnimator.SetBool(ACTIVE_ANIM_PARAM, false);
		}
		else
		{
			OnDeactivate_Internal();
		}

	}

	private void OnDeactivate_Internal()
	{
		gameObject.SetActive(false);
	}

	private void OnPositionUpdate(float deltaTime)
	{
		Vector2 targetPos = current.targetPosition.position.ToVector2();
		Vector2 thisPos = transform.position.ToVector2();

		// Example: speed 20 and a step of 0.02 s move at most 0.4 units this step, never past the
		// target.
		Vector2 newPos = Vector2.MoveTowards(thisPos, targetPos, current.speed * deltaTime);

		// Only x and y change; the wave keeps its own z.
		transform.position = newPos.ToVector3(transform.position.z);

		if (LightfallUtilities.IsApproxEqual(newPos, targetPos))
		{
			Deactivate();
		}
	}

	[Serializable]
	public class ActivationData
	{
		public Transform startPosition;
		public Transform targetPosition;
		public float speed = 20f;
		public Vector3 localScale = Vector3.one;

		/// <summary>
		/// Each data object carries its own transform copy, filled from startPosition on every
		/// Activate.
		/// </summary>
		internal TransformData td = new TransformData();
	}
}
