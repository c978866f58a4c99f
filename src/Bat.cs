/*
 * A bat that flies once along a Bezier path after the player enters boxCollider. After moveDelay
 * it advances by path length at a rate read from the speed curve, turns toward its direction of
 * travel, fades out over the last part of the path, and hides at the end. A Blox touching it
 * reports the interaction, plays the death animation, and hides the bat when that animation exits.
 * A player respawn restores its pose, its state, the idle animation and full alpha. The flight
 * loop sound starts flySfxDelay after the charge and is stopped on death, at the end, on respawn
 * and on destroy.
 */
using DarkTonic.MasterAudio;
using UnityEngine;

public class Bat : MonoBehaviour
{
	/// <summary>
	/// Path units per second, keyed by seconds since moving began; the default goes from 0.2 at 0 s
	/// to 0.3 at 1 s.
	/// </summary>
	public AnimationCurve speed = AnimationCurve.EaseInOut(0, 0.2f, 1, 0.3f);

	public CollisionProxy boxCollider;
	public Animator anim;
	public BezierPath2D path;
	public CollisionProxy batCollider;

	public float rotationSpeedOnBezier = 2f;
	public float moveDelay = 0.6f;
	/// <summary>
	/// A fraction of the path length, not a distance.
	/// </summary>
	public float fadeOutAtLength = 0.9f;
	public float flySfxDelay = 0.25f;

	private float pathLength;
	private bool isActivated = false;
	private Transform toMove;
	private Vector2 previousPosition;
	
	private float currentLength;
	private float startTime = 0;
	private bool reachedEnd = false;
	private bool isDead;

	private PlaySoundResult flySfx;

	public string deathAnimTrigger = "Die";

	private TransformData initialPos;

	private TimerWrapper flySfxTimer;
	private UnhandledOperation.Wrapper animWaitOp;

	private const int BAT_ANIM_LAYER = 0;

	private void Awake()
	{
		flySfxTimer = new TimerWrapper();
		animWaitOp = new UnhandledOperation.Wrapper();
	}

	private void Start()
	{
		isDead = false;
		path.InvalidateCache();
		pathLength = path.Length;
		// The child named Bat is what moves; this object stays in place.
		toMove = transform.Find("Bat");
		toMove.position = path.GetPositionAtLength(0);

		previousPosition = toMove.position;
		Vector2 direction = (path.GetPositionAtLength(0.1f) - toMove.position.ToVector2()).normalized;
		// Adds half a turn to the heading, so moving right (0°) gives 180°.
		float angle = Mathf.Atan2(direction.y, direction.x) * Mathf.Rad2Deg + 180;
		toMove.rotation = Quaternion.Euler(0, 0, angle);

		initialPos = new TransformData();
		initialPos.SetFromTransform(toMove, false, false, false);

		Singletons.noxState.onDeathTeleport += OnPlayerRespawn;
		boxCollider.onTriggerEnter2D += Charge;
		batCollider.onTriggerEnter2D += OnTriggerEnter2D;
		batCollider.onCollisionEnter2D += OnCollisionEnter2D;
	}

	private void OnDestroy()
	{
		animWaitOp.SafeCancel();
		StopFlightSFX();

		if (Singletons.noxState != null)
		{
			Singletons.noxState.onDeathTeleport -= OnPlayerRespawn;
		}

		if (boxCollider != null)
		{
			boxCollider.onTriggerEnter2D -= Charge;
		}

		if (batCollider != null)
		{
			batCollider.onTriggerEnter2D -= OnTriggerEnter2D;
			batCollider.onCollisionEnter2D -= OnCollisionEnter2D;
		}
	}

	private void OnPlayerRespawn()
	{
		animWaitOp.SafeCancel();
		StopFlightSFX();

		isActivated = false;
		reachedEnd = false;
		isDead = false;
		toMove.gameObject.SetActive(true);
		initialPos.ApplyToTransform(toMove);
		previousPosition = toMove.position;
		currentLength = 0f;
		startTime = 0f;
		anim.Play("batIdle");
		ColorProxy.SetAllToAlpha(toMove, 1f);
	}

	private void SetInitialPosition()
	{
	}

	private void Update()
	{
		if (!isActivated) return;
		if (reachedEnd) return;
		if (isDead) return;

		// Example: with moveDelay 0.6, nothing moves for 0.6 s after Charge.
		if (Time.time - startTime < moveDelay) return;

		float ratio = currentLength / pathLength;
		if(ratio >= 1)
		{
			reachedEnd = true;
		}

		// Example: half a second after moving begins, the default curve gives 0.25, so at 60 fps
		// this adds about 0.0042 units per frame.
		currentLength += speed.Evaluate(Time.time - (startTime + moveDelay)) * Time.deltaTime;
		toMove.position = path.GetPositionAtLength(currentLength);

		Vector2 direction = (toMove.position.ToVector2() - previousPosition).normalized;
		float angle = Mathf.Atan2(direction.y, direction.x) * Mathf.Rad2Deg + 180;
		// Turns at most rotationSpeedOnBezier degrees per second toward the new heading.
		toMove.rotation = Quaternion.RotateTowards(toMove.rotation, Quaternion.Euler(0, 0, angle), rotationSpeedOnBezier * Time.deltaTime);

		previousPosition = toMove.position;

		if(ratio > fadeOutAtLength)
		{
			// Example: with pathLength 10 and fadeOutAtLength 0.9, fading starts at 9; at length
			// 9.5 the alpha is 1 - 0.5/1 = 0.5, and at 10 it is 0.
			float fadeOutStart = fadeOutAtLength * pathLength;
			float fadeOutLength = currentLength - fadeOutStart;
			float fadeOutRange = pathLength - fadeOutStart;
			float fadeOutValue = 1f - (fadeOutLength / fadeOutRange);
			ColorProxy.SetAllToAlpha(toMove, fadeOutValue);
		}

		if(currentLength >= pathLength)
		{
			StopFlightSFX();
			toMove.gameObject.SetActive(false);
		}
	}

	private void Charge(Collider2D obj)
	{
		if (isDead) return;

		// Only the first player contact starts a charge; OnPlayerRespawn clears the flag.
		if (isActivated) return;
		if (obj.tag != "Player") return;

		isActivated = true;
		startTime = Time.time;

		anim.SetTrigger("isCharging");

		Singletons.audio.PlaySound("Bat_Trigger");
		flySfxTimer.StartAutoTimer(flySfxDelay, OnPlayFlySfx);
	}

	private void OnPlayFlySfx()
	{
		// Stops any earlier loop so only one flight loop plays at a time.
		flySfx.SafeStop();
		flySfx = Singletons.audio.PlaySound("Bat_Flight_Loop");
	}

	private void OnTriggerEnter2D(Collider2D col)
	{
		HandleCollision(col);
	}

	private void OnCollisionEnter2D(Collision2D col)
	{
		HandleCollision(col.collider);
	}

	private void HandleCollision(Collider2D col)
	{
		if (isDead || Singletons.noxState.isDead) return;
		if (!col.CompareTag("Blox")) return;
		
		// A spinning Blox counts as an Attack and a still one as a Destroy.
		Blox.NotifyOfInteraction(this, EInteractionTarget.Enemy_Bat, Singletons.noxBlox.blox.IsBloxInstanceSpinning(col) ? EInteractionMode.Attack : EInteractionMode.Destroy);

		isDead = true;

		StopFlightSFX();

		Singletons.audio.PlaySound("Bat_Die");
		anim.SetTrigger(deathAnimTrigger);

		animWaitOp.SafeCancel();
		// Any earlier wait is cancelled first, so the bat is hidden once, when the next animation
		// exits.
		animWaitOp = anim.WaitForNextAnimation(BAT_ANIM_LAYER, onExit: () =>
		{
			toMove.gameObject.SetActive(false);
		});
	}

	/// <summary>
	/// toMove is assigned in Start, so these menu helpers work only after the bat has started.
	/// </summary>
	[ContextMenu("SetTo1f")]
	private void SetTo1F()
	{
		RendererUtil.SetAllRenderersAlpha(toMove, 1f);
	}

	[ContextMenu("SetTo0f")]
	private void SetTo0F()
	{
		RendererUtil.SetAllRenderersAlpha(toMove, 0f);
	}

	[ContextMenu("SetTo05f")]
	private void SetTo05F()
	{
		RendererUtil.SetAllRenderersAlpha(toMove, 0.5f);
	}

	private void StopFlightSFX()
	{
		flySfxTimer.SafeCancel();
		flySfx.SafeStop();
	}
}
