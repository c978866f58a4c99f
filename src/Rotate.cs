using UnityEngine;
using System.Collections.Generic;

/// <summary>
/// Rotates its targets every physics step but skips the transform work while off camera, and keeps
/// counting the angle so the pose can be rebuilt when it becomes visible again.
/// </summary>
public class Rotate : MonoBehaviour {

	public float speed;
	public Transform[] toRotate;
	public float totalRotation;

	public bool optOutOfOptz = false;
	public bool useBoundsSize = false;
	public Vector2 boundsSize = new Vector2(10,8);
	public Vector2 boundsOffset = Vector2.zero;

	private List<Renderer> cachedRenderers = null;

	private LightFallRect cachedBounds = new LightFallRect();
	private bool isVisible;
	private bool wasVisibleBefore = false;
	private bool hasColliderInChildren = false;
	private Quaternion[] startingRot;

	void Awake()
	{
		this.isVisible = true;
		this.wasVisibleBefore = false;

		// Renderers are gathered once here; renderers added later are not part of the bounds.
		this.cachedRenderers = this.GetComponentsInHierarchy<Renderer>();
		List<Collider2D> colls = this.GetComponentsInHierarchy<Collider2D>();
		// Without any 2D collider in the hierarchy the visibility skipping is turned off and it
		// always rotates.
		this.hasColliderInChildren = (colls != null && colls.Count > 0);
	}

	// Use this for initialization
	void Start () {
		if(toRotate == null || toRotate.Length == 0) {
			toRotate = new Transform[] {this.transform};
		}
		//to fix weird rotation bugs we store the starting rotation.
		//we then re-set the rotation on reactivation using this stored data.
		this.startingRot = new Quaternion[toRotate.Length];
		for(int i=0; i<toRotate.Length; ++i)
		{
			this.startingRot[i] = toRotate[i].rotation;
		}
		this.RefreshCachedBounds();
	}

	void OnEnable()
	{
		if(this.wasVisibleBefore)
		{
			this.SetVisible(true);
		}
	}

	void OnDisable()
	{
		this.wasVisibleBefore = this.isVisible;
		this.SetVisible(false);
	}

	void FixedUpdate()
	{
		this.RefreshVisibility();
		DoRotate(Time.fixedDeltaTime);
	}

	public void RefreshCachedBounds()
	{
		if (this.useBoundsSize)
		{
			// The fixed-size bounds are centred on the position at the time of the call and are
			// not recomputed when the object moves.
			cachedBounds = new LightFallRect(transform.position.ToVector2() - this.boundsSize * 0.5f, this.boundsSize);
		}
		else
		{
			cachedBounds = CalculateAccurateBounds();
			// Computed bounds are grown by three times their width and two and a half times their
			// height, so a 2 by 2 rect grows by 6 and 5 before the offset is applied.
			cachedBounds.Grow(cachedBounds.width * 3, cachedBounds.height * 2.5f);
		}
		cachedBounds.Translate(this.boundsOffset);
	}

	public LightFallRect GetCachedBounds()
	{
		return this.cachedBounds;
	}

	public LightFallRect CalculateAccurateBounds()
	{
		LightFallRect boundingRect = new LightFallRect();
		for (int i = 0; i < this.cachedRenderers.Count; ++i)
		{
			if(this.cachedRenderers[i] != null && this.cachedRenderers[i].gameObject.activeInHierarchy && this.cachedRenderers[i].enabled)
			{
				boundingRect.Encapsulate( this.cachedRenderers[i].bounds );
			}
		}
		return boundingRect;
	}

	public void RefreshVisibility()
	{
		if(!this.isActiveAndEnabled || this.optOutOfOptz || !this.hasColliderInChildren)
		{
			//this code depends on camera, which might not currently exist.
			return;
		}

		// An empty camera rect means no camera, which hides a visible object and never shows a
		// hidden one.
		LightFallRect cameraRect = AnimationDelay.GetGrownCameraRect();
		if (this.isVisible)
		{
			if (cameraRect.IsZeroSize())
			{
				//if there is no camera, can't be on camera.
				this.SetVisible_Internal(false);
			}
			else
			{
				LightFallRect colliderRect = this.GetCachedBounds();
				if(!cameraRect.Overlaps(colliderRect, 0.001f))
				{
					//nothing is overlapping when this is visible, hide it.
					this.SetVisible_Internal(false);
				}
			}
		}
		else if (cameraRect.IsNonZeroSize())
		{
			LightFallRect colliderRect = this.GetCachedBounds();
			if(cameraRect.Overlaps(colliderRect, 0.001f))
			{
				//an object is overlapping when this is not visible, show it.
				this.SetVisible_Internal(true);
			}
		}
	}

	public void SetVisible(bool visible)
	{
		if(this.optOutOfOptz || !this.hasColliderInChildren || visible == this.isVisible)
		{
			return;
		}
		this.SetVisible_Internal(visible);
	}

	private void SetVisible_Internal(bool visible)
	{
		this.isVisible = visible;
		if(this.isVisible)
		{
			//when set visible again, place back in correct rotation.
			for(int i = 0; i < this.toRotate.Length && i < this.startingRot.Length; ++i)
			{
				// The pose is rebuilt from the starting rotation plus the total angle, so it
				// matches what continuous rotation would have shown.
				this.toRotate[i].rotation = this.startingRot[i] * Quaternion.AngleAxis(totalRotation, Vector3.forward);
			}
		}
		else
		{
			//when set invisible, we don't do anything, for no visible effect.
		}
	}

	private void DoRotate(float dt)
	{
		// dt is not used; the step is speed times the fixed-step modifier.
		float rotation = speed * ApplicationData.FIXED_DELTA_TIME_MODIFIER;
		if(this.isVisible)
		{
			for (int i = 0; i < toRotate.Length; ++i) {
				toRotate[i].rotation *= Quaternion.AngleAxis(rotation, Vector3.forward);
			}
			totalRotation += rotation;
		}
		else
		{
			// While hidden only the angle advances, once a step, matching the visible branch so
			// the restored pose lines up.
			totalRotation += rotation;
		}
	}
}
