/*
 * Shows the scale corner graphic only while the scale slider is hovered, and only while this tab
 * has focus. TakeFocus attaches the slider's hover handlers and matches the graphic to the current
 * hover state; YieldFocus and OnDestroy both detach them and hide the graphic.
 */
using UnityEngine;

public class GraphicsTab : OptionsTab
{
    public RectTransform scaleCornerAsset;
    public MenuSlider scaleSlider;
    public GameObject vsync;

    public override void TakeFocus()
    {
        base.TakeFocus();

        scaleSlider.onHover += OnHover;
        scaleSlider.onHoverExit += OnHoverExit;

        scaleCornerAsset.gameObject.SetActive(scaleSlider.isHover);
    }

    public override void YieldFocus()
    {
        base.YieldFocus();
        FreeResources();
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        FreeResources();
    }

    /// <summary>
    /// Shared by YieldFocus and OnDestroy; removing a C# delegate handler that is not attached does
    /// nothing, so running this twice is harmless.
    /// </summary>
    private void FreeResources()
    {
        scaleSlider.onHover -= OnHover;
        scaleSlider.onHoverExit -= OnHoverExit;
        scaleCornerAsset.gameObject.SetActive(false);
    }

    private void OnHover(MenuButton btn)
    {
        scaleCornerAsset.gameObject.SetActive(true);
    }
		
    private void OnHoverExit(MenuButton btn)
    {
        scaleCornerAsset.gameObject.SetActive(false);
    }
}
