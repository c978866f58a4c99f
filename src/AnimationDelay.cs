/*
 * Pauses an Animator while its bounds lie outside a grown camera rectangle. When it comes back
 * into view, it replays the configured state at the phase it would have reached had it run without
 * pause since Start. All components sharing one Animator are grouped in a static multimap. Only
 * the visibility handler tests bounds each Update, or each FixedUpdate in AnimatePhysics mode, and
 * pushes the result to the others. Start measures the clip length by briefly playing `stateName`
 * and then restoring the initial state, then schedules the first play after `delay`.
 */
using UnityEngine;

public class AnimationDelay : MonoBehaviour
{
    /// <summary>
    /// Margins passed to `Grow` on the camera viewport before every overlap test.
    /// </summary>
    private const float CAM_GROWTH_X = 5f;
    private const float CAM_GROWTH_Y = 5f;

    public bool resetOnDeath = false;
    public float delay = 0f;
    public string stateName = string.Empty;
    public int layer = 0;

    /// <summary>
    /// When true, this instance never pauses, is never paused by a handler, and ignores
    /// `SetVisible`.
    /// </summary>
    public bool optOutOfOptz = false;
    /// <summary>
    /// Chooses a fixed `boundsSize` centred on the transform instead of bounds gathered from
    /// renderers.
    /// </summary>
    public bool useBoundsSize = false;
    
    /// <summary>
    /// Each entry's initial state is refreshed once in Start; entries are not null-checked.
    /// </summary>
    public AnimateOnActivation[] linkedAnimOnActivation = new AnimateOnActivation[0];
    public AnimateOnContact[] linkedAnimOnContact = new AnimateOnContact[0];
    
    public Vector2 boundsSize = new Vector2(10f, 8f);
    public Vector2 boundsOffset = Vector2.zero;
    
    private Animator anim = null;
    private System.Collections.Generic.List<Renderer> cachedRenderers = null;
    private LightFallRect cachedBounds = default(LightFallRect);
    private System.Collections.Generic.List<AnimationEventUtility> animUtils = null;
    
    private TimerWrapper timer = null;
    /// <summary>
    /// Full path hash of the layer-0 state current before Start plays `stateName`. OnPlayerDeath
    /// returns to this state.
    /// </summary>
    private int startAnimHash = 0;
    private bool isVisible = false;
    private bool wasVisibleBefore = false;
    
    /// <summary>
    /// Reference time on the animator's own clock, used to compute the phase when the animator
    /// resumes.
    /// </summary>
    private float initTime = 0f;
    private float animSpeed = 1f;
    /// <summary>
    /// Clip length in seconds, measured in Start. A value of zero makes every resume restart at
    /// normalized time 0.
    /// </summary>
    private float animLength = 0f;

    /// <summary>
    /// Only the handler runs visibility tests; the other instances on the same Animator follow it
    /// by propagation.
    /// </summary>
    private bool isVisibilityHandler = false;

    private static LightFallRect s_CamRect = default(LightFallRect);
    private static bool s_NeedsToUpdateCamRect = true;
    private static bool s_IsRegisteredToCamMovement = false;
    /// <summary>
    /// Groups every instance by the Animator it drives. This is used to pick and hand over the
    /// handler and to propagate visibility.
    /// </summary>
    private static MultiMap<Animator, AnimationDelay> s_Instances = new MultiMap<Animator, AnimationDelay>();

    //-----------------------------------------------------------------
    private static void OnCameraMovement(Camera2D.SimpleCamera2D cam)
    {
        // Mark as dirty
        s_NeedsToUpdateCamRect = true;
    }

    //-----------------------------------------------------------------
    private static void OnCameraZoom(Camera2D.SimpleCamera2D cam)
    {
        // Mark as dirty
        s_NeedsToUpdateCamRect = true;
    }

    //-----------------------------------------------------------------
    public static LightFallRect GetGrownCameraRect()
    {
        // Update only if it's dirty!
        if (s_NeedsToUpdateCamRect)
        {
            // The viewport at the camera's pixels-per-meter, grown by the fixed margins, is shared
            // by all instances.
            s_CamRect = Singletons.camera2d.GetWorldViewportForPPM(Singletons.camera2d.pixelsPerMeter);
            s_CamRect.Grow(CAM_GROWTH_X, CAM_GROWTH_Y);
        }

        return s_CamRect;
    }
    
    //-----------------------------------------------------------------
    public static float GetTime(AnimatorUpdateMode mode)
    {
        // Uses the clock the animator advances on, so phase offsets match its playback. Any other
        // mode falls back to `Time.time`.
        switch (mode)
        {
            case AnimatorUpdateMode.Normal: return Time.time;
			case AnimatorUpdateMode.AnimatePhysics: return Time.fixedTime;
            case AnimatorUpdateMode.UnscaledTime: return Time.unscaledTime;
            default: return Time.time;
        }
    }
    
    //-----------------------------------------------------------------
    public static float GetDeltaTime(AnimatorUpdateMode mode)
    {
        switch(mode)
        {
            case AnimatorUpdateMode.Normal: return Time.deltaTime;
            case AnimatorUpdateMode.AnimatePhysics: return Time.fixedDeltaTime;
            case AnimatorUpdateMode.UnscaledTime: return Time.unscaledDeltaTime;
            default: return Time.deltaTime;
        }
    }

    //-----------------------------------------------------------------
    private void Awake()
    {
        isVisible = true;
        wasVisibleBefore = false;

        anim = GetComponent<Animator>();

        cachedRenderers = this.GetComponentsInHierarchy<Renderer>();
        animUtils = this.GetComponentsInHierarchy<AnimationEventUtility>();
        
        if (anim != null)
        {
            // Purges destroyed entries before adding this one. Decrementing `i` re-checks the
            // element that shifted into the removed slot.
            var valueList = s_Instances.GetValues(anim);
            if (valueList != null)
            {
                for (int i = 0; i < valueList.Count; i++)
                {
                    if (valueList[i] == null)
                    {
                        valueList.RemoveAt(i); i--;
                    }
                }
            }
        
            int nInstance = s_Instances.AddValue(anim, this);
            // The instance added at index 0 becomes the handler for this Animator.
            isVisibilityHandler = (nInstance == 0) ? true : false;
        }
        else
        {
            isVisibilityHandler = false;
        }
        
        // Cache timer
        timer = new TimerWrapper();
    }
    
    //-----------------------------------------------------------------
    private void Start()
    {
    	// Cache links
		RefreshLinkedAnimatables();
		RefreshCachedBounds();
		
        if (anim != null)
        {
	        startAnimHash = anim.GetCurrentAnimatorStateInfo(0).fullPathHash;
	        initTime = GetTime(anim.updateMode);
	        animSpeed = anim.speed;
	        // Playing `stateName` and forcing a 0.01 s update makes the clip info below report
	        // that state's clip, so its length can be read.
	        anim.Play(stateName, layer, 0f);
	        anim.Update(0.01f);
	        AnimatorClipInfo[] clipInfos = anim.GetCurrentAnimatorClipInfo(layer);
	        if (clipInfos != null && clipInfos.Length > 0)
	        {
		        // Only the first clip's length is used; with no clip info the length stays 0.
		        animLength = clipInfos[0].clip.length;
	        }
	        else
	        {
				animLength = 0f;        	
	        }
	        // Restores the state captured above, so the first real play comes from the delay
	        // timer.
	        anim.Play(startAnimHash);
	        anim.Update(0.01f);
	    }
	    else
	    {
		    startAnimHash = 0;
		    initTime = Time.time;
		    animSpeed = 1f;
		    animLength = 0f;
	    }
		
        Singletons.noxState.onDeathTeleport += OnPlayerDeath;
        
		// Register to camera events
		if (!s_IsRegisteredToCamMovement)
		{
			// The static flag makes the camera move and zoom subscriptions happen once for all
			// instances.
			s_IsRegisteredToCamMovement = true;
			Camera2D.SimpleCamera2D.onCameraMoved += OnCameraMovement;
			Camera2D.SimpleCamera2D.onCameraZoomed += OnCameraZoom;
		}

        // Start timer (will get properly triggered by update anyway...)
        timer.StartAutoTimer(delay, PlayAnim, true, GameUpdate.ETimerType.Time);
	}
    
    //-----------------------------------------------------------------
    private void OnEnable()
    {
        // Visibility is restored only if the component was visible when it was disabled.
        if (wasVisibleBefore)
        {
            SetVisible(true);
        }
    }
    
    //-----------------------------------------------------------------
    private void OnDisable()
    {
        // Saved before hiding because `SetVisible(false)` overwrites `isVisible`. For non-handlers
        // that call is a no-op.
        wasVisibleBefore = isVisible;
        SetVisible(false);
    }
    
    //-----------------------------------------------------------------
    private void OnDestroy()
    {
        // Stop if visibility handler
        s_Instances.RemoveValue(anim, this);
        
        // Hands the handler role to the first live instance on the same layer. Entries on other
        // layers are skipped, so there may be no new handler.
        if (isVisibilityHandler)
        {
            var valueList = s_Instances.GetValues(anim);
            if (valueList != null)
            {
                for (int i = 0; i < valueList.Count; i++)
                {
                    if (valueList[i] == null)
                    {
                        valueList.RemoveAt(i); i--;
                    }
                    else if (valueList[i].layer == layer)
                    {
                        valueList[i].isVisibilityHandler = true;
                        break;
                    }
                }
            }
        }
        
        // Cancel time
        timer.SafeCancel();
        
        // Unregister delegate
        if (Singletons.noxState != null)
        {
            Singletons.noxState.onDeathTeleport -= OnPlayerDeath;
        }
    }

    //-----------------------------------------------------------------
    private void OnPlayerDeath()
    {
        // Restores the speed and the initial state and restarts the phase clock at death time.
        // `isVisible` is set directly, so the next visibility test hides the animator again if it
        // is off-screen.
        if (resetOnDeath)
        {
            if (anim != null)
            {
                initTime = GetTime(anim.updateMode);
                anim.speed = animSpeed;
                anim.Play(startAnimHash, layer, 0f);
            }

            isVisible = true;
            
            // Start over
            timer.StartAutoTimer(delay, PlayAnim, true, GameUpdate.ETimerType.Time);
        }
    }

    //-----------------------------------------------------------------
    private void RefreshLinkedAnimatables()
    {
		for (int i = 0; i < linkedAnimOnActivation.Length; i++)
		{
			linkedAnimOnActivation[i].RefreshInitialState();
		}
		
		for (int i = 0; i < linkedAnimOnContact.Length; i++)
		{
			linkedAnimOnContact[i].RefreshInitialState();
		}
    }

    //-----------------------------------------------------------------
    public void RefreshCachedBounds()
    {
        if (useBoundsSize)
        {
            // Centres the box on the transform: position (2,3) with size (10,8) gives a first
            // argument of (-3,-1).
            cachedBounds = new LightFallRect(transform.position.ToVector2() - boundsSize * 0.5f, boundsSize);
        }
        else
        {
            cachedBounds = CalculateAccurateBounds();
            // Example: bounds 2 wide and 1 high are grown by 6 and 2.5.
            cachedBounds.Grow(cachedBounds.width * 3f, cachedBounds.height * 2.5f); // Compensates for bounds not being accurate when the parent gets scaled
        }
        
        // Apply offset
        cachedBounds.Translate(boundsOffset);
    }

    //-----------------------------------------------------------------
    private void Update()
    {
        // Visibility is checked on the same loop the animator updates on; FixedUpdate handles
        // AnimatePhysics mode.
        if (anim != null && anim.updateMode != AnimatorUpdateMode.AnimatePhysics)
        {
            RefreshVisibility();
        }
    }

    //-----------------------------------------------------------------
    private void FixedUpdate()
    {
        if (anim != null && anim.updateMode == AnimatorUpdateMode.AnimatePhysics)
        {
            RefreshVisibility();
        }
    }
    
    //-----------------------------------------------------------------
    public LightFallRect GetCachedBounds()
    {
        return cachedBounds;
    }

    //-----------------------------------------------------------------
    // Note: Makes sense for single animations with variable position, but for multiple animated elements (multiple renderers) this becomes ugly and needs manual filling of renderers.
    public LightFallRect CalculateAccurateBounds()
    {
        LightFallRect bounds;
        bounds = new LightFallRect();
        // Only renderers that are non-null, active in the hierarchy and enabled add to the bounds,
        // starting from a default rect.
        for (int i = 0; i < cachedRenderers.Count; i++)
        {
            if (cachedRenderers[i] != null && cachedRenderers[i].gameObject.activeInHierarchy && cachedRenderers[i].enabled)
            {
                bounds.Encapsulate((LightFallRect)cachedRenderers[i].bounds, false);
            }
        }
        
        return bounds;
    }
    
    //-----------------------------------------------------------------
    public void RefreshVisibility()
    {
        // Non-handlers and opted-out instances return here; their state changes only through
        // propagation.
        if (!isActiveAndEnabled || optOutOfOptz || !isVisibilityHandler) { return; }
        
        if (isVisible)
        {
            // If visible, check if must hide...

            // Get camera aabb
            LightFallRect camRect = GetGrownCameraRect();

            // Hide if camera has zero size (shouldn't be visible unless its forced on).
            if (camRect.IsZeroSize())
            {
                // A zero-size camera hides the animator. In the hidden branch below, a zero-size
                // camera likewise never shows it.
                SetVisible_Internal(false);
                return;
            }

            // Get cached bounds
            LightFallRect animatorBounds = GetCachedBounds();

            // If the camera no longer overlaps animator bounds (+ cam growth multipliers), hide it...
            if (!camRect.Overlaps(animatorBounds, 0.001f))
            {
                SetVisible_Internal(false);
                return;
            }
        }
        else
        {
            // Get visibility info
            LightFallRect camRect = GetGrownCameraRect();

            // If camera has zero size, cannot be visible
            if (camRect.IsNonZeroSize())
            {
                // Get cached bounds
                LightFallRect animatorBounds = GetCachedBounds();

                // If the camera overlaps animator bounds (+ cam growth multipliers), show it...
                if (camRect.Overlaps(animatorBounds, 0.001f))
                {
                    SetVisible_Internal(true);
                    return;
                }
            }
        }
    }

    //-----------------------------------------------------------------
    public void SetVisible(bool visible)
    {
        // Don't do more stuff than we should
        if (optOutOfOptz || !isVisibilityHandler || visible == isVisible) { return; }
        
        SetVisible_Internal(visible);
    }

    //-----------------------------------------------------------------
    private void SetVisible_Internal(bool visible)
    {
        // Set new state
        isVisible = visible;
        
        // Cancel timer
        timer.SafeCancel();
        
        // Resume or pause this animator
        if (isVisible)
        {
            if (anim != null)
            {
                anim.speed = animSpeed;
                if (LightfallUtilities.IsApproxOrLess(animLength, 0, 0.001f))
                {
                    anim.Play(stateName, layer, 0f);
                }
                else
                {
                    // Phase since start, minus the delay, wrapped to one clip. With time 12,
                    // `initTime` 2, `delay` 1 and length 4: the offset is 9, 9 % 4 gives 1, and 1
                    // / 4 gives normalized time 0.25.
                    float timeOffset = GetTime(anim.updateMode) - initTime - delay;
                    float playAnimTime = timeOffset % animLength / animLength;
                    anim.Play(stateName, layer, playAnimTime);
                }
            }
        }
        else
        {
            if (anim != null)
            {
                // Pauses through speed 0 rather than disabling the animator, and fades remembered
                // audio over 0.5 s.
                anim.speed = 0f;
            }
            
            for (int i = 0; i < animUtils.Count; i++)
            {
                animUtils[i].FadeOutAllRememberedAudio(0.5f);
            }
        }
        
        // Propagate visibility to the other components with the same animator
        var valueList = s_Instances.GetValues(anim);
        if (valueList != null)
        {
            for (int i = 0; i < valueList.Count; i++)
            {
                // Pushes the new state to every other live, non-opted-out, non-handler instance on
                // the same Animator.
                if (valueList[i] != null && valueList[i] != this && !valueList[i].optOutOfOptz && !valueList[i].isVisibilityHandler)
                {
                    valueList[i].SetVisibilityAsNonHandler(isVisible);
                }
            }
        }
    }
    
    //-----------------------------------------------------------------
    private void SetVisibilityAsNonHandler(bool visible)
    {
        // Set new state
        isVisible = visible;
        
        // Cancel timer
        timer.SafeCancel();
        
        // Resume the animation in sync when visible
        if (isVisible)
        {
            // Only the resume path replays the state. On hide, the handler has already set speed 0
            // on the shared Animator, so only the timer is cancelled.
            if (LightfallUtilities.IsApproxOrLess(animLength, 0, 0.001f))
            {
                anim.Play(stateName, layer, 0f);    
            }
            else
            {
                float timeOffset = GetTime(anim.updateMode) - initTime - delay;
                float playAnimTime = timeOffset % animLength / animLength;
                anim.Play(stateName, layer, playAnimTime);
            }
        }
    }

    //-----------------------------------------------------------------
    private void PlayAnim()
    {
		// Skips the play if the Animator is missing or inactive when the delay timer fires.
		if (anim != null && anim.isActiveAndEnabled)
		{
	        anim.Play(stateName, layer, 0f);
	    }
    }

}
