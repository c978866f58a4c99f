/*
 * Reacts to non-trigger contacts, received directly or forwarded by a CollisionProxy, by reporting
 * Blox hits, firing the "Die" animator trigger and playing a destroy sound that is stopped if the
 * object is destroyed.
 */
using UnityEngine;
using DarkTonic.MasterAudio;

public class Tear: MonoBehaviour{
	private const string DEATH_ANIM_TRIGGER = "Die";

	[SerializeField]private CollisionProxy tearCollider;
	private Animator cachedAnimator;
	private PlaySoundResult deathSound;

	#region MonoBehaviour methods
	void Awake(){
		if(tearCollider == null)tearCollider = this.GetComponentInHierarchy<CollisionProxy>();
		cachedAnimator = GetComponent<Animator>();
	}
	void Start(){
		if(tearCollider != null){
			// Subscribing in Start comes after Awake has looked up the proxy; OnDestroy removes
			// these handlers.
			tearCollider.onTriggerEnter2D += OnTriggerEnter2D;
			tearCollider.onCollisionEnter2D += OnCollisionEnter2D;
		}
	}
	void OnDestroy(){
		deathSound.SafeStop();

		if(tearCollider != null){
			tearCollider.onTriggerEnter2D -= OnTriggerEnter2D;
			tearCollider.onCollisionEnter2D -= OnCollisionEnter2D;
		}
	}
	void OnTriggerEnter2D(Collider2D col){
		HandleCollision(col);
	}
	void OnCollisionEnter2D(Collision2D col){
		HandleCollision(col.collider);
	}
	#endregion

	void HandleCollision(Collider2D col){
		// Trigger colliders are ignored.
		if(col.isTrigger)return;

		// A spinning Blox instance counts as an attack, any other Blox hit as destroy.
		if(col.CompareTag("Blox"))Blox.NotifyOfInteraction(this, EInteractionTarget.Enemy_Tears, Singletons.noxBlox.blox.IsBloxInstanceSpinning(col)? EInteractionMode.Attack : EInteractionMode.Destroy);

		if(cachedAnimator != null)cachedAnimator.SetTrigger(DEATH_ANIM_TRIGGER);
		deathSound = Singletons.audio.PlaySound("Tear_Destroyed");
	}
}
