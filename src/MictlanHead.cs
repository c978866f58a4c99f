/*
 * Enemy head that plays a bite animation on a valid contact, choosing the blox bite and reporting
 * the interaction when the contact is Blox.
 */
using UnityEngine;

public class MictlanHead : AnimateOnBloxContact
{
    public string regularTrigger = "Bite";
    public string bloxTrigger = "BiteBlox";

    protected override void HandleCollisionEnter(Collider2D col)
    {
        if (disableOnContact && wasActivated)
        {
            return;
        }

        if (disableDuringAnimation && isPlaying)
        {
            return;
        }

        bool isBlox;
        if (!IsValidCollider(col, out isBlox))
        {
            return;
        }

        if (isBlox)
        {
            Blox.NotifyOfInteraction(this, EInteractionTarget.Enemy_MictlanHead, EInteractionMode.Touch);
        }

        // The trigger name is set per contact just before ForceTrigger, so one component serves
        // both bite cases.
        useTrigger = true;
        trigger = isBlox ? bloxTrigger : regularTrigger;
        ForceTrigger();
    }
}
