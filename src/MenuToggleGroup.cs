/*
 * Makes the toggles below it act as one group: selecting one deselects and unhovers all the
 * others. With min1Selected, deselecting the last selected toggle selects it again, so one stays
 * on.
 */
using UnityEngine;

public class MenuToggleGroup : MonoBehaviour
{
    private void Start()
    {
        // Toggles are gathered once here, and min1Selected is read only here, so later changes
        // alter neither the members nor the handlers.
        toggles = transform.GetComponentsInChildren<MenuToggle>();
        for (int i = 0; i < toggles.Length; ++i)
        {
            toggles[i].onSelect += OnToggleSelect;
            if(min1Selected)
            {
                toggles[i].onDeselect += OnToggleDeselect;
            }
        }
    }

    private void OnToggleSelect(MenuToggle toggle)
    {
        for (int i = 0; i < toggles.Length; ++i)
        {
            if (toggles[i] != toggle)
            {
                toggles[i].Unhover();
                // This raises that toggle's onDeselect; the count then still includes the toggle
                // just selected, so no reselect happens.
                toggles[i].Deselect();
            }
        }
    }

    private void OnToggleDeselect(MenuToggle toggle)
    {
        int selected = 0;
        for (int i = 0; i < toggles.Length; ++i)
        {
            if (toggles[i].isSelected)
                ++selected;
        }

        if (min1Selected && selected == 0)
        {
            toggle.Select();
        }
    }

    public bool min1Selected;

    private MenuToggle[] toggles;
}
