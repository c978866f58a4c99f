/*
 * Wraps a dynamic navigation area for the Blox: it tags the area with an IsBlox metadata flag,
 * switches whether it is movable or hookable, and delays turning it on while the Nox collider
 * overlaps it. Activation goes through SetActive_Internal, which either activates at once or runs
 * activateOp, whose completion callback activates the base area unless the operation was
 * cancelled.
 */
using System;
using TelmeTra.CharacterNavigation;
using UnityEngine;

public class BloxSpinInstanceDynamicArea : global::TelmeTra.CharacterNavigation.DynamicNavigationArea
{
    public const string BLOX_NAVIGATION_META_KEY = "IsBlox";

    private AsyncOperation activateOp;

    protected virtual void Awake()
    {
        activateOp = new AsyncOperation(null, NoxDoesntOverlap, FinishActivationOp, true, true);
    }

    protected override void Start()
    {
        base.Start();

        // Stores true under BLOX_NAVIGATION_META_KEY as bytes plus its type; skipped when the base
        // class left area null.
        if (area != null)
        {
            byte[] bytesToRefresh = LightfallUtilities.BoolToBytes(true);
            area.RefreshMetaData(BLOX_NAVIGATION_META_KEY, bytesToRefresh, typeof(bool));
        }
    }

    protected override void OnDestroy()
    {
        activateOp.SafeCancel();
        base.OnDestroy();
    }

    public void MakeStatic()
    {
        SetMovable(false);
    }

    public void MakeMovable()
    {
        SetMovable(true);
    }

    /// <summary>
    /// Returns early if nothing changes; otherwise the polygon is refreshed before the flag flips,
    /// and becoming movable also updates grid indices and the points' last matrices.
    /// </summary>
    public void SetMovable(bool isMovable)
    {
        if (area != null)
        {
            // either the area is already in the desired state
            if (area.isCurrentlyMovable == isMovable)
                return;

            // or we need to update the state
            area.ForceRefreshPolygon();

            // this is the state we want to be in
            area.isCurrentlyMovable = isMovable;

            // internal state that needs updated depending on state
            if (area.isCurrentlyMovable)
            {
                NavData.Instance.UpdateGridIndicesForMovableArea(area);
                area.RefreshLastMatricesForAllPoints();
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
        if (area != null)
        {
            // either the area is already in the desired state
            if (area.isHookable == isHookable)
                return;

            // or we need to update the state
            area.isHookable = isHookable;
        }
    }

    protected override void SetActive_Internal(bool enable)
    {
        // Cancelling first means a deferred activation from an earlier call cannot complete after
        // a later disable or an immediate enable.
        activateOp.SafeCancel();

        if (enable)
        {
            // already not colliding
            if (NoxDoesntOverlap(0))
            {
                base.SetActive_Internal(true);
            }
            else
            {
                activateOp.Reset();
                activateOp.Run();
            }
        }
        else
        {
            base.SetActive_Internal(false);
        }
    }

    protected override void OnAttemptToSetToCurrentState()
    {
        // A pending activation is dropped when a caller asks for the inactive state it is already
        // in.
        if (!isActive)
        {
            activateOp.SafeCancel();
        }
    }

    private bool NoxDoesntOverlap(float deltaTime)
    {
        LightFallRect areaBounds = area.GetBounds();
        LightFallRect noxBounds = Singletons.noxController.cachedCollider.bounds;

        return !areaBounds.Overlaps(noxBounds, 1e-3f);
    }

    private bool FinishActivationOp(bool wasCancled)
    {
        if (wasCancled)
        {
            return false;
        }

        base.SetActive_Internal(true);
        return true;
    }
}
