/*
 * Shows voice-over subtitles. Start clears the text and listens to the voice-over player's
 * onShowText, and each update either clears the text or replaces it with the narrator prefix
 * followed by the localized line.
 */
using TelmeTra;
using UnityEngine.UI;

public class SubtitlesUI : AbstractMenu
{
    public Text subtitles;
		
    protected override void Start()
    {
        base.Start();
        //Clear subtitles
        this.subtitles.text = string.Empty;

        Singletons.voiceOverPlayer.onShowText += OnSubtitleUpdate;
    }

    protected override void OnDestroy()
    {
        if (Singletons.voiceOverPlayer != null)
        {
            Singletons.voiceOverPlayer.onShowText -= OnSubtitleUpdate;
        }

        base.OnDestroy();
    }

    private void OnSubtitleUpdate(NarratorSetting narrator, string loc)
    {
        // The subtitles setting is checked on every update, so turning it off clears the text at
        // the next line.
        if (Singletons.saveGame.settings.GetSubtitles() == false)
        {
            this.subtitles.text = string.Empty;
            return;
        }

        if (string.IsNullOrEmpty(loc))
        {
            this.subtitles.text = string.Empty;
        }
        else
        {
            // A narrator whose loc is 0 or out of range adds an empty prefix.
            LocalizationUtils.LocalizeFont(ref this.subtitles, narrator.GetLocalizedText() + LocalizationUtils.LocalizeString(loc), "Font_UI-Text");
        }
    }

    /// <summary>
    /// Sets the text directly, without the subtitles setting check used for voice-over lines.
    /// </summary>
    public void ShowText(string text)
    {
        LocalizationUtils.LocalizeFont(ref this.subtitles, text, "Font_UI-Text");
    }
		
}
