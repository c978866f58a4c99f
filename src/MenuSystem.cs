/*
 * Creates menus from prefabs and keeps the list of those shown. Each one is parked in one of 32
 * slots spaced 2000 units apart to the left, so menus shown at the same time do not overlap. At
 * most one of them is tracked as the main menu, and showing a new main menu hides the previous one
 * first. Hiding frees the slot and destroys the menu's object. UpdateScale forwards a scale to
 * every shown menu and keeps it.
 */
using System.Collections.Generic;
using UnityEngine;

public class MenuSystem : MonoBehaviour
{
    private const float SLOT_OFFSET = 2000f;
    private const int NB_SLOTS = 32;

    List<AbstractMenu> shownMenus;
    bool[] slotsInUse = new bool[NB_SLOTS];
    AbstractMenu[] slotsMenu = new AbstractMenu[NB_SLOTS];

    [HideInInspector]    public float scale = 1f;
    public AbstractMenu currentMainMenu { get; private set; }

    #region Initializer

    void Awake()
    {
        transform.position = Vector3.left * 1000f;
        shownMenus = new List<AbstractMenu>();
    }

    #endregion Initializer

    #region Show/Hide Menus
    public AbstractMenu ShowMainMenu(EMenu menuType, object info = null)
    {
        if (currentMainMenu != null)
        {
            HideMenu(currentMainMenu);
        }

        currentMainMenu = ShowMenu(menuType, info);
        return currentMainMenu;
    }

    public AbstractMenu ShowMenu(EMenu menuType, object info = null)
    {
        // The prefab path comes from the enum, and a missing resource yields null.
        string path = menuType.GetPath();
        AbstractMenu original = Resources.Load<AbstractMenu>(path);

        if(original == null)
        {
            return null;
        }

        if (original != null)
        {
            return ShowMenu(original.gameObject, menuType, info);
        }

        return null;
    }

    public AbstractMenu ShowMenu(GameObject original, EMenu menuType, object info = null)
    {
        if (original == null)
            return null;

        GameObject obj = Instantiate(original);
        AbstractMenu menu = obj.GetComponentInHierarchy<AbstractMenu>();

        if (menu == null)
            return null;

        // The prefab's menu must declare the requested type, otherwise null is returned.
        if (menu.menuType != menuType)
            return null;

        obj.name = menuType.ToString();
        (obj.transform as RectTransform).SetParent(transform);
        shownMenus.Add(menu);

        if (menu != null)
        {
            // Init runs after the menu is registered in shownMenus and parented, but before slot
            // placement.
            menu.Init(info);
        }

        // find slot
        for (int i = 0; i < slotsInUse.Length; ++i)
        {
            // The lowest free slot is taken, so slot 3 puts the menu at local x -6000; with all 32
            // in use, the menu keeps its instantiated position and holds no slot.
            if (!slotsInUse[i])
            {
                slotsMenu[i] = menu;
                slotsInUse[i] = true;
                obj.transform.localPosition = Vector3.left * i * SLOT_OFFSET;
                break;
            }
        }

        return menu;
    }

    public AbstractMenu FindShownMenu(EMenu menuType)
    {
        for (int i = 0; i < shownMenus.Count; ++i)
        {
            // Returns the earliest-shown menu of that type when several exist.
            if (shownMenus[i].menuType == menuType)
            {
                return shownMenus[i];
            }
        }

        return null;
    }

    public bool IsMenuShown(EMenu menuType)
    {
        return FindShownMenu(menuType) != null;
    }

    public void HideMenu(EMenu menuType)
    {
        HideMenu(FindShownMenu(menuType));
    }

    public void HideMenu(AbstractMenu toHide)
    {
        if (toHide == null)
            return;

        // Clearing currentMainMenu here keeps ShowMainMenu from hiding an already destroyed menu.
        if(toHide == currentMainMenu)
        {
            currentMainMenu = null;
        }

        for (int i = 0; i < slotsMenu.Length; ++i)
        {
            if (slotsMenu[i] == toHide)
            {
                slotsMenu[i] = null;
                slotsInUse[i] = false;
                break;
            }
        }
        shownMenus.Remove(toHide);
        Destroy(toHide.gameObject);
    }
    #endregion Show/Hide Menus

    public void UpdateScale(float scale)
    {
        for (int i = 0; i < shownMenus.Count; ++i)
        {
            shownMenus[i].UpdateScale(scale);
        }
        // Stored after forwarding, so the system keeps the last scale applied.
        this.scale = scale;
    }
}
