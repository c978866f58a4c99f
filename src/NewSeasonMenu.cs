/*
 * Shows a new-season notice numbered from speedRunVersion plus one. An OK press records that
 * version as the last speedrun played, saves settings, hides the menu and raises onClose.
 */
using UnityEngine.UI;

public class NewSeasonMenu : AbstractMenu
{
    private const string LOC_TITLE = "Leaderboard_SeasonNumberTitle";
    private const string LOC_DESCRIPTION = "Leaderboard_Season{nb}Description";

    public Text title;
    public Text description;

    public event System.Action<NewSeasonMenu> onClose;

    protected override void Start()
    {
        base.Start();
        string titleTxt = LocalizationUtils.LocalizeString(LOC_TITLE);
        int seasonNb = ApplicationData.GetInstance().speedRunVersion + 1;
        titleTxt = titleTxt.Replace("{nb}", seasonNb.ToString());
        LocalizationUtils.LocalizeFont(ref title, titleTxt, "Font_UI-Text-SemiBold");

        // The season number goes into the description key itself: with speedRunVersion 2 the key
        // becomes Leaderboard_Season3Description.
        string desc = LOC_DESCRIPTION.Replace("{nb}", seasonNb.ToString());
        LocalizationUtils.LocalizeText(ref description, desc, "Font_UI-Text");

        TelmeTra.InputController.RegisterToSingleButtonEvent("MenuOk", OnOkInput, GetInputPriority(), ownerLocalPlayerId);
    }

    private void OnOkInput(TelmeTra.SingleButtonInputEvent e)
    {
        // Only a press closes the menu; releases are ignored.
        if (!e.IsButtonDown())
            return;

        Singletons.saveGame.settings.SetLastSpeedrunPlayed(ApplicationData.GetInstance().speedRunVersion);
        Singletons.saveGame.settings.Save(OnSettingsSaved);

        Singletons.menu.HideMenu(this);
        onClose.SafeInvoke(this);
    }

    private void OnSettingsSaved(TelmeTra.ESaveResult result)
    {
        if (result != TelmeTra.ESaveResult.Success)
        {
        }
    }
}
