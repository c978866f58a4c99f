/*
 * Keeps this object on the controller's position every frame and drives three particle systems.
 * Sprint emission is switched by StartSprinting and StopSprinting. Landing particles play on the
 * controller's onTouchGround event. Wall-jump particles play on the frame the controller becomes
 * airborne while jumping off a wall. On first use, the landing and wall-jump systems are
 * unparented and their offset from the animator transform is stored, so each later play puts them
 * back at that offset.
 */
using UnityEngine;

public class NoxParticles : MonoBehaviour
{
	public ParticleSystem sprintParticles;
	public ParticleSystem landingParticles;
	public ParticleSystem wallJumpParticles;

	public bool isSprinting { get; private set; }
	public bool isAirborne { get; private set; }

	private Vector2 landingParticlesOffset;
	private Vector2 wallJumpParticlesOffset;

	/// <summary>
	/// Singletons.noxController must already exist here, since it is used without a null check.
	/// </summary>
	private void Start ()
	{
		Singletons.noxController.onTouchGround += OnLand;
	}

	private void OnDestroy ()
	{
		if (Singletons.noxController != null) {
			Singletons.noxController.onTouchGround -= OnLand;
		}
	}

	private void Update ()
	{
		transform.position = Singletons.noxController.transform.position;
		UpdateAirborneState ();
	}

	public void StartSprinting ()
	{
		if (isSprinting) {
			return;
		}
		isSprinting = true;

		// Simulating in world space lets particles already emitted stay behind as the object
		// moves.
		if (!sprintParticles.isPlaying) {
			sprintParticles.Play ();
		}

		var main = sprintParticles.main;
		main.simulationSpace = ParticleSystemSimulationSpace.World;

		var emission = sprintParticles.emission;
		emission.enabled = true;
		emission.rateOverDistanceMultiplier = 4f;
	}

	/// <summary>
	/// Only emission is turned off, and Stop is not called, so particles already alive finish their
	/// lifetime.
	/// </summary>
	public void StopSprinting ()
	{
		if (isSprinting) {
			isSprinting = false;

			var emission = sprintParticles.emission;
			emission.enabled = false;
			emission.rateOverDistanceMultiplier = 0f;
		}
	}

	/// <summary>
	/// isAirborne mirrors the controller's flag, so the wall-jump burst fires only on the step
	/// where it flips from grounded to airborne.
	/// </summary>
	private void UpdateAirborneState ()
	{
		if (!isAirborne) {
			if (Singletons.noxController.isAirborne) {
				isAirborne = true;
				if (Singletons.noxController.isJumping && Singletons.noxController.isWallJump) {
					if (wallJumpParticles.isPlaying) {
						wallJumpParticles.Stop ();
						wallJumpParticles.Clear ();
					}

					// After SetParent(null) the parent stays null, so the offset is captured only
					// the first time. The wall-jump offset is in the animator's local space, so
					// later plays follow its flip and rotation.
					if (wallJumpParticles.transform.parent != null) {
						wallJumpParticlesOffset = Singletons.noxAnim.anim.transform.InverseTransformPoint (wallJumpParticles.transform.position).ToVector2 ();
						wallJumpParticles.transform.SetParent (null, true);
					}

					var dynParticlesPos = Singletons.noxAnim.anim.transform.TransformPoint (wallJumpParticlesOffset.ToVector3 ());
					dynParticlesPos.z = wallJumpParticles.transform.position.z;
					wallJumpParticles.transform.position = dynParticlesPos;

					wallJumpParticles.Play ();
				}
			}
		} else if (!Singletons.noxController.isAirborne) {
			isAirborne = false;
		}
	}

	private void OnLand ()
	{
		if (landingParticles.isPlaying) {
			landingParticles.Stop ();
			landingParticles.Clear ();
		}

		if (landingParticles.transform.parent != null) {
			// Unlike the wall-jump offset, this one is a plain world-space difference and is not
			// rotated or flipped with the animator.
			landingParticlesOffset = (landingParticles.transform.position - Singletons.noxAnim.anim.transform.position).ToVector2 ();
			landingParticles.transform.SetParent (null, true);
		}

		var dynParticlesPos = Singletons.noxAnim.anim.transform.position + landingParticlesOffset.ToVector3 ();
		// The z of the particle system is kept, so only x and y follow the animator.
		dynParticlesPos.z = landingParticles.transform.position.z;
		landingParticles.transform.position = dynParticlesPos;

		landingParticles.Play ();
	}
}
