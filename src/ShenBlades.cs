/*
 * An enemy that wakes when the player enters a separate trigger, then closes both doors and chases
 * the player. It attacks on a repeating timer, and a hit on the player kills them. It takes on an
 * element by touching a collider tagged with that element's name. An attack that hits the statue
 * of the matching element breaks it, records the element and clears it. Breaking one statue per
 * element completes the fight, reopens the doors and sets a static flag that the statues also
 * read. A death teleport resets all progress unless the fight is complete.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class ShenBlades : BasicAI
{
	public enum EElement
	{
		None,
		EarthElement,
		FireElement,
		LightningElement,
		WaterElement
	}

	private const int ANIM_LAYER = 0;

	public float moveSpeed = 10f;

	public float attackDelay = 5f;

	public float attackRadius = 1.25f;

	public Vector2 attackOffset = new Vector2(1.25f, 0.1f);

	[SerializeField]
	private LayerMask attackMask = -1;

	public float closeRangeAttackCooldown = 2f;

	public bool attackWhenCloseToNox = true;

	[SerializeField]
	private InteractibleToggle leftDoor;

	[SerializeField]
	private InteractibleToggle rightDoor;

	[SerializeField]
	private CollisionProxy trigger;

	[SerializeField]
	private string awakeAnimParam = "IsAwake";

	[SerializeField]
	private string attackAnimTrigger = "Attack";

	[SerializeField]
	private string failAttackAnimTrigger = "FailAttack";

	[SerializeField]
	private string elementAnimParam = "Element";

	[SerializeField]
	private string finishAnimTrigger = "Finish";

	private int brokenStatues;

	private int numElements;

	private bool hasAttackHit;

	private bool wasLastGoingLeft;

	private bool canAttackInCloseRange;

	private HashSet<EElement> completedElements;

	private Animator cachedAnimator;

	private TransformData initialPosition;

	private TimerWrapper attackTimer;

	private TimerWrapper attackCooldownTimer;

	private UnhandledOperation.Wrapper wakeWaitOp;

	private UnhandledOperation.Wrapper attackWaitOp;

	public static bool wasCompleted
	{
		get;
		private set;
	}

	public bool isActive
	{
		get;
		private set;
	}

	public bool isAttacking
	{
		get;
		private set;
	}

	public EElement currentElement
	{
		get;
		private set;
	}

	protected override void Awake()
	{
		base.Awake();
		completedElements = new HashSet<EElement>();
		attackTimer = new TimerWrapper();
		attackCooldownTimer = new TimerWrapper();
		wakeWaitOp = new UnhandledOperation.Wrapper();
		attackWaitOp = new UnhandledOperation.Wrapper();
	}

	protected override void Start()
	{
		base.Start();
		// The flag is static, so it is reset here so that each new instance starts unfinished.
		wasCompleted = false;
		// None is excluded from the count, so 5 names give 4 statues to break.
		numElements = Enum.GetNames(typeof(EElement)).Length - 1;
		wasLastGoingLeft = facesLeftByDefault;
		canAttackInCloseRange = true;
		cachedAnimator = LightfallExtensions.GetComponentInHierarchy<Animator>(this);
		initialPosition.SetFromTransform(base.transform);
		trigger.onTriggerEnter2D += OnEnterActivationTrigger;
		Singletons.noxState.onDeathTeleport += ResetOnDeath;
	}

	private void OnDestroy()
	{
		attackTimer.SafeCancel();
		attackCooldownTimer.SafeCancel();
		wakeWaitOp.SafeCancel();
		attackWaitOp.SafeCancel();
		if (trigger != null)
		{
			trigger.onTriggerEnter2D -= OnEnterActivationTrigger;
		}
		Singletons.noxState.onDeathTeleport -= ResetOnDeath;
	}

	private void ResetOnDeath()
	{
		// A completed fight is kept across deaths.
		if (wasCompleted)
		{
			return;
		}
		attackTimer.SafeCancel();
		attackCooldownTimer.SafeCancel();
		wakeWaitOp.SafeCancel();
		attackWaitOp.SafeCancel();
		completedElements.Clear();
		isActive = false;
		isAttacking = false;
		SwitchElement(EElement.None);
		brokenStatues = 0;
		hasAttackHit = false;
		wasLastGoingLeft = facesLeftByDefault;
		canAttackInCloseRange = true;
		initialPosition.ApplyToTransform(base.transform);
		ToggleDoors(true);
		if (cachedAnimator != null)
		{
			cachedAnimator.SetBool(awakeAnimParam, false);
			cachedAnimator.SetBool(attackAnimTrigger, false);
			cachedAnimator.SetBool(failAttackAnimTrigger, false);
		}
	}

	private void OnTriggerStay2D(Collider2D col)
	{
		HandleCollisionStay(col);
	}

	private void OnCollisionStay2D(Collision2D col)
	{
		HandleCollisionStay(col.collider);
	}

	private void HandleCollisionStay(Collider2D col)
	{
		// No close-range attack or element pickup happens while the enemy is asleep, finished or
		// mid-attack.
		if (!isActive || wasCompleted || isAttacking)
		{
			return;
		}
		// Contact with the player triggers an attack at once, then blocks further close-range
		// attacks for closeRangeAttackCooldown seconds (2 by default).
		if (attackWhenCloseToNox && canAttackInCloseRange && col.CompareTag("Player"))
		{
			canAttackInCloseRange = false;
			Attack();
			attackCooldownTimer.StartAutoTimer(closeRangeAttackCooldown, delegate
			{
				canAttackInCloseRange = true;
			}, true, GameUpdate.ETimerType.Time);
		}
		else
		{
			// Only one element is held at a time; a new one can be taken only after the current
			// one is spent on its statue.
			if (currentElement != EElement.None)
			{
				return;
			}
			Type elementType = typeof(EElement);
			EElement[] values = (EElement[])Enum.GetValues(elementType);
			string[] names = Enum.GetNames(elementType);
			// Values and names are paired by index, so the lengths are checked before the loop.
			if (values.Length != names.Length)
			{
				return;
			}
			for (int i = 0; i < values.Length; i++)
			{
				// The tag must equal the enum name, for example FireElement, and completed
				// elements cannot be taken again.
				if (values[i] != EElement.None && !completedElements.Contains(values[i]) && col.CompareTag(names[i]))
				{
					SwitchElement(values[i]);
					break;
				}
			}
		}
	}

	private void OnEnterActivationTrigger(Collider2D col)
	{
		if (!isActive && !wasCompleted && col.CompareTag("Player"))
		{
			if (cachedAnimator != null)
			{
				// The previous wait is cancelled before its wrapper is replaced.
				wakeWaitOp.SafeCancel();
				// Activate runs once the animator reaches its next animation after the awake
				// parameter is set; without an animator it runs at once.
				wakeWaitOp = cachedAnimator.WaitForNextAnimation(ANIM_LAYER, null, Activate);
				cachedAnimator.SetBool(awakeAnimParam, true);
			}
			else
			{
				Activate();
			}
		}
	}

	private void Attack()
	{
		// The pending timed attack is cancelled so that a close-range attack does not overlap it.
		attackTimer.SafeCancel();
		isAttacking = true;
		hasAttackHit = false;
		if (cachedAnimator != null)
		{
			attackWaitOp.SafeCancel();
			// When the next animation is reached, the hit is resolved (a no-op if it already
			// landed), attacking ends, and the next attack is scheduled attackDelay seconds later.
			attackWaitOp = cachedAnimator.WaitForNextAnimation(ANIM_LAYER, null, delegate
			{
				OnAttackHit(null);
				isAttacking = false;
				attackTimer.StartAutoTimer(attackDelay, Attack, true, GameUpdate.ETimerType.Time);
			});
			cachedAnimator.SetTrigger(attackAnimTrigger);
		}
		else
		{
			OnAttackHit(null);
			isAttacking = false;
			attackTimer.StartAutoTimer(attackDelay, Attack, true, GameUpdate.ETimerType.Time);
		}
	}

	private void OnAttackHit(AnimationEvent e)
	{
		// hasAttackHit limits each attack to one hit test, even if OnAttackHit is called more than
		// once.
		if (isAttacking && !hasAttackHit)
		{
			hasAttackHit = true;
			// The x offset is mirrored when the enemy moves against its default facing: (1.25,
			// 0.1) becomes (-1.25, 0.1).
			Vector2 offset = (IsGoingLeft() == facesLeftByDefault) ? attackOffset : new Vector2(0f - attackOffset.x, attackOffset.y);
			// isAttacking is true here, so IsGoingLeft returns the side cached at the start of the
			// attack.
			Collider2D[] hits = Physics2D.OverlapCircleAll(base.transform.position.ToVector2() + offset, attackRadius, attackMask.value);
			for (int i = 0; i < hits.Length; i++)
			{
				HandleAttackCollision(hits[i]);
			}
		}
	}

	private void HandleAttackCollision(Collider2D col)
	{
		if (col.CompareTag("Player"))
		{
			// The return only skips statue handling for this collider; the loop in OnAttackHit
			// still handles the other hits.
			Singletons.noxState.Kill();
			return;
		}
		ShenElementalStatue statue = col.GetComponent<ShenElementalStatue>();
		if (!(statue != null) || statue.elementToDestroy == EElement.None)
		{
			return;
		}
		// A matching statue is recorded, broken and clears the element, and the fourth break
		// completes the fight. A statue of another element only plays the fail animation.
		if (currentElement == statue.elementToDestroy)
		{
			completedElements.Add(currentElement);
			statue.Activate();
			SwitchElement(EElement.None);
			if (++brokenStatues >= numElements)
			{
				Complete();
			}
		}
		else if (cachedAnimator != null)
		{
			cachedAnimator.SetTrigger(failAttackAnimTrigger);
		}
	}

	private void FixedUpdate()
	{
		if (!isActive || wasCompleted || isAttacking)
		{
			return;
		}
		// The enemy moves toward the player in the plane, and each step is capped at the remaining
		// distance so it never overshoots. With speed 10 and a 0.02 s step, it moves 0.2 units, or
		// less when closer.
		Vector3 direction = Singletons.noxController.transform.position - base.transform.position;
		direction.z = 0f;
		float magnitude = direction.magnitude;
		// The guard avoids dividing by zero when the enemy is on top of the player.
		if (!LightfallUtilities.IsApproxEqual(magnitude, 0f))
		{
			direction /= magnitude;
		}
		base.transform.position += direction * Mathf.Clamp(moveSpeed * Time.fixedDeltaTime, 0f, magnitude);
		// The x scale is negated whenever the facing reported by the base class differs from the
		// movement side.
		if (IsGoingLeft())
		{
			if (!IsFacingLeft())
			{
				Vector3 localScale = base.transform.localScale;
				localScale.x = 0f - localScale.x;
				base.transform.localScale = localScale;
			}
		}
		else if (!IsFacingRight())
		{
			Vector3 localScale = base.transform.localScale;
			localScale.x = 0f - localScale.x;
			base.transform.localScale = localScale;
		}
	}

	protected override bool IsGoingLeft()
	{
		if (!isAttacking)
		{
			// Direction is refreshed only outside attacks, which freezes facing and the attack
			// side mid-swing.
			wasLastGoingLeft = (Singletons.noxController.transform.position.x < base.transform.position.x);
		}
		return wasLastGoingLeft;
	}

	private void Activate()
	{
		isActive = true;
		ToggleDoors(false);
		// The first attack comes attackDelay seconds after waking, 5 by default.
		attackTimer.StartAutoTimer(attackDelay, Attack, true, GameUpdate.ETimerType.Time);
	}

	private void SwitchElement(EElement element)
	{
		if (currentElement != element)
		{
			currentElement = element;
			if (cachedAnimator != null)
			{
				// The animator receives the enum ordinal, from None = 0 to WaterElement = 4.
				cachedAnimator.SetInteger(elementAnimParam, (int)element);
			}
		}
	}

	private void ToggleDoors(bool open)
	{
		// Activate is called only on a door whose isInteracting differs from the requested value,
		// so a door already in that state is left alone.
		if (leftDoor != null && leftDoor.isInteracting != open)
		{
			leftDoor.Activate();
		}
		if (rightDoor != null && rightDoor.isInteracting != open)
		{
			rightDoor.Activate();
		}
	}

	private void Complete()
	{
		// Completion runs once, cancels every pending timer and wait, and reopens the doors.
		if (!wasCompleted)
		{
			wasCompleted = true;
			attackTimer.SafeCancel();
			attackCooldownTimer.SafeCancel();
			wakeWaitOp.SafeCancel();
			attackWaitOp.SafeCancel();
			ToggleDoors(true);
			if (cachedAnimator != null)
			{
				cachedAnimator.SetTrigger(finishAnimTrigger);
			}
		}
	}
}
