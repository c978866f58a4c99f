/*
 * Base for achievements driven by Blox interactions. While registered, it listens to the static
 * Blox.onInteraction event. Only interactions whose target type and mode both pass the overridable
 * filters reach the subclass's OnInteraction_Internal, and both filters accept everything by
 * default.
 */
using TelmeTra;

public abstract class BaseBloxInteractionAchievement : BaseAchievement
{
    public BaseBloxInteractionAchievement(EAchievement ach) : base(ach) { }


    protected override void RegisterToEvents_Internal()
    {
        Blox.onInteraction += OnInteraction;
    }
    protected override void UnregisterFromEvents_Internal()
    {
        Blox.onInteraction -= OnInteraction;
    }


    public virtual bool IsValidInteractible(EInteractionTarget interactible)
    {
        return true;
    }
    public virtual bool IsValidInteractionMode(EInteractionMode mode)
    {
        return true;
    }


    private void OnInteraction(Blox.Interaction args)
    {
        if (IsValidInteractible(args.type) && IsValidInteractionMode(args.interaction))
        {
            OnInteraction_Internal(args);
        }
    }
    protected abstract void OnInteraction_Internal(Blox.Interaction args);
}
