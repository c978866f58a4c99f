/*
 * Float menu slider bound to one ELightFallSetting. Start loads the saved value through
 * WaitUntilLoaded, and every change is written back through the same wait.
 */
using UnityEngine;

public class MenuSettingFloatSlider : MenuFloatSlider
{
    public ELightFallSetting setting;

    protected override void Start()
    {
        base.Start();

        Singletons.saveGame.WaitUntilLoaded(() =>
        {
            SetValue(Singletons.saveGame.settings.GetFloatValue(setting));
        });

        onValueChanged += OnValueChanged;
    }

    protected override void OnDestroy()
    {
        onValueChanged -= OnValueChanged;
        base.OnDestroy();
    }

    void OnValueChanged(MenuFloatSlider obj)
    {
        Singletons.saveGame.WaitUntilLoaded(() =>
        {
            Singletons.saveGame.settings.SetValue(setting, GetValue());
        });
    }
}
