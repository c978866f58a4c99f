/*
 * Disables or destroys its GameObject a set delay after contact with a collider whose tag is in
 * collisionTags, or with any collider when that list is empty. Contacts come from the assigned
 * CollisionProxy if there is one; otherwise they come from this object's own trigger and collision
 * messages. When the delay ends, it plays animTrigger and waits for the next animation, or,
 * without an animator or with useAnim off, goes away at once. With resetOnDeath, a death teleport
 * reactivates it.
 */
using UnityEngine;

[RequireComponent(typeof(Collider2D))]
public class DisableOnContact : MonoBehaviour
{
	public Collider2D cachedCollider { get; private set; }
	public Animator cachedAnimator { get; private set; }

	[Header("Interaction")]
	public bool destroy;
	public float delay;
	public bool resetOnDeath;

	[SerializeField]
	private CollisionProxy proxy;

	[SerializeField]
	private string[] collisionTags = new string[0];

	[Header("Animation")]
	public bool useAnim = true;

	[SerializeField]
	private string animTrigger = "Disable";

	private TimerWrapper delayTimer;
	private UnhandledOperation.Wrapper animWaitOp;

	private const int ANIM_LAYER = 0;

	protected virtual void Awake()
	{
		delayTimer = new TimerWrapper();
		animWaitOp = new UnhandledOperation.Wrapper();
	}

	protected virtual void Start()
	{
		cachedCollider = GetComponent<Collider2D>();
		cachedAnimator = this.GetComponentInHierarchy<Animator>();

		if (proxy != null)
		{
			proxy.onTriggerEnter2D += HandleCollisionEnter;
			proxy.onCollisionEnter2D += HandleProxyCollision;
		}

		// The subscription is kept while the object is inactive, which lets ResetOnDeath bring it
		// back.
		Singletons.noxState.onDeathTeleport += ResetOnDeath;
	}

	protected virtual void OnDestroy()
	{
		delayTimer.SafeCancel();
		animWaitOp.SafeCancel();

		if (proxy != null)
		{
			proxy.onTriggerEnter2D -= HandleCollisionEnter;
			proxy.onCollisionEnter2D -= HandleProxyCollision;
		}

		Singletons.noxState.onDeathTeleport -= ResetOnDeath;
	}

	protected virtual void ResetOnDeath()
	{
		if (resetOnDeath)
		{
			gameObject.SetActive(true);
		}
	}

	private void OnTriggerEnter2D(Collider2D col)
	{
		// Own messages are ignored when a proxy is set, so contacts come from one source only.
		if (proxy == null) HandleCollisionEnter(col);
	}

	private void OnCollisionEnter2D(Collision2D col)
	{
		if (proxy == null) HandleCollisionEnter(col.collider);
	}

	private void HandleProxyCollision(Collision2D col)
	{
		HandleCollisionEnter(col.collider);
	}

	protected virtual void HandleCollisionEnter(Collider2D col)
	{
		if (!IsValidCollider(col)) return;

		delayTimer.StartAutoTimer(delay, Deactivate);
	}

	protected virtual bool IsValidCollider(Collider2D col)
	{
		// A null or empty list accepts every collider.
		if (collisionTags == null || collisionTags.Length <= 0) return true;

		for (int i = 0; i < collisionTags.Length; ++i)
		{
			if (col.CompareTag(collisionTags[i]))
			{
				return true;
			}
		}

		return false;
	}

	private void Deactivate()
	{
		if (useAnim && cachedAnimator != null)
		{
			// Cancels any earlier wait so OnAnimationDone runs once per deactivation.
			animWaitOp.SafeCancel();
			animWaitOp = cachedAnimator.WaitForNextAnimation(ANIM_LAYER, null, OnAnimationDone);
			cachedAnimator.SetTrigger(animTrigger);
		}
		else
		{
			OnAnimationDone();
		}
	}

	private void OnAnimationDone()
	{
		// A destroyed object cannot be reactivated by ResetOnDeath; only the SetActive(false) path
		// can be undone.
		if (destroy)
		{
			Destroy(gameObject);
		}
		else
		{
			gameObject.SetActive(false);
		}
	}
}
