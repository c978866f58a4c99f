using UnityEngine;

/// <summary>
/// Handles the behavior of a boss soldier.
/// </summary>
public class A4BossSoldier : MonoBehaviour
{
	private const float DEFAULT_ATTACK_COOLDOWN = 1f;

	private const int ANIM_LAYER = 0;
	private const string ATTACK_ANIM_TRIGGER = "Attack";

	private static readonly int ATTACK_STATE_HASH = Animator.StringToHash("Base.Attack");

	public Animator attackRoot;

	private System.Action onAttackDone;
	private float attackCooldown;
	private TimerWrapper cooldownTimer;

	private UnhandledOperation.Wrapper animWaitOp;

	/// <summary>
	/// Indicates whether the artwork is naturally designed facing left,
	/// so we retain that information even after rotating it.
	/// </summary>
	public bool facesLeftByDefault = true;

	/// <summary>
	/// Gets or sets whether the soldier is conducting an attack.
	/// </summary>
	public bool isAttacking { get; private set; }

	/// <summary>
	/// Gets or sets whether the player is in the attack zone.
	/// </summary>
	public bool isNoxInAttackZone { get; private set; }

	private void Awake()
	{
		isAttacking = false;
		attackCooldown = DEFAULT_ATTACK_COOLDOWN;
		cooldownTimer = new TimerWrapper();

		animWaitOp = new UnhandledOperation.Wrapper();
	}

	private void Start()
	{
		// Unlike OnDestroy, this does not check that noxState exists.
		Singletons.noxState.onDeathTeleport += OnPlayerDeath;
	}

	private void OnDestroy()
	{
		cooldownTimer.SafeCancel();
		animWaitOp.SafeCancel();

		if (Singletons.noxState)
			Singletons.noxState.onDeathTeleport -= OnPlayerDeath;
	}

	private void OnPlayerDeath()
	{
		// No attacks happen until the player enters the attack zone again
		isNoxInAttackZone = false;
	}

	/// <summary>
	/// Sets the duration we wait after an attack before attacking again.
	/// </summary>
	/// <param name="cooldown">Cooldown time in seconds.</param>
	public void SetAttackCooldown(float cooldown)
	{
		attackCooldown = cooldown;
	}

	private void SetAttackDirection(Vector2 dir)
	{
		if (dir.x < 0f)
			FaceLeft();
		else
			FaceRight();

        attackRoot.transform.rotation = LightfallUtilities.DirectionToUpDownRotation(dir);
    }

	private void FaceLeft()
	{
		if (!IsFacingLeft())
			InvertScaleX();
	}

	private void FaceRight()
	{
		if (IsFacingLeft())
			InvertScaleX();
	}

    private bool IsFacingLeft()
    {
        // With facesLeftByDefault, a positive scale means the art faces left; a negative scale
        // flips it.
        return this.facesLeftByDefault ?
			(this.transform.localScale.x >= 0f) :
			(this.transform.localScale.x < 0f);
    }

	private void InvertScaleX()
	{
		Vector3 v = this.transform.localScale;
		v.x = -v.x;
		this.transform.localScale = v;
	}

	private void OnTriggerEnter2D(Collider2D col)
	{
		if (col.CompareTag("Player"))
		{
			isNoxInAttackZone = true;
			Attack();
		}
	}

	private void OnTriggerExit2D(Collider2D col)
	{
		if (col.CompareTag("Player"))
		{
			isNoxInAttackZone = false;
		}
	}

	private void Attack()
	{
		// You can't attack if you're already attacking!
		if (isAttacking)
			return;

		// If the cooldown timer is running, attack only when it's done
		if (cooldownTimer.IsRunningSafe())
		{
			// Removed first so repeated entries during the cooldown queue only one attack.
			onAttackDone -= Attack_Internal;
			onAttackDone += Attack_Internal;
		}
		else
		{
			Attack_Internal();
		}
	}

	private void Attack_Internal()
	{
		// Mark that we're going to attack
		isAttacking = true;

		// Set the attack direction, so that the overlay is facing the right way
		SetAttackDirection(Singletons.noxController.transform.position - attackRoot.transform.position);

		// Play the attack animation and mark it as won't proceed to next anim until done
		animWaitOp.SafeCancel();
		animWaitOp.operation = attackRoot.WaitForAnimation(ATTACK_STATE_HASH, ANIM_LAYER, null, OnAttackAnimationCompleted);
		attackRoot.SetTrigger(ATTACK_ANIM_TRIGGER);
	}

	private void OnAttackAnimationCompleted()
	{
		// Mark the attack down, and start the cooldown timer
		isAttacking = false;
		// The cooldown starts only once the animation ends, so the time between attacks is the
		// animation length plus attackCooldown.
		cooldownTimer.StartAutoTimer(attackCooldown, OnAttackCooldownDone);
	}

	private void OnAttackCooldownDone()
	{
		// First run the action to take when the cooldown is over
		LightfallUtilities.SafeInvokeAndNull(ref onAttackDone);

		// Then, if Nox is in the attack zone, retrigger the attack
		if (isNoxInAttackZone)
			Attack();
	}
}
