/*
 * An enemy that moves in a straight line at moveSpeed along the direction given to SpawnAt,
 * flipping its x scale to face that way. It starts hidden. SpawnAt shows and places it, and
 * Retreat hides it again when the retreat animation ends, or at once if no Animator was found. A
 * spinning Blox touching a drone that can retreat makes it retreat; otherwise, touching the player
 * kills them when killOnContact is set.
 */
using UnityEngine;

public class LargeDrone : BasicAI {
	private const int ANIM_LAYER = 0;

	[Header("Drone")]
	public bool killOnContact = true;
	public float moveSpeed = 15;
	public bool canRetreat { get; private set; }

	[SerializeField] private string retreatAnimTrigger = "Retreat";

	private Animator cachedAnimator;
	private Vector2 currentDir;

	private bool wasLastGoingLeft;

	private UnhandledOperation.Wrapper animWaitOp;

	protected override void Awake() {
		base.Awake();
		animWaitOp = new UnhandledOperation.Wrapper();
	}

	protected override void Start() {
		base.Start();

		cachedAnimator = transform.GetComponentInHierarchy<Animator>();

		wasLastGoingLeft = facesLeftByDefault;

		// Hidden from the start, so the drone appears only through SpawnAt.
		gameObject.SetActive(false);
	}

	private void OnDestroy() {
		animWaitOp.SafeCancel();
	}

	protected override bool IsGoingLeft() {
		// A zero direction keeps the last facing instead of recomputing it from x.
		if (!currentDir.IsApproxEqual(Vector2.zero)) {
			wasLastGoingLeft = currentDir.x < 0;
		}

		return wasLastGoingLeft;
	}

	private void FixedUpdate() {
		if (IsGoingLeft()) {
			if (!IsFacingLeft()) {
				Vector3 newScale = transform.localScale;
				newScale.x = -newScale.x;
				transform.localScale = newScale;
			}
		} else {
			if (!IsFacingRight()) {
				Vector3 newScale = transform.localScale;
				newScale.x = -newScale.x;
				transform.localScale = newScale;
			}
		}

		// Both branches move forward along currentDir, so canRetreat does not change the motion.
		if (canRetreat) {
			MoveForward(Time.fixedDeltaTime);
		} else {
			ChaseNox(Time.fixedDeltaTime);
		}
	}

	private void ChaseNox(float deltaTime) {
		MoveForward(deltaTime);
	}

	private void MoveForward(float deltaTime) {
		transform.position += currentDir.ToVector3() * moveSpeed * deltaTime;
	}

	public void SpawnAt(Vector3 pos, Vector2 dir, bool canBePushedOff = true) {
		// Cancelling a pending retreat wait stops an earlier retreat from hiding the drone that
		// was just respawned.
		animWaitOp.SafeCancel();
		gameObject.SetActive(true);
		cachedCollider.enabled = true;

		transform.position = pos;
		currentDir = dir;
		canRetreat = canBePushedOff;
	}

	public void Retreat() {
		if (cachedAnimator != null) {
			// The collider stays off while the retreat animation plays, so the drone cannot hit
			// anything on its way out.
			cachedCollider.enabled = false;

			animWaitOp.SafeCancel();
			animWaitOp = cachedAnimator.WaitForNextAnimation(ANIM_LAYER, onExit: OnRetreatAnimDone);
			cachedAnimator.SetTrigger(retreatAnimTrigger);
		}
		else {
			OnRetreatAnimDone();
		}
	}

	private void OnRetreatAnimDone() {
		gameObject.SetActive(false);
	}

	private void OnTriggerEnter2D(Collider2D col) {
		HandleCollisionEnter(col);
	}

	private void OnCollisionEnter2D(Collision2D col) {
		HandleCollisionEnter(col.collider);
	}

	private void HandleCollisionEnter(Collider2D col) {
		if (canRetreat && Singletons.noxBlox.blox.IsBloxInstanceSpinning(col)) {
			Blox.NotifyOfInteraction(this, EInteractionTarget.Enemy_Drone, EInteractionMode.Attack);
			Retreat();
		}
		else if (killOnContact && col.CompareTag("Player")) {
			Singletons.noxState.Kill();
		}
	}
}
