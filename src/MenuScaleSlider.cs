/*
 * Binds a slider to the saved menu scale, stored as the slider value divided by its maximum. It
 * loads the saved value once save data is ready and writes each change back. It also repositions
 * the main menu's arrow when that menu is shown.
 */
using UnityEngine;

public class MenuScaleSlider : MenuSlider
{
    protected override void Start()
    {
        base.Start();

        Singletons.saveGame.WaitUntilLoaded(OnDataLoaded);

        // Subscribed after base.Start, so the SetValue(0) made there writes no scale.
        onValueChanged += OnValueChanged;
    }

    protected override void OnDestroy()
    {
        onValueChanged -= OnValueChanged;
        base.OnDestroy();
    }

    private void OnValueChanged(MenuSlider obj)
    {
        float scale = (float)GetValue() / (float)values.max;

        Singletons.saveGame.WaitUntilLoaded(() => Singletons.saveGame.settings.SetMenuScale(scale));

        MainMenu main = Singletons.menu.FindShownMenu(EMenu.MainMenu) as MainMenu;
        if (main != null)
        {
            main.RefreshArrowPosition();
        }
    }

    private void OnDataLoaded()
    {
        float scale = Singletons.saveGame.settings.GetMenuScale();
        SetValue(Mathf.RoundToInt(scale * values.max));
    }
}
