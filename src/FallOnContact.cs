/*
 * Makes a navigable platform fall after a delay once the player touches it, through navigation
 * sweeps, trigger overlaps or physics contacts, each filtered by which sides are enabled. Fall
 * starts a one-shot timer whose DoFall turns the kinematic, frozen body into a dynamic one with
 * gravity and a random spin, then raises onFall. A platform under a FallingPlatformGroup skips its
 * own contact handling and sound and starts deactivated. On the player's death teleport, the
 * platform can return to its starting pose and state.
 */
using UnityEngine;
using System;
using TelmeTra.CharacterNavigation;

[RequireComponent(typeof(Rigidbody2D))]
public class FallOnContact : DynamicNavigationArea, INavigationHitPropagator {
    public event Action<FallOnContact> onFall;

	public bool isFallTriggered { get; private set; }
	public bool hasFallen { get; private set; }

	public bool resetOnPlayerDeath = true;
	public float delay = 0.5f;
	public RangeInt torque = new RangeInt(-5, 5);
	public PlayAudioParams sound = new PlayAudioParams();
	public bool detectOnTop = true;
	public bool detectOnBottom = true;
	public bool detectOnLeft = true;
	public bool detectOnRight = true;
	float defaultGravityScale;

	private Vector3 startPosition;
	private Vector3 startScale;
	private Quaternion startRotation;
	private Rigidbody2D body;
	private FallingPlatformGroup parent;
	private TimerWrapper fallTimer;

	private void Awake() {
		fallTimer = new TimerWrapper();
	}

	protected override void Start () {
		base.Start();

		body = GetComponent<Rigidbody2D> ();
		parent = this.GetParent<FallingPlatformGroup>();
		startPosition = transform.position;
		startScale = transform.localScale;
		startRotation = transform.rotation;
		// Read before SetStartValues sets gravityScale to zero, so DoFall can restore the body's
		// configured gravity.
		defaultGravityScale = body.gravityScale;
		SetStartValues();
		if (parent != null) {
			Deactivate ();
		}
		Singletons.noxState.onDeathTeleport += ResetOnDeath;
	}

    protected override void OnDestroy() {
        fallTimer.SafeCancel();
        if(Singletons.noxState != null) {
            Singletons.noxState.onDeathTeleport -= ResetOnDeath;
        }
		base.OnDestroy();
	}

	private void ResetOnDeath() {
		if(resetOnPlayerDeath) {
			// Cancels a pending fall so it can't fire after the reset. Grouped platforms are not
			// reactivated here.
			fallTimer.SafeCancel();
			isFallTriggered = false;
			hasFallen = false;

			transform.position = startPosition;
			transform.localScale = startScale;
			transform.rotation = startRotation;
			SetStartValues();
			if(parent == null) {
				SetActive(activateOnStart);
			}
		}
	}

	private void SetStartValues() {
		body.gravityScale = 0;
		body.constraints = RigidbodyConstraints2D.FreezeRotation;
		body.bodyType = RigidbodyType2D.Kinematic;
		body.velocity = Vector2.zero;
	}

    public void OnNavigationHit(AreaNavigator navigator, AreaNavigator.SweepHitWrapper hit) {
        if(parent != null) return;

        if(navigator.collider.CompareTag("Player")) {
            // Only the first matching side check runs, and a ground hit counts as contact from
            // above.
            if(detectOnTop && hit.type == AreaNavigator.EHitType.Ground) {
                Fall();
            } else if(detectOnLeft && hit.hit.normal.x > 0.25f && hit.type == AreaNavigator.EHitType.Wall) {
                Fall();
            } else if(detectOnRight && hit.hit.normal.x < 0.25f && hit.type == AreaNavigator.EHitType.Wall) {
                Fall();
            } else if(detectOnBottom && hit.hit.normal.y < 0.25f && hit.type == AreaNavigator.EHitType.Ceiling) {
                Fall();
            }
        }
    }

    public void OnNavigationBodyAABBHit(NavigationBody body, NavAABBSweepHit hit) { }

    public void OnNavigationBodyCircleHit(NavigationBody body, NavCircleSweepHit hit) { }

    void OnTriggerEnter2D(Collider2D other) {
		if(parent != null) return;

        // Any player overlap with a trigger collider starts a fall, whatever the side flags say.
        if(other.CompareTag("Player")) {
            Fall();
        }
	}

	void OnCollisionEnter2D(Collision2D other) {
		if(parent != null) return;
		if(!other.gameObject.CompareTag ("Player")) return;

		// Each contact normal is compared with a 0.2 threshold. Several contacts can call Fall,
		// but only the first call starts the timer.
		foreach(var contact in other.contacts) {
			if (contact.normal.y > .2f && detectOnBottom) {
				Fall ();
			} else if (contact.normal.x  > .2f && detectOnLeft) {
				Fall ();
			} else if (contact.normal.x  < -.2f && detectOnRight) {
				Fall ();
			} else if (contact.normal.y  < -.2f && detectOnTop) {
				Fall ();
			}
		}
	}

	public void Fall() {
		Fall(delay);
	}

	public void Fall(float aDelay) {
		// isFallTriggered makes repeat calls do nothing until ResetOnDeath clears it.
		if(!isFallTriggered) {
			isFallTriggered = true;
			if(parent == null) {
				sound.PlayFromStart();
			}
			fallTimer.StartAutoTimer(aDelay, DoFall );
		}
	}


	/// <summary>
	/// A direct call skips both the delay and the isFallTriggered guard.
	/// </summary>
	public void DoFall() {
		body.bodyType = RigidbodyType2D.Dynamic;
		body.gravityScale = defaultGravityScale;
		body.constraints = RigidbodyConstraints2D.None;
		body.AddTorque(UnityEngine.Random.Range(torque.min, torque.max), ForceMode2D.Impulse);
		Deactivate ();
		hasFallen = true;

        onFall.SafeInvoke(this);
	}
}
