/*
 * Plays a speed-triggered explosion effect and switches the controller into hyperspeed. Speed uses
 * hysteresis: charging starts above buttChargeActivateAboveSpeed and everything resets below
 * buttChargeDeactivateBellowSpeed. While charging, the charge animation is scrubbed by elapsed
 * time, and when the charge completes the effect explodes. isCooledDown is set again only by
 * dropping below the lower speed, so a single run of high speed gives one explosion.
 */
using UnityEngine;

public class NoxFX : MonoBehaviour
{
	public bool isEnabled = true;

	[Header("Speed")]
	public float buttChargeActivateAboveSpeed = 15f;

	public float buttChargeDeactivateBellowSpeed = 10f;

	public float buttChargeDuration = 0.5f;

	public float buttMinDelayBeforeNextExplosion = 0.5f;

	public GameObject speedNoxButtExplosion;

	private float buttChargeStartTime;

	private float buttExplosionStartTime;

	private bool isButtExploding;

	private bool isButtCharging;

	private bool isCooledDown;

	private Animator buttAnimator;

	private NoxCharacterController controller;

	private int HASH_IDLE_STATE = Animator.StringToHash("idle");

	private int HASH_CHARGE_STATE = Animator.StringToHash("charge");

	private int HASH_EXPLODE_TRIGGER = Animator.StringToHash("explode");

	private void Start()
	{
		buttAnimator = speedNoxButtExplosion.GetComponent<Animator>();
		controller = GetComponent<NoxCharacterController>();
		isCooledDown = true;
		// Also blocks charging for buttMinDelayBeforeNextExplosion seconds right after Start.
		buttExplosionStartTime = Time.time;
		if (!isEnabled)
		{
			speedNoxButtExplosion.SetActive(value: false);
		}
	}

	private void Update()
	{
		if (isEnabled)
		{
			HandleButtExplosion();
		}
	}

	private void HandleButtExplosion()
	{
		// Skips all handling, including the low-speed reset, until the minimum delay since the
		// last explosion has passed.
		if (!(Time.time - buttExplosionStartTime < buttMinDelayBeforeNextExplosion))
		{
			float speed = Mathf.Abs(controller.GetVelocity().x);
			if (!isButtCharging && speed > buttChargeActivateAboveSpeed)
			{
				buttChargeStartTime = Time.time;
				isButtCharging = true;
			}
			if (speed < buttChargeDeactivateBellowSpeed)
			{
				isButtCharging = false;
				isButtExploding = false;
				isCooledDown = true;
				controller.isHyperspeed = false;
				buttAnimator.Play(HASH_IDLE_STATE);
			}
			if (isButtCharging && isCooledDown)
			{
				// Normalized time for the charge animation: 0.25 s into a 0.5 s charge gives 0.5.
				float chargeProgress = (Time.time - buttChargeStartTime) / buttChargeDuration;
				buttAnimator.Play(HASH_CHARGE_STATE, 0, chargeProgress);
				if (chargeProgress >= 1f && !isButtExploding)
				{
					buttExplosionStartTime = Time.time;
					isButtCharging = false;
					isButtExploding = true;
					isCooledDown = false;
					controller.isHyperspeed = true;
					buttAnimator.SetTrigger(HASH_EXPLODE_TRIGGER);
				}
			}
		}
	}
}
