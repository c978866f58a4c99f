/*
 * Fans one activation out to every target in the list, and rewinds only those targets that animate
 * on activation.
 */
using System;

[Serializable]
public class ActivationGroup
{
    //=========================================================================================
    // Serialized Fields
    //=========================================================================================
    public AbstractActivable[] targets = new AbstractActivable[0];

    //=========================================================================================
    // Public Methods
    //=========================================================================================
    public void Activate()
    {
        for (int a = 0; a < targets.Length; a++)
        {
            targets[a].Activate();
        }
    }

    public void ResetToDefaultAnimation()
    {
        for (int a = 0; a < targets.Length; a++)
        {
            // The cast yields null for targets of any other type, so the reset skips them and
            // leaves their state as it is.
            var anim = targets[a] as AnimateOnActivation;
            if (anim != null)
            {
                anim.DoReset();
            }
        }
    }
}
