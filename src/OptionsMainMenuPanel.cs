/*
 * Main menu panel that builds an options prefab under container and forwards focus changes to it.
 * Each time focus leaves, all settings are applied and a save is started.
 */
using TelmeTra;
using UnityEngine;

public class OptionsMainMenuPanel : MainMenuPanel
{
    public GameObject           optionsPrefab;
    public RectTransform        container;

    OptionsPanel                panel;

    public OptionsMainMenuPanel() : base(true, true, false) { }

    protected override void Awake()
    {
        GameObject subMenuGameObject = GameObject.Instantiate<GameObject>(optionsPrefab, container.position, Quaternion.identity, container);
        panel = subMenuGameObject.GetComponentInHierarchy<OptionsPanel>();
        subMenuGameObject.GetComponent<RectTransform>().AnchorsToCorners();

        // Input goes to this panel before the embedded options panel; this is set before
        // base.Awake runs.
        data.customInputOrder = new MenuComponent[] { this, panel };
        base.Awake();
    }

    public override void TakeFocus(System.Action onAnimDone = null)
    {
        if (panel != null) panel.TakeFocus();

        base.TakeFocus(onAnimDone);
    }

    /// <summary>
    /// Settings are applied and saved before focus passes on, each time this panel yields focus.
    /// </summary>
    public override void YieldFocus(System.Action onAnimDone = null, bool showPreview = true)
    {
        Singletons.saveGame.settings.ApplyAllSettings(false, false);
        Singletons.saveGame.settings.Save(OnSettingsSaved);

        if (panel != null) panel.YieldFocus();
        base.YieldFocus(onAnimDone, showPreview);
    }

    void OnSettingsSaved(ESaveResult result)
    {
    }
}
