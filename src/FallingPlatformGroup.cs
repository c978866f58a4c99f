/*
 * Gathers every FallOnContact in the hierarchy into one row that collapses piece by piece once the
 * player has stayed in the trigger for a set number of physics steps. Init sorts the children
 * along the axis named by fallingMode and subscribes to their init and fall events. After every
 * child has reported init, one four-corner dynamic navigation area is built around all their
 * bounds. Fall picks a starting end and schedules each child with a growing delay, and every child
 * fall then shrinks that area through ResizeCollider. A looping fall sound runs from the first
 * falling piece until shortly after the last, and a death teleport can reset the trigger, area and
 * sound.
 */
using UnityEngine;
using DarkTonic.MasterAudio;
using System.Collections.Generic;
using System.Linq;

public class FallingPlatformGroup : MonoBehaviour
{
	public bool resetOnPlayerDeath = true;
	/// <summary>
	/// Extra delay per position in the falling order: the i-th child to fall waits its own delay
	/// plus delayPerBloc * i, so with 0.15 and four children the added delays are 0, 0.15, 0.30 and
	/// 0.45.
	/// </summary>
	public float delayPerBloc = 0.15f;
	/// <summary>
	/// Counted in FixedUpdate steps, not seconds, and restarted from zero on each player entry.
	/// </summary>
	public int triggerDelay = 2;
	public NeightboursFallType fallingMode = NeightboursFallType.LandingPositionHorizontal;

	[Header("SFX")]
	public ESurfaceType surface = ESurfaceType.Rock;
	public bool playFallingSoundLoop = true;
	/// <summary>
	/// Seconds between the last child starting to fall and the start of the loop's fade; the loop
	/// is then stopped fallingSoundFadeOutDuration seconds after the fade begins.
	/// </summary>
	public float stopFallingSoundDelay = 0.5f;
	public float fallingSoundFadeOutDuration = 0.5f;
	public PlayAudioParams soundOnTouch = new PlayAudioParams("FallingPlatform_Trigger");

	/// <summary>
	/// Kept sorted ascending along the fall axis, so index order is fall order and matches
	/// childrenBounds index by index.
	/// </summary>
	List<FallOnContact> children;
	int triggerCount;
	bool isTriggering;
	/// <summary>
	/// Mean world position of the children, compared with the player's position by the
	/// LandingPosition modes.
	/// </summary>
	Vector3 centerPoint;
	Collider2D col2D;
	FallOnContact firstFallingObj;
	FallOnContact lastFallingObj;
	PlaySoundResult fallLoopSfx;
	TimerWrapper fallSfxStopTimer;
    /// <summary>
    /// Counts onInit calls, not distinct children; the shared area is built when it reaches
    /// children.Count.
    /// </summary>
    int numInitChildren;
    /// <summary>
    /// Filled only once all children have initialised; ResizeCollider checks its count against
    /// children before using it.
    /// </summary>
    List<LightFallRect> childrenBounds;
    LightFallRect combinedBounds;
    TelmeTra.CharacterNavigation.NavArea combinedArea;

	void Awake()
	{
        fallSfxStopTimer = new TimerWrapper();
        childrenBounds = new List<LightFallRect>();
        col2D = GetComponent<Collider2D>();
		Init();
	}

	void Start()
	{
		Singletons.noxState.onDeathTeleport += ResetOnDeath;
	}

	void OnDestroy()
	{
        // The navigation singleton may already be gone during teardown, so its presence is checked
        // before the area is removed.
        if (TelmeTra.CharacterNavigation.NavData.hasInstance && combinedArea != null)
        {
            TelmeTra.CharacterNavigation.NavData.Instance.RemoveDynamicArea(combinedArea);
        }
        if (firstFallingObj != null)
        {
            firstFallingObj.onFall -= OnFirstPlatformStartsFalling;
        }
        if (lastFallingObj != null)
        {
            lastFallingObj.onFall -= OnLastPlatformStartsFalling;
        }
        fallSfxStopTimer.SafeCancel();
        StopFallingSFX_Internal();
        // Entries are checked for null because child objects may be destroyed before this group.
        for (int i = 0; i < children.Count; i++)
        {
            if (children[i] != null)
            {
                children[i].onInit -= OnChildInit;
                children[i].onFall -= OnChildFell;
            }
        }
        if (Singletons.noxState != null)
        {
            Singletons.noxState.onDeathTeleport -= ResetOnDeath;
        }
	}

	void ResetOnDeath()
	{
		if (resetOnPlayerDeath)
		{
			// Re-enables the trigger so the group can fire again, makes the area static and
			// active, then regrows it over every child, fallen ones included.
			isTriggering = false;
			col2D.enabled = true;
			
			MakeStatic();
			Activate();
			ResizeCollider(true);

            // Drops the sound hooks of an interrupted fall, so a late onFall from an old run
            // cannot start the loop again.
            if (firstFallingObj != null)
            {
                firstFallingObj.onFall -= OnFirstPlatformStartsFalling;
            }
            if (lastFallingObj != null)
            {
                lastFallingObj.onFall -= OnLastPlatformStartsFalling;
            }
            fallSfxStopTimer.SafeCancel();
            StopFallingSFX_Internal();
        }
	}

	void Init()
	{
        numInitChildren = 0;
        children = LightfallExtensions.GetComponentsInHierarchy<FallOnContact>(this);
        switch (fallingMode)
		{
		case NeightboursFallType.FromLeft:
		case NeightboursFallType.FromRight:
		case NeightboursFallType.PlayerVelocityHorizontal:
            case NeightboursFallType.LandingPositionHorizontal:
                // The x difference is scaled by 100 and truncated to int, so children closer than
                // 0.01 compare equal, for example 1.004 against 1.0 gives 0.4 and then 0, and
                // their relative order is not fixed.
                children.Sort(delegate(FallOnContact obj0, FallOnContact obj1) {return (int)((obj0.transform.position.x - obj1.transform.position.x) * 100);});
			break;
		case NeightboursFallType.FromTop:
		case NeightboursFallType.FromBottom:
		case NeightboursFallType.PlayerVelocityVertical:
            case NeightboursFallType.LandingPositionVertical:
                children.Sort(delegate(FallOnContact obj0, FallOnContact obj1) {return (int)((obj0.transform.position.y - obj1.transform.position.y) * 100);});
			break;
		}

        centerPoint = Vector2.zero;
        for (int i = 0; i < children.Count; i++)
		{
			centerPoint += children[i].transform.position;
            children[i].onInit += OnChildInit;
            children[i].onFall += OnChildFell;
        }

		// The sum of positions divided by the count gives the average used as the split point in
		// Fall.
		centerPoint /= children.Count;
	}

    private void OnChildInit()
    {
        // On the last expected call, the bounds of each child are captured in index order and
        // merged into one rectangle.
        if (++numInitChildren >= children.Count)
        {
            combinedBounds = default(LightFallRect);
            childrenBounds.Clear();
            for (int i = 0; i < children.Count; i++)
            {
                // Unsubscribing makes later init events unable to rebuild the area.
                children[i].onInit -= OnChildInit;
                childrenBounds.Add(children[i].area.GetBounds());
                // The first non-empty bounds seeds the rectangle and each later one is merged into
                // it.
                if (combinedBounds.IsZeroSize())
                {
                    combinedBounds = childrenBounds[i];
                }
                else
                {
                    combinedBounds.Encapsulate(childrenBounds[i], false);
                }
            }

            // Corners go bottom-left, bottom-right, top-right, top-left; ResizeCollider writes
            // points 0 to 3 in this same order.
            Vector2[] combinedPolygon = new Vector2[4]
            {
                combinedBounds.bottomLeft,
				combinedBounds.bottomRight,
				combinedBounds.topRight,
				combinedBounds.topLeft
            };
            // The area is tied to this transform and starts unhookable, tagged with the configured
            // surface.
            combinedArea = TelmeTra.CharacterNavigation.NavData.Instance.AddDynamicArea(combinedPolygon, transform, false);
            combinedArea.isHookable = false;
            combinedArea.RefreshMetaData("Surface", NoxCharacterController.GetBytesForSurface(surface), NoxCharacterController.SURFACE_TYPE_ENUM_TYPE);
        }
    }

	void OnTriggerEnter2D(Collider2D other)
	{
		if (!other.CompareTag("Player"))
		{
			return;
		}
        // A dead player entering the trigger does not arm the fall.
        if (Singletons.noxState.isDead)
        {
            return;
        }

		// Each entry restarts the step count, and leaving before triggerDelay steps cancels the
		// fall.
		isTriggering = true;
		triggerCount = 0;
	}

	void OnTriggerExit2D(Collider2D other)
	{
		if (!other.CompareTag("Player"))
		{
			return;
		}

		isTriggering = false;
	}

	void FixedUpdate()
	{
		if (!isTriggering)
		{
			return;
		}

		// With triggerDelay 2, entry sets the count to 0, the next step makes it 1 and the one
		// after makes it 2, which fires. The trigger collider is disabled so only ResetOnDeath can
		// arm it again.
		if (++triggerCount >= triggerDelay)
		{
			col2D.enabled = false;
			Fall();
			isTriggering = false;
		}
	}

	public void Activate()
	{
		SetActive(true);
	}

	public void Deactivate()
	{
		SetActive(false);
	}

	public void SetActive(bool enable)
	{
        if (combinedArea != null)
        {
            // Returns early when the state is unchanged, so grid indices are recomputed only on a
            // real switch to active.
            if (combinedArea.isActive == enable)
            {
                return;
            }
            combinedArea.isActive = enable;
            if (combinedArea.isActive)
            {
                TelmeTra.CharacterNavigation.NavData.Instance.UpdateGridIndicesForDynamicArea(combinedArea);
                if (TelmeTra.CharacterNavigation.NavigationConfig.GetInstance().refreshMatricesOnActivation)
                {
                    combinedArea.RefreshLastMatricesForAllPoints();
                }
            }
        }
	}

	public void ResizeCollider(bool includeFallen = false)
	{
        combinedBounds = default(LightFallRect);
        // Until all children have initialised the lists differ in size, the rectangle stays empty
        // and the else branch makes the area static and inactive.
        if (children.Count == childrenBounds.Count)
        {
            for (int i = 0; i < children.Count; i++)
            {
                // By default only standing children count, so once the last child falls the
                // rectangle is empty and the area is switched off.
                if (!children[i].hasFallen || includeFallen)
                {
                    if (combinedBounds.IsZeroSize())
                    {
                        combinedBounds = childrenBounds[i];
                    }
                    else
                    {
                        combinedBounds.Encapsulate(childrenBounds[i], false);
                    }
                }
            }
        }

        // The four existing points are moved in place rather than the area being rebuilt, then its
        // grid indices and matrices are refreshed.
        if (!combinedBounds.IsZeroSize() && combinedArea.points.Count == 4)
        {
            combinedArea.points[0].RefreshPosition(combinedBounds.bottomLeft);
            combinedArea.points[1].RefreshPosition(combinedBounds.bottomRight);
            combinedArea.points[2].RefreshPosition(combinedBounds.topRight);
            combinedArea.points[3].RefreshPosition(combinedBounds.topLeft);
            TelmeTra.CharacterNavigation.NavData.Instance.UpdateGridIndicesForMovableArea(combinedArea);
            combinedArea.RefreshLastMatricesForAllPoints();
        }
        else
        {
            MakeStatic();
            Deactivate();
        }
	}

	public void MakeStatic()
	{
        SetMovable(false);
    }

    public void MakeMovable()
    {
        SetMovable(true);
    }

    public void SetMovable(bool isMovable)
    {
        if (combinedArea != null)
        {
            // No-op when the area already has the requested movability.
            if (combinedArea.isCurrentlyMovable == isMovable)
            {
                return;
            }
            combinedArea.ForceRefreshPolygon();
            combinedArea.isCurrentlyMovable = isMovable;
            if (combinedArea.isCurrentlyMovable)
            {
                TelmeTra.CharacterNavigation.NavData.Instance.UpdateGridIndicesForMovableArea(combinedArea);
                combinedArea.RefreshLastMatricesForAllPoints();
            }
        }
    }

    public void MakeUnhookable()
    {
        SetHookable(false);
    }

    public void MakeHookable()
    {
        SetHookable(true);
    }

    public void SetHookable(bool isHookable)
    {
        if (combinedArea != null)
        {
            if (combinedArea.isHookable == isHookable)
            {
                return;
            }
            combinedArea.isHookable = isHookable;
        }
    }

    void Fall()
	{
		// The area becomes movable before any child is scheduled to fall.
		MakeMovable();
		int index = 0;
		int increment = 0;

		switch(fallingMode)
		{
            case NeightboursFallType.LandingPositionHorizontal:
            case NeightboursFallType.LandingPositionVertical:
                // Horizontal: a player at or left of the centre starts the fall at index 0 and
                // moves right, for example centre x 10 and player x 8 gives index 0 and increment
                // 1. Vertical: a player clearly below the centre starts from the bottom. Otherwise
                // the fall starts from the far end.
                if ((fallingMode == NeightboursFallType.LandingPositionHorizontal && ((Singletons.noxController.transform.position.x).IsApproxOrLess(centerPoint.x)))
                    || (fallingMode == NeightboursFallType.LandingPositionVertical && (!(Singletons.noxController.transform.position.y).IsApproxOrMore(centerPoint.y))))
                {
                    increment = 1;
                    index = 0;
                }
                else
                {
                    increment = -1;
                    index = children.Count - 1;
                }
                break;
			case NeightboursFallType.PlayerVelocityHorizontal:
            case NeightboursFallType.PlayerVelocityVertical:
                // Horizontal velocity of about zero or more starts from the left. Vertical
                // velocity clearly above zero starts from the bottom. A falling or still player
                // starts from the top.
                if ((fallingMode == NeightboursFallType.PlayerVelocityHorizontal && ((Singletons.noxController.velocity.x).IsApproxOrMore(0)))
                    || (fallingMode == NeightboursFallType.PlayerVelocityVertical && (!(Singletons.noxController.velocity.y).IsApproxOrLess(0))))
				{
					increment = 1;
					index = 0;
				}
				else
				{
					increment = -1;
					index = children.Count - 1;
				}
				break;
			case NeightboursFallType.FromLeft:
			case NeightboursFallType.FromBottom:
				increment = 1;
				index = 0;
				break;
			case NeightboursFallType.FromRight:
			case NeightboursFallType.FromTop:
				increment = -1;
				index = children.Count - 1;
				break;
		}

        soundOnTouch.PlayFromStart();
        if (playFallingSoundLoop && children.Count > 0)
		{
			int firstChildIndex;
			int lastChildIndex;
			// The first and last children are the two ends of the chosen order. Old subscriptions
			// are removed before new ones are added, so no handler is attached twice.
			if (increment < 0)
			{
				firstChildIndex = children.Count - 1;
				lastChildIndex = 0;
			}
			else
			{
				firstChildIndex = 0;
				lastChildIndex = children.Count - 1;
			}
			if (firstFallingObj != null)
            {
                firstFallingObj.onFall -= OnFirstPlatformStartsFalling;
            }
			firstFallingObj = children[firstChildIndex];
			firstFallingObj.onFall += OnFirstPlatformStartsFalling;
			if (lastFallingObj != null)
            {
                lastFallingObj.onFall -= OnLastPlatformStartsFalling;
            }
			lastFallingObj = children[lastChildIndex];
			lastFallingObj.onFall += OnLastPlatformStartsFalling;
		}

        // Walking from the start index by the increment for children.Count steps visits each child
        // exactly once.
        for (int i = 0; i < children.Count; i++)
        {
            children[index].Fall(children[index].delay + delayPerBloc * i);
            index += increment;
        }
    }

	void OnChildFell(FallOnContact child)
	{
        // Each fall shrinks the area to the children still standing.
        ResizeCollider();
    }

	void OnFirstPlatformStartsFalling(FallOnContact obj)
	{
		// Both sound handlers unsubscribe themselves, so each fires at most once per Fall.
		obj.onFall -= OnFirstPlatformStartsFalling;
		fallLoopSfx = Singletons.audio.PlaySound("FallingPlatform_Fall_Loop");
	}

	void OnLastPlatformStartsFalling(FallOnContact obj)
	{
		obj.onFall -= OnLastPlatformStartsFalling;
		// The one timer first runs the fade and then the stop, so a single SafeCancel clears
		// whichever stage is pending.
		fallSfxStopTimer.StartAutoTimer(stopFallingSoundDelay, FadeFallingSFXOut, true, GameUpdate.ETimerType.Time);
	}

	void FadeFallingSFXOut()
	{
		if (fallLoopSfx.IsValid())
		{
			fallLoopSfx.ActingVariation.FadeToVolume(0, fallingSoundFadeOutDuration);
		}
		fallSfxStopTimer.StartAutoTimer(fallingSoundFadeOutDuration, StopFallingSFX_Internal, true, GameUpdate.ETimerType.Time);
	}

	void StopFallingSFX_Internal()
	{
		fallLoopSfx.SafeStop();
	}

	public enum NeightboursFallType
	{
		FromLeft,
		FromRight,
		FromTop,
		FromBottom,
        PlayerVelocityHorizontal,
		PlayerVelocityVertical,
        LandingPositionHorizontal,
        LandingPositionVertical
    }
}
