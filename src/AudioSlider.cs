/*
 * Binds an integer menu slider to the saved volume of the bus named in bus. It converts between
 * the slider's min to max range and a volume fraction, in both directions.
 */
using UnityEngine;

public class AudioSlider : MenuSlider
{
    [SerializeField, HideInInspector]
    internal string bus = "Master";

    protected override void Start()
    {
        base.Start();

        Singletons.saveGame.WaitUntilLoaded(() =>
        {
            float vol = Singletons.saveGame.settings.GetVolume(bus);
            int volRange = values.max - values.min;
            // With min 0, max 10 and a stored volume of 0.35, 10 * 0.35 rounds to 4, so the slider
            // shows 4. OnValueChanged maps 4 back to 0.4.
            SetValue(values.min + Mathf.RoundToInt(volRange * vol));
        });

        onValueChanged += OnValueChanged;
    }

    protected override void OnDestroy()
    {
        onValueChanged -= OnValueChanged;
        base.OnDestroy();
    }

    void OnValueChanged(MenuSlider obj)
    {
        float vol = (float)(GetValue() - values.min) / (float)(values.max - values.min);
        Singletons.saveGame.WaitUntilLoaded(() =>
        {
            Singletons.saveGame.settings.SetVolume(bus, vol);
        });
    }
}
