/*
 * Builds an InteractionData record between this component and a second object, the Nox controller
 * or the Blox, and broadcasts it on the static onInteraction event when activated. Activate stops
 * early when any of its three settings is None or the other object has no live instance. It then
 * fills the interactor and target slots from isInteractor. The two static helpers map
 * EOtherObjectType to an interaction target type and to the live singleton object.
 */
using UnityEngine;

/// <summary>
/// Record passed to onInteraction listeners: each object field holds an instance, and the matching
/// type field tells listeners how to read it.
/// </summary>
public class InteractionData
{
    public object           interactor;
    public EInteractionTarget interactorType;
    public object           target;
    public EInteractionTarget targetType;
    public EInteractionMode interaction;
}

public class InteractionsManager : AbstractActivable
{
    public enum EOtherObjectType
    {
        None,

        Nox,
        Blox,
    }

    public static event System.Action<InteractionData> onInteraction;

    public EInteractionTarget thisObjectType;
    public EOtherObjectType otherObjectType;
    public EInteractionMode interactionMode;
    /// <summary>
    /// When true, this component is the interactor and the other object is the target; when false,
    /// the two roles swap.
    /// </summary>
    public bool isInteractor = true;

    public static EInteractionTarget OtherObjectTypeToInteractionTarget(EOtherObjectType type)
    {
        switch (type)
        {
            case EOtherObjectType.Nox:
                return EInteractionTarget.Core_Nox;
            case EOtherObjectType.Blox:
                return EInteractionTarget.Core_Blox;
            
            case EOtherObjectType.None:
            default:
                return EInteractionTarget.None;
        }
    }

    public static object GetOtherObjectInstance(EOtherObjectType type)
    {
        switch (type)
        {
            case EOtherObjectType.Nox:
                return Singletons.noxController;
            case EOtherObjectType.Blox:
                // noxBlox may be null, so its blox is read only when it exists. The result can
                // still be null, and Activate treats null as having no target.
                return Singletons.noxBlox != null ? Singletons.noxBlox.blox : null;

            case EOtherObjectType.None:
            default:
                return null;

        }
    }

    public override void Activate()
    {
        if (thisObjectType == EInteractionTarget.None ||
            otherObjectType == EOtherObjectType.None ||
            interactionMode == EInteractionMode.None)
        {
            return;
        }

        EInteractionTarget otherObjectInteractionTarget = OtherObjectTypeToInteractionTarget(otherObjectType);
        object otherObjectInstance = GetOtherObjectInstance(otherObjectType);

        // Only None and values outside the listed cases map to None, so after the earlier check
        // this mostly guards against a missing singleton instance.
        if (otherObjectInteractionTarget == EInteractionTarget.None ||
            otherObjectInstance == null)
        {
            return;
        }

        // Make & fill out interaction data
        InteractionData interactionData = new InteractionData();
        interactionData.interaction = interactionMode;
        if (isInteractor)
        {
            interactionData.interactorType = thisObjectType;
            // The interactor slot holds this component itself, not its game object.
            interactionData.interactor = this;
            interactionData.targetType = otherObjectInteractionTarget;
            interactionData.target = otherObjectInstance;
        }
        else
        {
            interactionData.interactorType = otherObjectInteractionTarget;
            interactionData.interactor = otherObjectInstance;
            interactionData.targetType = thisObjectType;
            interactionData.target = this;
        }

        // The event is static, so a single handler receives interactions from every
        // InteractionsManager in the scene.
        InteractionsManager.onInteraction.SafeInvoke(interactionData);
    }
}
