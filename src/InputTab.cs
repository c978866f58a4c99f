/*
 * On focus, hovers the default option when no child option is hovered, and unhovers the default
 * when some other child already is. If the hovered child is the default itself, nothing changes.
 */
using UnityEngine;

public class InputTab : OptionsTab
{
    public MenuButton defaultFirstActive;
    public MenuButton defaultFirstActiveSwitch;

    public override void TakeFocus()
    {
        base.TakeFocus();

        bool ok = false;
        MenuButton prevOption = null;
        //~ Try to hover a default option if the player never hovered anything
        for(int i = 0; i < childrenOptions.Count; ++i)
        {
            if(childrenOptions[i] != null && childrenOptions[i].isHover)
            {
                Debug.Log("Child '" + childrenOptions[i].name +  "' is hovered, so we won't hover the default.");
                ok = true;
                prevOption = childrenOptions[i];
                break;
            }
        }
        if (defaultFirstActive != null)
        {
            if(defaultFirstActive != prevOption)
            {
                if (ok)
                {
                    defaultFirstActive.Unhover();
                }
                else
                {
                    // False is the playSound argument, so this automatic hover plays no sound.
                    defaultFirstActive.Hover(false);
                }
            }
        }
    }
}
