/*
 * Marks a place the Blox can snap into: on snap it disables a set of registered colliders, records
 * the snap in save stats, notifies the Blox and raises onSnap, and on unsnap it may re-enable them
 * and raises onUnsnap. An object flagged as a proxy forwards snap start, snap and unsnap to
 * another BloxSnappable, by default the nearest ancestor one, and registers its own collider in
 * that one's set. Start must run on the target before it accepts such registrations, so
 * WaitForInit queues them until then.
 */
using System.Collections.Generic;
using UnityEngine;

//This class represents a blox that can be snapped into this location
public class BloxSnappable : MonoBehaviour
{
    public System.Action<BloxSnappable> onSnap;
    public System.Action<BloxSnappable> onUnsnap;
    public System.Action<BloxSnappable> onSnapStarted;

    [Header("Proxy")]
    [SerializeField]
    private bool isProxy = false;

    /// <summary>
    /// If this bloxsnappable is a proxy, then this is the real manager
    /// </summary>
    [SerializeField]
    private BloxSnappable proxy;
    /// <summary>
    /// When set and no proxy is assigned, Start searches upward from the parent for a
    /// BloxSnappable.
    /// </summary>
    [SerializeField]
    private bool autoFindProxyIfNull = true;

    private HashSet<Collider2D> snapColliders;

    private bool isInit = false;
    private System.Action initCallback;

    public virtual EInteractionTarget interactionTargetType
    {
        get { return EInteractionTarget.Special_GenericSnappable; }
    }

    protected virtual bool doesControlBlox
    {
        get { return false; }
    }

    protected virtual bool enableCollidersOnUnsnap
    {
        get { return false; }
    }

    public bool isSnapped
    {
        get;
        protected set;
    }

    protected virtual void Start()
    {
        snapColliders = new HashSet<Collider2D>();
        RecursivelyRegisterSnapColliders(transform);

        // Queued WaitForInit callbacks run only after the collider set exists, then the queue is
        // cleared so they never run twice.
        isInit = true;
        initCallback.SafeInvoke();
        initCallback = null;

        if (isProxy)
        {
            if (autoFindProxyIfNull && proxy == null)
            {
                Transform parent = transform.parent;
                while (parent != null)
                {
                    proxy = parent.GetComponent<BloxSnappable>();
                    if (proxy != null)
                    {
                        break;
                    }

                    parent = parent.parent;
                }
            }
            // The proxy != this check stops a self-assigned proxy from forwarding to itself.
            if (proxy != null && proxy != this)
            {
                proxy.WaitForInit(() =>
                {
                    proxy.RegisterCollider(GetComponent<Collider2D>());
                });
            }
        }
    }

    public bool controlsBlox
    {
        get
        {
            if (isProxy && proxy != null)
                return proxy.doesControlBlox;
            else
                return doesControlBlox;
        }
    }

    public virtual void SnapStarted()
    {
        if (isProxy && proxy != null && proxy != this)
        {
            proxy.SnapStarted();
        }
        onSnapStarted.SafeInvoke(this);
    }

    public virtual void Snapped()
    {
        // Colliders are always disabled on snap but only re-enabled on unsnap when a subclass
        // overrides enableCollidersOnUnsnap.
        isSnapped = true;
        EnableRegisteredColliders(false);
        Singletons.saveGame.stats.GetBloxStats().AddToSnapCount();
        Blox.NotifyOfInteraction(this, interactionTargetType, EInteractionMode.Activate);

        if (isProxy && proxy != null && proxy != this)
        {
            proxy.Snapped();
        }

        onSnap.SafeInvoke(this);
    }

    protected virtual void UnSnap()
    {
        isSnapped = false;
        if (enableCollidersOnUnsnap)
        {
            EnableRegisteredColliders(true);
        }

        if (isProxy && proxy != null && proxy != this)
        {
            proxy.UnSnap();
        }

        onUnsnap.SafeInvoke(this);
    }

    public void OnBloxUnsnapped()
    {
        // Guards against unsnapping twice, which would raise onUnsnap and forward to the proxy
        // again.
        if (isSnapped)
        {
            UnSnap();
        }
    }

    protected void EnableRegisteredColliders(bool doEnable)
    {
        foreach (Collider2D col in snapColliders)
        {
            col.enabled = doEnable;
        }
    }

    private void RecursivelyRegisterSnapColliders(Transform current)
    {
        // no sub-snappable objects executing this method for us
        BloxSnappable snappable = current.GetComponent<BloxSnappable>();
        // A child holding its own BloxSnappable manages its own colliders, so it and its whole
        // subtree are skipped; the root passes because it is this.
        if (snappable != null && snappable != this)
            return;

        // get collider and register it
        Collider2D col = current.GetComponent<Collider2D>();
        RegisterCollider(col);

        // recursively call on children
        for (int i = 0; i < current.childCount; ++i)
        {
            RecursivelyRegisterSnapColliders(current.GetChild(i));
        }
    }

    protected void RegisterCollider(Collider2D col)
    {
        // Creates the set if called before Start; duplicate and null colliders are ignored.
        if (snapColliders == null)
        {
            snapColliders = new HashSet<Collider2D>();
        }
        if (col != null)
        {
            snapColliders.Add(col);
        }
    }

    protected void UnregisterCollider(Collider2D col)
    {
        if (snapColliders != null && col != null)
        {
            snapColliders.Remove(col);
        }
    }

    private void WaitForInit(System.Action callback)
    {
        // proxy not yet initialized!
        if (!isInit)
        {
            // Callbacks are combined into one delegate and run in order of registration when Start
            // fires it.
            initCallback += callback;
        }
        // proxy already initialized
        else
        {
            callback.SafeInvoke();
        }
    }
}
