/*
 * Turns one saved vibration setting fully on or off. Any stored strength above zero shows as
 * selected, and selecting or deselecting stores 1 or 0, replacing any in-between strength.
 */
using TelmeTra;

public class VibrationToggle : MenuToggle
{
    public EVibrationSetting setting;

    protected override void Start()
    {
        base.Start();
        Singletons.saveGame.WaitUntilLoaded(() => { if (GetValue()) Select(); else Deselect(); });
        onSelect += OnSelect;
        onDeselect += OnDeselect;
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        onSelect -= OnSelect;
        onDeselect -= OnDeselect;
    }

    private void OnSelect(MenuToggle toggle)
    {
        SaveValue(true);
    }

    private void OnDeselect(MenuToggle toggle)
    {
        SaveValue(false);
    }

    private bool GetValue()
    {
        return Singletons.saveGame.settings.GetVibration(setting) > 0;
	}
	
	private void SaveValue(bool isSelected)
    {
        Singletons.saveGame.settings.SetVibration(setting, isSelected ? 1 : 0);
	}
}
