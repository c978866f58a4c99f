/*
 * Keeps a slider in step with one saved vibration strength, mapping the stored fraction onto the
 * slider's min-to-max range and back.
 */
using TelmeTra;
using UnityEngine;

public class VibrationSlider : MenuSlider
{
    public EVibrationSetting setting;
		
    protected override void Start()
    {
        base.Start();
        // With min 0, max 10 and a stored strength of 0.32, the slider gets 0 + RoundToInt(3.2) =
        // 3; moving it back to 3 later stores 3 / 10 = 0.3.
        Singletons.saveGame.WaitUntilLoaded(() => { SetValue(values.min + Mathf.RoundToInt((values.max - values.min) * Singletons.saveGame.settings.GetVibration(setting))); });
        onValueChanged += OnValueChanged;
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        onValueChanged -= OnValueChanged;
    }

    private void OnValueChanged(MenuSlider obj)
    {
        // The float cast keeps the division from truncating to a whole number.
        float strength = (GetValue() - values.min) / (float)(values.max - values.min);
		Singletons.saveGame.WaitUntilLoaded(() =>
		{
            Singletons.saveGame.settings.SetVibration(setting, strength);
        });
    }
		
}
