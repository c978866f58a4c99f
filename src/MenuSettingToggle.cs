/*
 * Menu toggle bound to an integer ELightFallSetting, where any nonzero stored value counts as on.
 * Start shows the saved state through WaitUntilLoaded, and selecting or deselecting writes 1 or 0
 * back.
 */
using UnityEngine;

public class MenuSettingToggle : MenuToggle
{
    public ELightFallSetting setting;

    protected override void Start()
    {
        base.Start();

        Singletons.saveGame.WaitUntilLoaded(() =>
        {
            if (GetValue())
                Select();
            else
                Deselect();
        });

        onSelect += OnSelect;
        onDeselect += OnDeselect;
    }

    protected override void OnDestroy()
    {
        onSelect -= OnSelect;
        onDeselect -= OnDeselect;
        base.OnDestroy();
    }

    public bool GetValue()
    {
        return Singletons.saveGame.settings.GetIntValue(setting) != 0;
    }

    void SetValue(bool val)
    {
        // Windowed mode is written only when it differs from the current windowed state. It is
        // then applied through ApplyWindowedModeAndRevertIfNotConfirmed, which is given the
        // previous state and a callback.
        if (setting == ELightFallSetting.WindowedMode)
        {
            bool prevIsWindowed = Singletons.saveGame.settings.IsWindowed();
            if (prevIsWindowed != val)
            {
                Singletons.saveGame.settings.SetValue(setting, val ? 1 : 0);
                Singletons.saveGame.settings.ApplyWindowedModeAndRevertIfNotConfirmed(prevIsWindowed, 8.0f, OnWindowedModeChangedOrReverted);
            }
        }
        else
        {
            Singletons.saveGame.settings.SetValue(setting, val ? 1 : 0);
        }
    }

    void OnSelect(MenuToggle tgl)
    {
        SetValue(true);
    }

    void OnDeselect(MenuToggle tgl)
    {
        SetValue(false);
    }

    /// <summary>
    /// Sets isSelected directly, and only when it differs from the windowed state the callback
    /// reports.
    /// </summary>
    void OnWindowedModeChangedOrReverted(bool isWindowed)
    {
        if (isWindowed != isSelected)
            isSelected = isWindowed;
    }
}
