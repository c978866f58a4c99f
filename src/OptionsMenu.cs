/*
 * Hosts the options panel: Awake instantiates the panel prefab inside container, Start gives it
 * focus and OnDestroy takes focus back before the base teardown. While active, the menu sets the
 * input controller's maximum priority to its own before each input update, and a cancel press
 * leaves through GoBack, which applies and saves settings, shows the pause menu and hides this
 * one.
 */
using TelmeTra;
using UnityEngine;

public class OptionsMenu : AbstractMenu
{
    public bool isInTransition { get; private set; }
	public RectTransform container;
	public GameObject optionsPrefab;
	public OptionsPanel panel { get; private set; }

    public OptionsMenu() 
		: base(true, true, false)
	{
		//EMPTY
	}

	protected override void Awake()
	{
        isInTransition = false;
		GameObject optsPanelPrefab = Instantiate(this.optionsPrefab, container.position, Quaternion.identity, this.container) as GameObject;
        panel = optsPanelPrefab.GetComponentInHierarchy<OptionsPanel>();
        optsPanelPrefab.GetComponent<RectTransform>().AnchorsToCorners();

		// Built before base.Awake runs, with the panel placed ahead of this menu in the input
		// order.
		data.customInputOrder = new MenuComponent[] { panel, this };
		base.Awake();
	}

    protected override void Start()
    {
        base.Start();
        if (panel != null)
        {
            panel.TakeFocus();
        }
    }

    protected override void OnDestroy()
    {
        if (panel != null)
        {
            panel.YieldFocus();
        }

        base.OnDestroy();
    }

    private void OnBack(MenuButton btn)
    {
        GoBack();
    }

#pragma warning disable CS0169
    private void OnSettingsSaved(TelmeTra.ESaveResult result)
    {
        if (result != TelmeTra.ESaveResult.Success)
        {
        }
    }
#pragma warning restore CS0169

    protected override void RegisterInputListeners_Internal(int assignedPriority)
    {
        base.RegisterInputListeners_Internal(assignedPriority);
        InputController.RegisterToPreInputUpdate(OnPreInputUpdate, assignedPriority, this.ownerLocalPlayerId);
        InputController.RegisterToSingleButtonEvent("MenuCancel", OnInputCancel, assignedPriority, this.ownerLocalPlayerId);
    }

    protected override void UnregisterInputListeners_Internal()
    {
        base.UnregisterInputListeners_Internal();
        InputController.UnregisterFromPreInputUpdate(OnPreInputUpdate);
        InputController.UnregisterFromSingleButtonEvent("MenuCancel", OnInputCancel);
    }

    private void OnPreInputUpdate(InputController.InputLoopEventData data)
    {
        Singletons.inputController.SetMaximumPriority(GetInputPriority());
    }

    private void OnInputCancel(SingleButtonInputEvent e)
    {
        if (e.IsButtonDown())
        {
            e.FullyConsume(-1, true, false);
            GoBack();
        }
    }

    private void GoBack()
    {
        // isInTransition is set on the first call and not cleared here, so repeated cancel presses
        // while the menu hides do nothing.
        if (isInTransition)
            return;

        isInTransition = true;
        // Settings are applied and saved before switching menus; the save result goes to
        // OnSettingsSaved.
        Singletons.saveGame.settings.ApplyAllSettings(false, false);
        Singletons.saveGame.settings.Save(OnSettingsSaved);
        Singletons.menu.ShowMenu(EMenu.PauseMenu, null);
        Singletons.menu.HideMenu(this);
    }
}
