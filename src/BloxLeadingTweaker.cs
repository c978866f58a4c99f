/*
 * Adds this object's horizontal and vertical leading modifiers to shared static totals while its
 * toggle is interacting, and removes them when it stops, so several tweakers sum. Player trigger
 * enter and exit both go through Activate, after which RefreshState reads isInteracting to add or
 * subtract; enter is ignored while already interacting and exit while not.
 */
using UnityEngine;

public class BloxLeadingTweaker : InteractibleToggle
{
    public float horzLeadingModifier;
    public float vertLeadingModifier;

    private bool wasEverAdded;

    /// <summary>
    /// Static totals shared by every instance and read through the s_Current properties.
    /// </summary>
    private static float chMod = 0;
    private static float cvMod = 0;

    public static float s_CurrentHorizontalModifier { get { return chMod; } }
    public static float s_CurrentVerticalModifier { get { return cvMod; } }

    public BloxLeadingTweaker() : base(false) { }


    protected override void Start()
    {
        wasEverAdded = false;
        base.Start();
        RefreshState();

        Singletons.noxState.onDeath += OnPlayerDeath;
    }

    /// <summary>
    /// Removes this instance's contribution when it is destroyed while still counted, so the shared
    /// totals do not keep it.
    /// </summary>
    protected virtual void OnDestroy()
    {
        if(isInteracting && wasEverAdded)
        {
            chMod -= horzLeadingModifier;
            cvMod -= vertLeadingModifier;
        }
        if (Singletons.noxState != null)
        {
            Singletons.noxState.onDeath -= OnPlayerDeath;
        }
    }

    protected virtual void OnPlayerDeath()
    {
        DoReset();
    }

    public override void DoReset()
    {
        base.DoReset();
    }

    public override void Activate()
    {
        base.Activate();
        RefreshState();
    }

    /// <summary>
    /// wasEverAdded keeps a tweaker that was never added from subtracting its modifiers out of the
    /// totals.
    /// </summary>
    private void RefreshState()
    {
        if(isInteracting)
        {
            wasEverAdded = true;
            chMod += horzLeadingModifier;
            cvMod += vertLeadingModifier;
        }
        else if(wasEverAdded)
        {
            chMod -= horzLeadingModifier;
            cvMod -= vertLeadingModifier;
        }
    }

    protected virtual bool IsValidCollider(Collider2D col)
    {
        return col.CompareTag("Player");
    }

    private void OnTriggerEnter2D(Collider2D col)
    {
        if (isInteracting || !IsValidCollider(col))
            return;

        Activate();
    }

    private void OnTriggerExit2D(Collider2D col)
    {
        if (!isInteracting || !IsValidCollider(col))
            return;

        Activate();
    }
}
