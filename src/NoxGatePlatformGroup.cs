/*
 * Merges the nav areas of its child gate platforms into one rectangular dynamic navigation area
 * whose extent follows whichever children are active. RefreshChildren collects and orders the
 * children and waits for each child's nav area to initialise; the last OnChildInit builds the
 * combined area from the union of all child bounds. Each child state change rebuilds the union
 * from active children only: an empty union makes the area static and inactive, otherwise its
 * corners move to the union and it is activated and made movable. If Nox overlaps the new union, a
 * late update callback retries until it no longer does.
 */
using System;
using System.Collections.Generic;
using TelmeTra.CharacterNavigation;
using UnityEngine;

public class NoxGatePlatformGroup : MonoBehaviour
{
    public enum ELayout
    {
        None,
        Vertical,
        Horizontal
    }

    #region Public Fields
    public bool resetOnDeath = true;
    public ESurfaceType surface = ESurfaceType.CelestialPalace;
    #endregion

    #region Properties
    public ELayout layout { get; private set; } = ELayout.None;
    #endregion
    
    #region Private Fields
    /// <summary>
    /// Counts children whose nav area has initialised; the combined area is built when this reaches
    /// children.Count.
    /// </summary>
    private int numInitChildren = 0;
    private Vector2 centerPoint;
    /// <summary>
    /// True while a deferred activation waits for Nox to leave the new bounds; the retry callback
    /// removes itself from the fixed update event once this is false.
    /// </summary>
    private bool waitForNoOverlap;
    private LightFallRect combinedBounds;
    private NavArea combinedArea;
    private List<NoxGatePlatform> children;
    /// <summary>
    /// Index-aligned with children, so it is only usable once it holds one entry per child.
    /// </summary>
    private List<LightFallRect> childrenBounds;
    #endregion

    #region Unity Events
    private void Awake()
    {
        childrenBounds = new List<LightFallRect>();
    }
    
    private void Start()
    {
        RefreshChildren();
        Singletons.noxState.onDeathTeleport += ResetOnDeath;
    }

    private void OnDestroy()
    {
        if (combinedArea != null && NavData.hasInstance)
        {
            NavData.Instance.RemoveDynamicArea(combinedArea);
            combinedArea = null;
        }
        
        // Both late update events are cleared because the deferred activation may have been
        // registered on either one, depending on NavData's update setting.
        LateUpdater.onFixedUpdate -= ActivateWhenNotOverlappingWithNox;
        LateUpdater.onUpdate -= ActivateWhenNotOverlappingWithNox;
        UnregisterFromChildrenEvents();

        if (Singletons.noxState != null)
        {
            Singletons.noxState.onDeathTeleport -= ResetOnDeath;
        }
    }
    #endregion

    private void ResetOnDeath()
    {
        if (resetOnDeath)
        {
            DoReset();
        }
    }
    
    /// <summary>
    /// Only group-level state is reset here; each child platform resets itself from its own death
    /// handler.
    /// </summary>
    private void DoReset()
    {
        waitForNoOverlap = false;

        LateUpdater.onFixedUpdate -= ActivateWhenNotOverlappingWithNox;
        LateUpdater.onUpdate -= ActivateWhenNotOverlappingWithNox;
        MakeStatic();
        Deactivate();
    }
    
    /// <summary>
    /// Refreshes children of gate and waits til they are all initilized.
    /// </summary>
    public void RefreshChildren()
    {
        // Old subscriptions and the old combined area are dropped first, so calling this again
        // neither double-counts initialisations nor leaves a stale area in NavData.
        UnregisterFromChildrenEvents();
        numInitChildren = 0;
        combinedBounds = default;
        childrenBounds.Clear();

        if (combinedArea != null)
        {
            NavData.Instance.RemoveDynamicArea(combinedArea);
            combinedArea = null;
        }

        children = this.GetComponentsInHierarchy<NoxGatePlatform>();
        layout = GetLayout(children);
        // Sorting happens before OnChildInit fills childrenBounds, so the bounds list follows the
        // sorted order of children.
        SortPlatforms(ref children, layout);

        for (int i = 0; i < children.Count; ++i)
        {
            if (children[i].cachedNavArea.wasInit)
            {
                // An already initialised child counts at once; if all are, the call made for the
                // last child builds the combined area inside this loop.
                OnChildInit();
            }
            else
            {
                children[i].cachedNavArea.onInit += OnChildInit;
            }

            children[i].onStateChanged += OnChildStateChanged;
        }
    }

    private void OnChildInit()
    {
        // The pre-increment counts this call; with three children, for example, the third call
        // builds the area.
        if(++numInitChildren >= children.Count)
        {
            combinedBounds = default;
            childrenBounds.Clear();

            for (int i = 0; i < children.Count; ++i)
            {
                children[i].cachedNavArea.onInit -= OnChildInit;

                // The first child's bounds seed the union because a default rect has zero size;
                // later ones are encapsulated into it.
                childrenBounds.Add(children[i].cachedNavArea.area.GetBounds());

                if (combinedBounds.IsZeroSize())
                {
                    combinedBounds = childrenBounds[i];
                }
                else
                {
                    combinedBounds.Encapsulate(childrenBounds[i], false);
                }
            }

            // Corners run bottom-left, bottom-right, top-right, top-left;
            // RefreshAndActivateNavArea_Internal later moves points 0 to 3 in this same order.
            Vector2[] bounds = new Vector2[4]
            {
                combinedBounds.bottomLeft,
                combinedBounds.bottomRight,
                combinedBounds.topRight,
                combinedBounds.topLeft
            };

            if (combinedArea != null)
            {
                NavData.Instance.RemoveDynamicArea(combinedArea);
            }
            
            combinedArea = NavData.Instance.AddDynamicArea(bounds, transform, false);
            combinedArea.isHookable = false;
            
            // Update combined area's surface meta data to gates surface-type
            combinedArea.RefreshMetaData("Surface",
                                         NoxCharacterController.GetBytesForSurface(surface),
                                         NoxCharacterController.SURFACE_TYPE_ENUM_TYPE);

            // The full union is only the initial shape; deactivating and recomputing from child
            // states shrinks it to the active children, or leaves it off when none are active.
            Deactivate();
            RefrshAreaBasedOnChildrenStates();
        }
    }

    private void UnregisterFromChildrenEvents()
    {
        if (children == null)
        {
            return;
        }
        
        for (int i = 0; i < children.Count; ++i)
        {
            children[i].cachedNavArea.onInit -= OnChildInit;
            children[i].onStateChanged -= OnChildStateChanged;
        }
    }

    private void OnChildStateChanged(NoxGatePlatform platform)
    {
        if (platform == null)
        {
            return;
        }

        RefrshAreaBasedOnChildrenStates();
    }
    

    /// <summary>
    /// Calculates the bounds combining only the currently active nav areas
    /// to get the current shape of the active nav area.
    /// </summary>
    public void RefrshAreaBasedOnChildrenStates()
    {
        combinedBounds = default;

        // Until every child has initialised, childrenBounds is shorter than children, so the union
        // stays empty and the area is made static and inactive.
        if (children.Count == childrenBounds.Count)
        {
            for (int i = 0; i < children.Count; ++i)
            {
                if (children[i].isPlatformActive)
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

        // Are still not a polygon shape to prevent calculation errors on marching squares
        if (!combinedBounds.IsZeroSize() && combinedArea.points.Count == 4)
        {
            // If not overlapping new Nav area, make it active
            if (OverlapsWithNox())
            {
                // Removing before adding keeps a single subscription however many state changes
                // arrive while Nox overlaps.
                LateUpdater.onFixedUpdate -= ActivateWhenNotOverlappingWithNox;
                LateUpdater.onUpdate -= ActivateWhenNotOverlappingWithNox;
                waitForNoOverlap = true;
                
                // The retry runs on the same update loop that NavData uses to update its cells.
                if (NavData.Instance.updateCellsOnFixedUpdate)
                {
                    LateUpdater.onFixedUpdate += ActivateWhenNotOverlappingWithNox;
                }
                else
                {
                    LateUpdater.onUpdate += ActivateWhenNotOverlappingWithNox;
                }
            }
            else
            {
                RefreshAndActivateNavArea_Internal();
            }
        }
        else
        {
            // Reached when no child is active, before all children have initialised, or when the
            // area no longer has four points.
            MakeStatic();
            Deactivate();
        }
    }

    private void RefreshAndActivateNavArea_Internal()
    {
        waitForNoOverlap = false;
        LateUpdater.onFixedUpdate -= ActivateWhenNotOverlappingWithNox;

        // Update nav area points
        combinedArea.points[0].RefreshPosition(combinedBounds.bottomLeft);
        // The existing four points are moved in place, so the area keeps its surface metadata and
        // hookable setting.
        combinedArea.points[1].RefreshPosition(combinedBounds.bottomRight);
        combinedArea.points[2].RefreshPosition(combinedBounds.topRight);
        combinedArea.points[3].RefreshPosition(combinedBounds.topLeft);
                        
        // The area is activated before being made movable; SetMovable then refreshes its polygon
        // and movable grid indices.
        Activate();
        MakeMovable();
    }
    
    public bool OverlapsWithNox()
    {
        // This is a quick fix because bounds are zero size for the first few frames
        if (!combinedBounds.IsZeroSize())
            return ((LightFallRect)Singletons.noxController.cachedCollider.bounds).Overlaps(combinedBounds, -0.01f);
        else
            return false;
    }
    
    private void ActivateWhenNotOverlappingWithNox(float deltaTime)
    {
        if (!waitForNoOverlap)
        {
            LateUpdater.onFixedUpdate -= ActivateWhenNotOverlappingWithNox;
            return;
        }

        // Polled every step; the area keeps its previous state until Nox's collider no longer
        // overlaps the union.
        if (OverlapsWithNox())
            return;

        RefreshAndActivateNavArea_Internal();
    }

    #region Public Interface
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
        // Before the combined area exists this does nothing.
        if (combinedArea != null)
        {
            // Repeated calls with the same state are no-ops, so grid indices are only recomputed
            // on a real activation; deactivation just clears the flag.
            if (combinedArea.isActive == enable)
            {
                return;
            }

            combinedArea.isActive = enable;
            
            if (combinedArea.isActive)
            {
                NavData.Instance.UpdateGridIndicesForDynamicArea(combinedArea);

                if (NavigationConfig.GetInstance().refreshMatricesOnActivation)
                {
                    combinedArea.RefreshLastMatricesForAllPoints();
                }
            }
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
            if (combinedArea.isCurrentlyMovable == isMovable)
            {
                return;
            }

            // The polygon is refreshed on every real change in either direction, before the flag
            // changes; only becoming movable also updates movable grid indices and point matrices.
            combinedArea.ForceRefreshPolygon();
            combinedArea.isCurrentlyMovable = isMovable;
            
            if (combinedArea.isCurrentlyMovable)
            {
                NavData.Instance.UpdateGridIndicesForMovableArea(combinedArea);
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
    #endregion

    /// <summary>
    /// Get the layout of traversal of the platforms.
    /// Vertical if platforms are traversed along y-axis, horizontal if traversed along x-axis.
    /// </summary>
    public static ELayout GetLayout(List<NoxGatePlatform> platforms)
    {
        // Fewer than two platforms give no direction to compare.
        if (platforms == null || platforms.Count < 2)
        {
            return ELayout.None;
        }

        // Calculate whether most distance is on x-axis or y-axis.
        Vector2 posDiffSum = new Vector2(0,0);
        // Distances are summed between neighbours in list order; platforms at (0,0), (0,3) and
        // (1,6) give sums of 1 on x and 6 on y, so Vertical.
        for (int i = 1; i < platforms.Count; ++i)
        {
            Vector2 posDiff = (platforms[i].transform.position - platforms[i-1].transform.position).ToVector2();
            
            posDiff.x = Mathf.Abs(posDiff.x);
            posDiff.y = Mathf.Abs(posDiff.y);
            
            posDiffSum += posDiff;
        }

        // Sums within 0.001 of each other, such as an exact diagonal staircase, give None, and
        // SortPlatforms then leaves the order unchanged.
        if (LightfallUtilities.IsApproxEqual(posDiffSum.x, posDiffSum.y, 0.001f))
            return ELayout.None;
            
        return posDiffSum.x < posDiffSum.y ? ELayout.Vertical : ELayout.Horizontal;
    }
    
    /// <summary>
    /// Sorts platforms based on their position for ascending order. Uses layout to
    /// determine how sorting should be for the corresponding layout type.
    /// </summary>
    public static void SortPlatforms(ref List<NoxGatePlatform> platforms, ELayout layout)
    {
        if (layout == ELayout.None)
        {
            return;
        }

        Comparison<NoxGatePlatform> comp;

        if (layout == ELayout.Horizontal)
        {
            // Horizontal sorts by ascending x; the difference is scaled by 100 and truncated, so
            // platforms under 0.01 apart compare equal, e.g. 1.004 against 1.0 gives 0.
            comp = (NoxGatePlatform a, NoxGatePlatform b) =>
            {
                return (int)((a.transform.position.x - b.transform.position.x) * 100f);
            };
        }
        else
        {
            // Subtracting a from b puts higher y first, so a vertical group is ordered top to
            // bottom.
            comp = (NoxGatePlatform a, NoxGatePlatform b) =>
            {
                return (int)((b.transform.position.y - a.transform.position.y) * 100f);
            };
        }

        // List.Sort is unstable, so platforms that compare equal may end up in either order.
        platforms.Sort(comp);
    }
}
