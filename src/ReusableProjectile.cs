/*
 * Pooled straight-line projectile that deactivates itself when its lifespan runs out or on
 * contact, and can be reset to the pose and direction captured in Awake or by RefreshInitialState.
 * Activate enables the object, which starts the life timer in OnEnable. It can also turn the
 * direction into world space and detach the projectile from its parent. Deactivate by default
 * restores the captured state before disabling.
 */
using UnityEngine;
using System;

public class ReusableProjectile: MonoBehaviour{
	public float speed = 5f;
	public Vector2 direction = new Vector2(1f, 0f);
	public float lifeSpan = 5f;
	public bool destroyOnContact = true;
	public bool destroyOnContactWithBlox = true;

	private TimerWrapper lifeTimer;
	private TransformData initialTransform;
	private Vector2 initialDirection;
	private bool isDirectionAdjusted;
	private Func<Collider2D, bool> contactDestroyCondition;

	#region public methods
	/// <summary>
	/// A non-null destroyCondition overrides destroyOnContact and destroyOnContactWithBlox in
	/// HandleCollisionEnter, and it stays stored for later calls to the other overload.
	/// </summary>
	public void Activate(Func<Collider2D, bool> destroyCondition, bool removeFromParent=true, bool isDirectionLocal=true){
		contactDestroyCondition=destroyCondition;
		Activate(removeFromParent, isDirectionLocal);
	}
	public void Activate(bool removeFromParent=true, bool isDirectionLocal=true){
		// Enabling runs OnEnable, which starts the lifespan timer.
		gameObject.SetActive(true);

		if(isDirectionLocal)AdjustDirectionToLocalRotation();
		if(removeFromParent)transform.SetParent(null, true);
		// Normalizing makes speed mean units per second whatever the vector's length.
		direction.Normalize();
	}
	public void Deactivate(bool resetToInitialPosition=true){
		if(resetToInitialPosition)Reset();
		else gameObject.SetActive(false);
	}
	public bool IsActive(){
		return gameObject.activeSelf;
	}
	public void Reset(){
		initialTransform.ApplyToTransform(transform);
		direction = initialDirection;
		isDirectionAdjusted = false;
		gameObject.SetActive(false);
	}
	public void RefreshInitialState(){
		initialTransform.SetFromTransform(transform);
		initialDirection = direction;
		isDirectionAdjusted = false;
	}
	public void AdjustDirectionToLocalRotation(){
		// The guard stops a second rotation on repeated activation; Reset and RefreshInitialState
		// clear it.
		if(isDirectionAdjusted)return;

		isDirectionAdjusted = true;
		// TransformDirection ignores scale, so mirrored axes are flipped first: with lossyScale.x
		// -1 and no rotation, (1,0) becomes (-1,0).
		if(transform.lossyScale.x < 0f)direction.x = -direction.x;
		if(transform.lossyScale.y < 0f)direction.y = -direction.y;
		direction = transform.TransformDirection(direction.ToVector3()).ToVector2();
	}
	#endregion

	#region MonoBehaviour methods
	void Awake(){
		lifeTimer = new TimerWrapper();
		RefreshInitialState();
	}
	void OnEnable(){
		lifeTimer.StartAutoTimer(
			lifeSpan,
			()=>Deactivate()
		);
	}
	void OnDisable(){
		lifeTimer.SafeCancel();
	}
	void FixedUpdate(){
		// For example, speed 5 with a fixedDeltaTime of 0.02 moves 0.1 units per step.
		transform.position += direction.ToVector3() * speed * Time.fixedDeltaTime;
	}
	void OnCollisionEnter2D(Collision2D col){
		HandleCollisionEnter(col.collider);
	}
	void OnTriggerEnter2D(Collider2D col){
		HandleCollisionEnter(col);
	}
	#endregion

	void HandleCollisionEnter(Collider2D col){
		bool hasHitBlox = col.CompareTag("Blox");
		if(hasHitBlox)Blox.NotifyOfInteraction(this, EInteractionTarget.Projectile_SlimeBullet, EInteractionMode.Block);

		// Priority runs from the custom condition, to destroy on any contact, to destroy only on
		// Blox.
		if(contactDestroyCondition != null){
			if(contactDestroyCondition(col))Deactivate();
		}else if(destroyOnContact){
			Deactivate();
		}else if(destroyOnContactWithBlox && hasHitBlox){
			Deactivate();
		}
	}
}
