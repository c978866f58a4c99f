/*
 * Sets up a localization demo scene. Awake applies the inspector-chosen language to I2
 * Localization and MasterAudio, creates the update and audio singletons, instantiates MasterAudio,
 * and then builds a VoiceOverPlayer whose text events feed the subtitle Text. OnDestroy detaches
 * that handler, and LocalizeImage swaps the image sprite by loc key.
 */
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.UI;


public class LocalizationDemo : MonoBehaviour
{

    public LocalizationLanguageId language;

    public GameObject masterAudioPrefab;
    public GameObject audioCtrlPrefab;
    public AudioMixer mixer;

    public VoiceOverData voData;
    public Text subtitles;

    public Image image;

    internal VoiceOverPlayer vop;

    void Awake()
    {
        string langID = language.language;

        // A name I2 doesn't know leaves its current language unchanged, but MasterAudio below
        // still gets a language; unknown names such as Auto-detect map to English.
        if (I2.Loc.LocalizationManager.HasLanguage(langID, true, true))
        {
            I2.Loc.LocalizationManager.SetLanguageAndCode(langID, I2.Loc.LocalizationManager.GetLanguageCode(langID), false, true);
        }

        // Get system language
        DarkTonic.MasterAudio.MasterAudio.DynamicLanguage = LocalizationUtils.LocalizationLanguageToSystemLanguage(langID);  // Startup does not call ReloadMasterAudio so do it here

        InitDependencies();

        GameObject MA = Instantiate(masterAudioPrefab) as GameObject;
        MA.name = "MasterAudio";

        // Init Audio
        if (Singletons.audio == null)
        {
            // Created only when no AudioController singleton exists yet, so an existing one is
            // kept.
            GameObject audioCtrl = Instantiate(audioCtrlPrefab) as GameObject;
            audioCtrl.name = "AudioController";
            Singletons.audio = audioCtrl.GetComponent<AudioController>();
        }

        // Setup Voice Over Playable
        vop = new VoiceOverPlayer(voData);
        // Detached again in OnDestroy, so the player no longer holds this component's handler once
        // it is destroyed.
        vop.onShowText += OnUpdateSubtitle;
    }

    void OnDestroy()
    {
        if (vop != null)
        {
            vop.onShowText -= OnUpdateSubtitle;
        }
    }

    void InitDependencies()
    {
        GameObject go = new GameObject("GameUpdate");
        Singletons.gameUpdate = go.AddComponent<GameUpdate>();
        go.AddComponent<EarlyUpdater>();
        go.AddComponent<LateUpdater>();

        // MusicHandler needs it
        Singletons.audioMixer = mixer;

        var myGo = new GameObject("MusicIntroReceiver");
        myGo.AddComponent<CustomAudioEventsReceiver>();
    }

    void OnUpdateSubtitle(NarratorSetting narrator, string loc)
    {
        if (subtitles != null)
        {
            // An empty key clears the subtitle instead of showing the Empty loc key text that
            // LocalizeString would return.
            if (string.IsNullOrEmpty(loc))
            {
                subtitles.text = string.Empty;
            }
            else
            {
                // The narrator's localized text is prefixed to the line, and the UI-text font is
                // applied with it.
                LocalizationUtils.LocalizeFont(ref subtitles, narrator.GetLocalizedText() + LocalizationUtils.LocalizeString(loc), LocalizationUtils.KEY_FONT_UI_TEXT);
            }
        }
    }

    internal void LocalizeImage(string loc)
    {
        if (!string.IsNullOrEmpty(loc))
        {
            Sprite s = LocalizationUtils.LocalizeObject<Sprite>(loc);
            // A failed lookup keeps whatever sprite is already shown.
            if (s != null)
            {
                image.sprite = s;
            }
        }
    }
}
