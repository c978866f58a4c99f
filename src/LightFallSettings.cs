/*
 * Holds one user's game settings (volume per audio category, input layouts, language, vsync, menu
 * scale, subtitles, vibration strengths, screen mode and a few gameplay toggles), stores them as
 * versioned binary data and pushes them into Unity, Master Audio and game systems. ResetData fills
 * in defaults, and Write and Read handle fields in a fixed order, each block gated by a version
 * number. Most setters only change the stored fields; SetVolume and SetMenuScale also act at once.
 * The Apply methods copy stored values to their systems, and after Read, ApplyAllSettings is
 * queued to run once the game has initialized. Menus reach most settings through GetIntValue,
 * GetFloatValue and SetValue keyed by ELightFallSetting, and resolution or windowed changes can be
 * tried behind a confirmation popup that reverts on refusal or timeout.
 */
using UnityEngine;
using System;
using System.IO;
using System.Collections.Generic;
using DarkTonic.MasterAudio;
using TelmeTra;

public class LightFallSettings : Savable
{
    public const string MASTER_VOLUME_CATEGORY = "Master";
    public const string MUSIC_VOLUME_CATEGORY = "Music";
    public const string SFX_VOLUME_CATEGORY = "SFX";
    public const string AMBIENCE_VOLUME_CATEGORY = "Ambience";
    public const string VOICE_OVER_VOLUME_CATEGORY = "VoiceOver";

    public const bool APPLY_VOLUME_CHANGES_IMMEDIATELY = true;
    public const int VSYNC_PASSES = 1;
    public const string LOC_KEY_RESOLUTION_PROMPT = "Options_Resolution_Confirm";

    private const float DEFAULT_VOLUME = 1f;
    private const float MIN_UI_SCALE = 0.5f;
    private const float DEFAULT_VIBRATION = 0.7f;
    private const bool USES_DETAILED_HUD_BY_DEFAULT = true;
    private const bool DISPLAY_GHOST_BY_DEFAULT = true;
    private const bool INVERT_SPRINT_BY_DEFAULT = false;
    private const bool WINDOWED_BY_DEFAULT = false;

    /// <summary>
    /// Resolution packs into one int: width in bits 15 to 31, height in bits 0 to 14. Widths 0 to
    /// 65535 and heights 0 to 32767 round-trip; a larger height spills into the width bits, and a
    /// width of 65536 or more reaches bit 31, so the arithmetic right shift decodes it as negative.
    /// </summary>
    private const int RESOLUTION_WIDTH_MASK_OFFSET = 15;
    private const int RESOLUTION_WIDTH_MASK = unchecked((int)0xFFFF8000); // 17 bits
    private const int RESOLUTION_HEIGHT_MASK_OFFSET = 0;
    private const int RESOLUTION_HEIGHT_MASK = 0x7FFF; // 15 bits

    /// <summary>
    /// Volume per category name: the Master entry plus one per bus. GetVolume falls back to 1 for
    /// missing names, but RefreshVolume_Internal indexes the Master and Music entries directly, so
    /// both must exist.
    /// </summary>
    private Dictionary<string, float> audioVolume;
    /// <summary>
    /// Strength per EVibrationSetting, indexed by the enum's int value; it stays null until
    /// ResetData allocates it.
    /// </summary>
    private float[] vibrationStrengths;
    private EKeyboardLayoutSetting keyboardLayout;
    private EControllerLayoutSetting controllerLayout;
    /// <summary>
    /// Language last passed to LocalizationUtils.SetLanguage. It starts null, so the first
    /// ApplyLanguage with a non-null language always applies it.
    /// </summary>
    private string lastAppliedLanguage;
    /// <summary>
    /// Turned into a language name only in GetLanguage, and only when ApplicationData does not
    /// force a language.
    /// </summary>
    private int languageIndex = 0;

    private int vsync;
    /// <summary>
    /// Kept as 0 or 1 so GetIntValue and SetValue can pass it as an int; the getters test for 1, so
    /// any other value reads as off.
    /// </summary>
    private int showSubtitles;
    private int hasUserSetSubtitles;
    private float menuScale;

    /// <summary>
    /// Target display mode. Setters and Read only change these fields; the screen follows only in
    /// ApplyResolutionAndRefreshRate or ApplyWindowedMode.
    /// </summary>
    private int xRes;
    private int yRes;
    private int hz;
    private bool usesDetailedSpeedRunHud;
    private bool doDisplayGhost;
    private bool doInvertSprint;
    private bool isWindowed;

    private int lastSpeedrunPlayed;


    public LightFallSettings(CrossPlatformUser user) : base(user, 1, true)
    {

    }

    /// <summary>
    /// Pushes stored settings to their systems. force also re-sends every volume, which SetVolume
    /// otherwise does per change; doApplyResolution is opt-in because it changes the display mode
    /// and fullscreen state. Read passes true for both.
    /// </summary>
    public void ApplyAllSettings(bool force = false, bool doApplyResolution = false)
    {
        if (force)
            RefreshAllVolumes();

        ApplyInputLayouts();
        ApplyLanguage();
        ApplyGraphics();
        ApplySpeedRunHUD();
        ApplyGhostOpacity();
        ApplySprintInversion();

        if (doApplyResolution)
        {
            ApplyResolutionAndRefreshRate();
            ApplyWindowedMode();
        }
    }

    public void ApplyInputLayouts()
    {
        // Each getter may return a layout forced by ApplicationData instead of the stored setting;
        // both are set for local player 0.
        Singletons.inputController.SetInputLayout(GetKeyboardLayout(), 0);
        Singletons.inputController.SetInputLayout(GetControllerLayout(), 0);
    }

    public void ApplyLanguage()
    {
        string targetLanguage = GetLanguage();
        // An unchanged language skips SetLanguage, so repeated ApplyAllSettings calls (Read queues
        // two) do not call it again.
        if (targetLanguage != lastAppliedLanguage)
        {
            LocalizationUtils.SetLanguage(targetLanguage);
        }
        lastAppliedLanguage = targetLanguage;
    }

    public void ApplyGraphics()
    {
        // The stored count goes straight to QualitySettings.vSyncCount, where 0 means no sync.
        QualitySettings.vSyncCount = GetVSync();
        Singletons.menu.UpdateScale(GetMenuScale());
    }

    public void ApplyResolutionAndRefreshRate()
    {
        // Fullscreen is the inverse of isWindowed, so this also changes the window state; hz is
        // the requested refresh rate.
        Screen.SetResolution(xRes, yRes, !isWindowed, hz);
    }

    public void ApplyWindowedMode()
    {
        Screen.fullScreen = !isWindowed;
    }

    /// <summary>
    /// Applies the stored resolution at once, so the caller must set the new values with
    /// SetResolution and SetRefreshRate first. The popup answer and the timer both close over
    /// isDone; whichever runs first acts, and the later one returns. Refusal or timeout restores
    /// revertToResolution and reapplies it, and onAppliedOrReverted receives the resolution left in
    /// effect.
    /// </summary>
    public void ApplyResolutionAndRevertIfNotConfirmed(Resolution revertToResolution, float autoRevertTimer, Action<Resolution> onAppliedOrReverted)
    {
        bool isDone = false;
        ApplyResolutionAndRefreshRate();
        // Writes the old values back into the stored fields, not only to the screen, so a later
        // Write saves the reverted mode.
        Action revert = () =>
        {
            if (this == null)
                return;

            SetResolution(revertToResolution.width, revertToResolution.height);
            SetRefreshRate(revertToResolution.refreshRate);
            ApplyResolutionAndRefreshRate();
        };
        Action<bool> cb = (bool confirmed) =>
        {
            if (this == null)
                return; // Settings instance destroyed (either ended session, or reloaded)

            if (isDone)
                return; // A callback was issued to this cb. Block any other.
            isDone = true;
        
            if (!confirmed)
            {
                revert();
                onAppliedOrReverted.SafeInvoke(revertToResolution);
            }
            else
            {
                // Confirmation reports the stored fields, which hold what was applied at the top
                // of the method.
                onAppliedOrReverted.SafeInvoke(new Resolution()
                {
                    width = xRes,
                    height = yRes,
                    refreshRate = hz
                });
            }
        };


        YesNoPopup.Info cfg = new YesNoPopup.Info()
        {
            localPlayerId = 0,
            text = LocalizationUtils.LocalizeString(LOC_KEY_RESOLUTION_PROMPT),
            yesText = LocalizationUtils.LocalizeString("Generic_Yes"),
            noText = LocalizationUtils.LocalizeString("Generic_No"),
            callback = cb
        };
        // The popup is kept so the timer can close it when no answer arrives in time.
        YesNoPopup ynp = (YesNoPopup)Singletons.menu.ShowMenu(EMenu.YesNoPopup, cfg);

        // Auto-revert
        Action onTimerDone = () =>
        {
            if (isDone)
                return; // A callback was issued to this cb. Block any other.
            isDone = true;

            // The menu singleton may be null when the timer fires; then only the popup hide is
            // skipped, and the revert and callback still run.
            if (Singletons.menu != null)
            {
                Singletons.menu.HideMenu(ynp);
            }
            revert();
            onAppliedOrReverted.SafeInvoke(revertToResolution);
        };
        TimerWrapper timer = new TimerWrapper();
        // UnscaledTime keeps the countdown running while Time.timeScale is 0, so a paused game
        // still reverts.
        timer.StartAutoTimer(autoRevertTimer, onTimerDone, false, GameUpdate.ETimerType.UnscaledTime);
    }

    /// <summary>
    /// Same confirm-or-revert flow as the resolution variant, for the windowed flag only: the
    /// stored isWindowed is applied first, refusal or timeout restores revertToWindowed, and the
    /// callback gets the windowed state left in effect.
    /// </summary>
    public void ApplyWindowedModeAndRevertIfNotConfirmed(bool revertToWindowed, float autoRevertTimer, Action<bool> onAppliedOrReverted)
    {
        bool isDone = false;
        ApplyWindowedMode();
        Action revert = () =>
        {
            if (this == null)
                return;

            SetWindowedMode(revertToWindowed);
            ApplyWindowedMode();
        };
        Action<bool> cb = (bool confirmed) =>
        {
            if (this == null)
                return; // Settings instance destroyed (either ended session, or reloaded)

            if (isDone)
                return; // A callback was issued to this cb. Block any other.
            isDone = true;

            if (!confirmed)
            {
                revert();
                onAppliedOrReverted.SafeInvoke(revertToWindowed);
            }
            else
            {
                // Reports the stored flag, which holds the value applied at the start of the
                // method.
                onAppliedOrReverted.SafeInvoke(isWindowed);
            }
        };


        YesNoPopup.Info cfg = new YesNoPopup.Info()
        {
            localPlayerId = 0,
            text = LocalizationUtils.LocalizeString(LOC_KEY_RESOLUTION_PROMPT),
            yesText = LocalizationUtils.LocalizeString("Generic_Yes"),
            noText = LocalizationUtils.LocalizeString("Generic_No"),
            callback = cb
        };
        YesNoPopup ynp = (YesNoPopup)Singletons.menu.ShowMenu(EMenu.YesNoPopup, cfg);

        // Auto-revert
        Action onTimerDone = () =>
        {
            if (isDone)
                return; // A callback was issued to this cb. Block any other.
            isDone = true;

            if (Singletons.menu != null)
            {
                Singletons.menu.HideMenu(ynp);
            }
            revert();
            onAppliedOrReverted.SafeInvoke(revertToWindowed);
        };
        TimerWrapper timer = new TimerWrapper();
        timer.StartAutoTimer(autoRevertTimer, onTimerDone, false, GameUpdate.ETimerType.UnscaledTime);
    }

    /// <summary>
    /// Does nothing; the detailed HUD choice is only stored and read back through
    /// WantsToUseDetailedHud.
    /// </summary>
    public void ApplySpeedRunHUD()
    {
    }

    public void ApplyGhostOpacity()
    {
        // SettingsMenu will alter the manager's settings with the correct value
        NoxGhost.SetDisplayGhost(doDisplayGhost);
    }

    public void ApplySprintInversion()
    {
        // Done in CHARACTER_MOVE state
    }

    public void SetLastSpeedrunPlayed(int lastSpeedrunPlayed)
    {
        this.lastSpeedrunPlayed = lastSpeedrunPlayed;
    }

    public int GetLastSpeedrunPlayed()
    {
        return lastSpeedrunPlayed;
    }

    // Graphics
    public int GetVSync()
    {
        return vsync;
    }

    public void SetVSync(int count)
    {
        vsync = count;
    }

    // Subtitles
    public bool GetSubtitles()
    {
        return showSubtitles == 1;
    }

    public void SetSubtitles(bool isOn)
    {
        showSubtitles = isOn ? 1 : 0;
    }

    public bool HasUserSetSubtitles()
    {
        return hasUserSetSubtitles == 1;
    }

    public void SetHasUserSetSubtitles(bool hasSet)
    {
        hasUserSetSubtitles = hasSet ? 1 : 0;
    }

    /// <summary>
    /// Turns subtitles on only while the user has not chosen. It does not set the user flag, so
    /// each call does this again until SetHasUserSetSubtitles(true).
    /// </summary>
    public void EnableSubtitlesIfNotSetByUser()
    {
        if (HasUserSetSubtitles())
            return;

        SetSubtitles(true);
    }

    // Menu scale
    public float GetMenuScale()
    {
        return menuScale;
    }

    public void SetMenuScale(float scale)
    {
        // Scales below 0.5 are raised, so 0.3 becomes 0.5; no upper limit is applied. The menu is
        // updated at once, so Singletons.menu must exist whenever this runs, including during
        // Read.
        if (scale < MIN_UI_SCALE)
            scale = MIN_UI_SCALE;
        menuScale = scale;
        Singletons.menu.UpdateScale(scale);
    }

    // Audio
    public float GetVolume(string category)
    {
        // Unknown categories read as 1 without being added to the dictionary.
        if (!audioVolume.ContainsKey(category))
            return DEFAULT_VOLUME;

        return audioVolume[category];
    }

    public void SetVolume(string category, float volume)
    {
        // Null or empty names are ignored; any other name is stored and sent on, even with no
        // matching bus.
        if (String.IsNullOrEmpty(category))
            return;

        audioVolume[category] = volume;
        RefreshVolume_Internal(category, volume);
    }

    /// <summary>
    /// Master is scaled by the platform factor, while other names set the Master Audio bus of the
    /// same name. Both the Master and Music paths set the music player to master times music, e.g.
    /// master 0.5 and music 0.6 give 0.3; with a platform factor of 0.8 the master level becomes
    /// 0.4. The name test here ignores case, but the dictionary lookups of "Music" and "Master" are
    /// exact and throw KeyNotFoundException when a key is missing.
    /// </summary>
    private void RefreshVolume_Internal(string category, float volume)
    {
        if (category.Equals(MASTER_VOLUME_CATEGORY, StringComparison.InvariantCultureIgnoreCase))
        {
            PlatformData data = SupportedPlatforms.GetData();
            MasterAudio.MasterVolumeLevel = volume * data.masterVolume;
            MasterAudio.PlaylistMasterVolume = volume * data.masterVolume;
            Singletons.musicPlayer.AdjustVolume(volume * audioVolume[MUSIC_VOLUME_CATEGORY]);
        }
        else
        {
            MasterAudio.SetBusVolumeByName(category, volume);
            if (category.Equals(MUSIC_VOLUME_CATEGORY, StringComparison.InvariantCultureIgnoreCase))
            {
                Singletons.musicPlayer.AdjustVolume(volume * audioVolume[MASTER_VOLUME_CATEGORY]);
            }
        }
    }

    public void RefreshAllVolumes()
    {
        // Dictionary order does not matter: Master and Music refreshes both set the music player
        // from the same two stored values, and other buses are independent.
        foreach (var kv in audioVolume)
        {
            RefreshVolume_Internal(kv.Key, kv.Value);
        }
    }

    // Vibration
    public float GetVibration(EVibrationSetting setting)
    {
        // No bounds check: setting must be below EVibrationSetting.Max, or the array throws
        // IndexOutOfRangeException.
        return vibrationStrengths[(int)setting];
    }

    public void SetVibration(EVibrationSetting setting, float strength)
    {
        vibrationStrengths[(int)setting] = strength;
    }

    // Input
    public EKeyboardInputLayout GetKeyboardLayout()
    {
        // An ApplicationData override wins over the stored setting. Qwerty and any unrecognized
        // value map to Default.
        if (ApplicationData.GetInstance().forceKeyboardLayout)
        {
            return ApplicationData.GetInstance().keyboardLayout;
        }

        switch (keyboardLayout)
        {
            case EKeyboardLayoutSetting.Azerty:
                return EKeyboardInputLayout.Azerty;

            case EKeyboardLayoutSetting.Qwerty:
            default:
                return EKeyboardInputLayout.Default;
        }
    }

    public EJoystickInputLayout GetControllerLayout()
    {
        if (ApplicationData.GetInstance().forceJoystickLayout)
        {
            return ApplicationData.GetInstance().joystickLayout;
        }

        switch (controllerLayout)
        {
            case EControllerLayoutSetting.Default:
                return EJoystickInputLayout.Default;

            case EControllerLayoutSetting.Asian:
                return EJoystickInputLayout.InvertedButtons;

            // SystemDefault, and any unrecognized value, choose inverted buttons when either the
            // active language or the platform data calls for the Asian layout.
            case EControllerLayoutSetting.SystemDefault:
            default:
                return ApplicationData.IsAsianLayoutLanguage(GetLanguage()) || SupportedPlatforms.GetData().isAsianLayoutByDefault ? EJoystickInputLayout.InvertedButtons : EJoystickInputLayout.Default;
        }
    }

    public void SetKeyboardLayout(EKeyboardLayoutSetting setting)
    {
        // Unrecognized enum values are dropped and the current layout kept. This also covers ints
        // cast to the enum in Read and SetValue.
        if (setting == keyboardLayout)
            return;

        switch (setting)
        {
            case EKeyboardLayoutSetting.Azerty:
            case EKeyboardLayoutSetting.Qwerty:
                keyboardLayout = setting;
                break;

            default:
                return; // bail
        }
    }

    public void SetControllerLayout(EControllerLayoutSetting setting)
    {
        if (setting == controllerLayout)
            return;

        switch (setting)
        {
            case EControllerLayoutSetting.SystemDefault:
            case EControllerLayoutSetting.Default:
            case EControllerLayoutSetting.Asian:
                controllerLayout = setting;
                break;

            default:
                return; // bail
        }
    }


    #region Language
    public string GetLanguage()
    {
        string lang = ApplicationData.GetInstance().lang;
        // A language forced in ApplicationData wins unless it is "Auto-detect" or empty; then the
        // stored index decides, e.g. "Auto-detect" with index 0 gives LanguageIndexToLanguage(0).
        return lang == "Auto-detect" || String.IsNullOrEmpty(lang) ? LocalizationUtils.LanguageIndexToLanguage(languageIndex) : lang;
    }

    public void SetLanguageFromIndex(int languageIndex)
    {
        // No range check; the index is stored as given.
        if (languageIndex == this.languageIndex)
            return;

        this.languageIndex = languageIndex;
    }
    #endregion


    #region Display
    
    public void SetResolution(int x, int y)
    {
        xRes = x;
        yRes = y;
    }

    /// <summary>
    /// Expects the packed form made by ResolutionToBitMask.
    /// </summary>
    public void SetResolution(int mask)
    {
        int x, y;
        ResolutionFromBitMask(mask, out x, out y);
        SetResolution(x, y);
    }

    public void SetRefreshRate(int rate)
    {
        hz = rate;
    }

    public void SetWindowedMode(bool isWindowed)
    {
        this.isWindowed = isWindowed;
    }
    
    public Resolution GetResolution()
    {
        return new Resolution()
        {
            width = xRes,
            height = yRes,
            refreshRate = hz
        };
    }

    public bool IsWindowed()
    {
        return isWindowed;
    }

    public void ResolutionFromBitMask(int value, out int x, out int y)
    {
        // Example: 62915640 masked with the width mask keeps 1920 << 15, and shifting right by 15
        // gives 1920; masking with 0x7FFF gives 1080.
        x = (value & RESOLUTION_WIDTH_MASK) >> RESOLUTION_WIDTH_MASK_OFFSET;
        y = (value & RESOLUTION_HEIGHT_MASK) >> RESOLUTION_HEIGHT_MASK_OFFSET;
    }

    public int ResolutionToBitMask(int x, int y)
    {
        // Example: 1920 by 1080 gives 1920 * 32768 + 1080 = 62915640. Inputs are not masked, so
        // out-of-range values overlap.
        return (x << RESOLUTION_WIDTH_MASK_OFFSET) | (y << RESOLUTION_HEIGHT_MASK_OFFSET);
    }

    public bool WantsToUseDetailedHud()
    {
        return usesDetailedSpeedRunHud;
    }

    public void SetUseDetailedHud(bool doUseDetailedHud)
    {
        usesDetailedSpeedRunHud = doUseDetailedHud;
    }

    public void SetDisplayGhost(bool doDisplay)
    {
        doDisplayGhost = doDisplay;
    }

    public bool IsSprintInverted()
    {
        return doInvertSprint;
    }

    public void SetInvertSprint(bool doInvert)
    {
        doInvertSprint = doInvert;
    }
    #endregion

    #region Miscellaneous
    /// <summary>
    /// With useSettingEnums true, the stored choice is returned (e.g. SystemDefault). Otherwise the
    /// layout resolved by GetKeyboardLayout or GetControllerLayout is cast through the setting
    /// enum, so the number is that input-layout value. Flags come back as 0 or 1, resolution as the
    /// packed mask, and unknown settings as 0.
    /// </summary>
    public int GetIntValue(ELightFallSetting setting, bool useSettingEnums = false)
    {
        switch (setting)
        {
            case ELightFallSetting.KeyboardLayout:
                return (int)(useSettingEnums? keyboardLayout : (EKeyboardLayoutSetting)GetKeyboardLayout());
            case ELightFallSetting.ControllerLayout:
                return (int)(useSettingEnums? controllerLayout : (EControllerLayoutSetting)GetControllerLayout());
            case ELightFallSetting.Language:
                return languageIndex;
            case ELightFallSetting.VSync:
                return vsync;
            case ELightFallSetting.LastSpeedrunPlayed:
                return lastSpeedrunPlayed;
            case ELightFallSetting.Subtitles:
                return showSubtitles;
            case ELightFallSetting.HasUserSetSubtitles:
                return hasUserSetSubtitles;
            case ELightFallSetting.Resolution:
                return ResolutionToBitMask(xRes, yRes);
            case ELightFallSetting.RefreshRate:
                return hz;
            case ELightFallSetting.UseDetailedHud:
                return usesDetailedSpeedRunHud ? 1 : 0;
            case ELightFallSetting.DisplayGhost:
                return doDisplayGhost ? 1 : 0;
            case ELightFallSetting.InvertSprint:
                return doInvertSprint ? 1 : 0;
            case ELightFallSetting.WindowedMode:
                return isWindowed ? 1 : 0;
        }
        return 0;
    }

    /// <summary>
    /// Volumes go through GetVolume, so missing categories read as 1; unknown settings return 0.
    /// </summary>
    public float GetFloatValue(ELightFallSetting setting)
    {
        switch(setting)
        {
            case ELightFallSetting.VolumeMaster:
                return GetVolume(MASTER_VOLUME_CATEGORY);
            case ELightFallSetting.VolumeMusic:
                return GetVolume(MUSIC_VOLUME_CATEGORY);
            case ELightFallSetting.VolumeSFX:
                return GetVolume(SFX_VOLUME_CATEGORY);
            case ELightFallSetting.VolumeAmbience:
                return GetVolume(AMBIENCE_VOLUME_CATEGORY);
            case ELightFallSetting.VolumeVO:
                return GetVolume(VOICE_OVER_VOLUME_CATEGORY);
            case ELightFallSetting.MenuScale:
                return menuScale;
            case ELightFallSetting.VibrationShadowCore:
                return GetVibration(EVibrationSetting.ShadowCore);
            case ELightFallSetting.VibrationCinematics:
                return GetVibration(EVibrationSetting.Cinematics);
            case ELightFallSetting.VibrationEvents:
                return GetVibration(EVibrationSetting.Events);
            case ELightFallSetting.VibrationOthers:
                return GetVibration(EVibrationSetting.Others);
            case ELightFallSetting.GhostOpacity:
                // Derived from the flag; these are the same two values Write emits for version 26.
                return doDisplayGhost ? 0.4f : 0f; // Dummy value
        }

        return 0f;
    }

    /// <summary>
    /// Flag settings treat any nonzero value as true, and Resolution expects the packed mask.
    /// Float-only settings fall through without effect.
    /// </summary>
    public void SetValue(ELightFallSetting setting, int value)
    {
        switch (setting)
        {
            case ELightFallSetting.KeyboardLayout:
                SetKeyboardLayout((EKeyboardLayoutSetting)value);
                break;
            case ELightFallSetting.ControllerLayout:
                SetControllerLayout((EControllerLayoutSetting)value);
                break;
            case ELightFallSetting.Language:
                SetLanguageFromIndex(value);
                break;
            case ELightFallSetting.VSync:
                SetVSync(value);
                break;
            case ELightFallSetting.LastSpeedrunPlayed:
                SetLastSpeedrunPlayed(value);
                break;
            case ELightFallSetting.Subtitles:
                SetSubtitles(value != 0);
                break;
            case ELightFallSetting.HasUserSetSubtitles:
                SetHasUserSetSubtitles(value != 0);
                break;
            case ELightFallSetting.Resolution:
                SetResolution(value);
                break;
            case ELightFallSetting.RefreshRate:
                SetRefreshRate(value);
                break;
            case ELightFallSetting.UseDetailedHud:
                SetUseDetailedHud(value != 0);
                break;
            case ELightFallSetting.DisplayGhost:
                SetDisplayGhost(value != 0);
                break;
            case ELightFallSetting.InvertSprint:
                SetInvertSprint(value != 0);
                break;
            case ELightFallSetting.WindowedMode:
                SetWindowedMode(value != 0);
                break;
        }
    }

    /// <summary>
    /// Volume and menu scale take effect at once through their setters; vibration strengths are
    /// only stored.
    /// </summary>
    public void SetValue(ELightFallSetting setting, float value)
    {
        switch (setting)
        {
            case ELightFallSetting.VolumeMaster:
                SetVolume(MASTER_VOLUME_CATEGORY, value);
                break;
            case ELightFallSetting.VolumeMusic:
                SetVolume(MUSIC_VOLUME_CATEGORY, value);
                break;
            case ELightFallSetting.VolumeSFX:
                SetVolume(SFX_VOLUME_CATEGORY, value);
                break;
            case ELightFallSetting.VolumeAmbience:
                SetVolume(AMBIENCE_VOLUME_CATEGORY, value);
                break;
            case ELightFallSetting.VolumeVO:
                SetVolume(VOICE_OVER_VOLUME_CATEGORY, value);
                break;
            case ELightFallSetting.MenuScale:
                SetMenuScale(value);
                break;
            case ELightFallSetting.VibrationShadowCore:
                SetVibration(EVibrationSetting.ShadowCore, value);
                break;
            case ELightFallSetting.VibrationCinematics:
                SetVibration(EVibrationSetting.Cinematics, value);
                break;
            case ELightFallSetting.VibrationEvents:
                SetVibration(EVibrationSetting.Events, value);
                break;
            case ELightFallSetting.VibrationOthers:
                SetVibration(EVibrationSetting.Others, value);
                break;
            // These values are set through their corresponding int value
            case ELightFallSetting.GhostOpacity:
                break;
        }
    }

    #endregion


    #region Serialization
    public override string bufferName
    {
        get
        {
            return "Settings";
        }
    }

    /// <summary>
    /// A negative version writes nothing. Read must consume the same blocks in the same order for a
    /// given version, or every later field is read from the wrong offset.
    /// </summary>
    public override void Write(BinaryWriter writer, int version)
    {
        if (version < 0)
            return;

        // Audio
        writer.Write(audioVolume.Count);
        foreach (var kv in audioVolume)
        {
            writer.Write(kv.Key);
            writer.Write(kv.Value);
        }

        if (version >= 11)
        {
            // Input
            writer.Write((int)keyboardLayout);
            writer.Write((int)controllerLayout);
            writer.Write(languageIndex);
        }

        if (version >= 15)
        {
            // Graphics
            writer.Write(vsync);
            writer.Write(menuScale);
        }

        if (version >= 16)
        {
            // Subtitles
            bool isOn = (showSubtitles == 1);
            writer.Write(isOn);
        }

        if (version >= 19)
        {
            // Vibrations
            writer.Write(vibrationStrengths.Length);
            for (int i = 0; i < (int)EVibrationSetting.Max; i++)
            {
                writer.Write(i);
                writer.Write(GetVibration((EVibrationSetting)i));
            }
        }

        if(version >= 23)
        {
            // Has user set sub
            bool hasSet = (hasUserSetSubtitles == 1);
            writer.Write(hasSet);
        }

        if(version >= 26)
        {
            // Jan 23, 2022
            // Resolution options
            writer.Write(xRes);
            writer.Write(yRes);
            writer.Write(hz);
            writer.Write(usesDetailedSpeedRunHud);

            // Version 27 and later store the ghost as a bool. Version 26 stores a float, 0.4 when
            // shown and 0 when hidden, which Read turns back into a bool with a 0.1 threshold.
            if (version >= 27)
            {
                //Apr 17, 2022
                writer.Write(doDisplayGhost);
            }
            else
            {
                // Not justified, it's a transitionnal patch
                writer.Write(doDisplayGhost ? 0.4f : 0f);
            }
        }

        if (version >= 28)
        {
            // May 25, 2022
            writer.Write(doInvertSprint);
            writer.Write(isWindowed);
        }

        if (version >= 30)
        {
            writer.Write(lastSpeedrunPlayed);
        }
    }

    /// <summary>
    /// Fields missing from older versions get defaults in the else branches. The last speedrun
    /// played has no default and keeps its current value below version 30.
    /// </summary>
    public override void Read(BinaryReader reader, int version)
    {
        if (version < 0)
            return;

        // Audio
        int count = reader.ReadInt32();
        for (int i = 0; i < count; i++)
        {
            string ctg = reader.ReadString();
            float volume = reader.ReadSingle();
            // The indexer adds or overwrites, so entries already in the dictionary are updated,
            // unknown names are added, and a repeated name keeps its last value.
            audioVolume[ctg] = volume;
        }

        // Input
        if(version >= 11)
        {
            // Routed through the setters, so unrecognized enum values leave the current layouts
            // unchanged.
            SetKeyboardLayout((EKeyboardLayoutSetting)reader.ReadInt32());
            SetControllerLayout((EControllerLayoutSetting)reader.ReadInt32());
            SetLanguageFromIndex(reader.ReadInt32());
        }
        else
        {
            SetKeyboardLayout(EKeyboardLayoutSetting.Qwerty);
            SetControllerLayout(EControllerLayoutSetting.SystemDefault);
            SetLanguageFromIndex(0);
        }

        // Graphics
        if (version >= 15)
        {
            SetVSync(reader.ReadInt32());
            // SetMenuScale clamps the value and updates the menu immediately.
            SetMenuScale(reader.ReadSingle());
        }
        else
        {
            SetVSync(0);
            SetMenuScale(1f);
        }

        // Subtitles
        if (version >= 16)
        {
            SetSubtitles(reader.ReadBoolean());
        }
        else
        {
            // Default value for setting that was not implemented at the time
            SetSubtitles(false);
        }

        // Vibration layout by version: 17 holds one bool, 18 one float, and 19 onward index and
        // strength pairs. Versions below 17 get 0.7 for every type.
        if (version == 17)
        {
            // Vibration. Now just a vibration strength instead of boolean
            bool doVibrate = reader.ReadBoolean();
            for (int i = 0; i < (int)EVibrationSetting.Max; i++)
            {
                SetVibration((EVibrationSetting)i, doVibrate ? 1f : 0f);
            }
        }
        else if (version == 18)
        {
            // Vibration. Now per controller and intensity settings
            float intensity = reader.ReadSingle();
            for (int i = 0; i < (int)EVibrationSetting.Max; i++)
            {
                SetVibration((EVibrationSetting)i, intensity);
            }
        }
        else if (version >= 19)
        {
            // Vibration. Per type of haptic feedback
            count = reader.ReadInt32();
            for (int i = 0; i < count; i++)
            {
                // The index read from the data is not checked here; SetVibration indexes the array
                // directly.
                var setting = (EVibrationSetting)reader.ReadInt32();
                float amount = reader.ReadSingle();
                SetVibration(setting, amount);
            }
        }
        else
        {
            for (int i = 0; i < (int)EVibrationSetting.Max; i++)
            {
                SetVibration((EVibrationSetting)i, DEFAULT_VIBRATION);
            }
        }

        if (version >= 23)
        {
            // Has user set sub
            SetHasUserSetSubtitles(reader.ReadBoolean());
        }
        else
        {
            // Default value for setting that was not implemented at the time
            SetHasUserSetSubtitles(false);
        }

        if (version >= 26)
        {
            // Resolutions
            xRes = reader.ReadInt32();
            yRes = reader.ReadInt32();
            hz = reader.ReadInt32();
            usesDetailedSpeedRunHud = reader.ReadBoolean();

            if (version >= 27)
            {
                //Apr 17, 2022
                doDisplayGhost = reader.ReadBoolean();
            }
            else
            {
                // Not justified, it's a transitionnal patch
                float intensity = reader.ReadSingle();
                // E.g. 0.4 gives true and 0 gives false.
                doDisplayGhost = intensity > 0.1f;
            }
        }
        else
        {
            // Without saved values, the current screen size and refresh rate become the stored
            // mode.
            xRes = Screen.width;
            yRes = Screen.height;
            hz = Screen.currentResolution.refreshRate;
            usesDetailedSpeedRunHud = USES_DETAILED_HUD_BY_DEFAULT;
            doDisplayGhost = DISPLAY_GHOST_BY_DEFAULT;
        }

        if (version >= 28)
        {
            // May 25, 2022
            doInvertSprint = reader.ReadBoolean();
            isWindowed = reader.ReadBoolean();
        }
        else
        {
            doInvertSprint = INVERT_SPRINT_BY_DEFAULT;
            isWindowed = WINDOWED_BY_DEFAULT;
        }

        if (version >= 30)
        {
            SetLastSpeedrunPlayed(reader.ReadInt32());
        }

        // ApplyAllSettings must await Start() of many,many things.
        GameUpdate.WaitForInit((GameUpdate guInst) =>
        {
            // The same closure runs at the end of this frame and again five frames later, so
            // ApplyAllSettings runs twice with volumes forced and resolution applied.
            Action cb = () => { ApplyAllSettings(true, true); };

            // Must await for the SettingsMenu OnEnable(), which works with velocity-frame.
            guInst.DoAtEndOfFrame(cb);
            guInst.WaitFrames(GameUpdate.ETimerType.Time, 5, cb);
        });
    }

    /// <summary>
    /// Builds the defaults and can run in or out of play mode. The dictionary is reused when it
    /// exists.
    /// </summary>
    public override void ResetData()
    {
        if (audioVolume == null)
        {
            audioVolume = new Dictionary<string, float>();
        }
        else
        {
            audioVolume.Clear();
        }

        PlatformData data = SupportedPlatforms.GetData();
        // The stored master value is the setting alone; the platform factor is applied when it is
        // refreshed, as the Master Audio level set here already has it.
        audioVolume.Add(MASTER_VOLUME_CATEGORY, DEFAULT_VOLUME);

        // In play mode, each Master Audio group bus gets an entry and its bus is set to the
        // default, and the master level is set to the platform factor alone (the default 1 times
        // that factor). Outside play mode, only the four fixed categories are added and no audio
        // calls are made.
        if (Application.isPlaying)
        {
            MasterAudio.MasterVolumeLevel = data.masterVolume;
            MasterAudio.PlaylistMasterVolume = data.masterVolume;
            var buses = MasterAudio.GroupBuses;
            for (int i = 0; i < buses.Count; i++)
            {
                audioVolume.Add(buses[i].busName, DEFAULT_VOLUME);
                MasterAudio.SetBusVolumeByName(buses[i].busName, DEFAULT_VOLUME);
            }
        }
        else
        {
            audioVolume.Add(MUSIC_VOLUME_CATEGORY, DEFAULT_VOLUME);
            audioVolume.Add(SFX_VOLUME_CATEGORY, DEFAULT_VOLUME);
            audioVolume.Add(AMBIENCE_VOLUME_CATEGORY, DEFAULT_VOLUME);
            audioVolume.Add(VOICE_OVER_VOLUME_CATEGORY, DEFAULT_VOLUME);
        }

        // These values match the fallbacks Read uses for versions that lack these fields.
        keyboardLayout = EKeyboardLayoutSetting.Qwerty;
        controllerLayout = EControllerLayoutSetting.SystemDefault;
        languageIndex = 0;

        vsync = 0;
        menuScale = 1f;

        showSubtitles = 0; // Default setting is subs off
        hasUserSetSubtitles = 0;

        // The array is sized to EVibrationSetting.Max, and every vibration index elsewhere
        // relies on that size.
        vibrationStrengths = new float[(int)EVibrationSetting.Max];
        for (int i = 0; i < (int)EVibrationSetting.Max; i++)
        {
            vibrationStrengths[i] = DEFAULT_VIBRATION;
        }

        // Defaults to the current screen mode, as Read does for versions below 26.
        xRes = Screen.width;
        yRes = Screen.height;
        hz = Screen.currentResolution.refreshRate;
        usesDetailedSpeedRunHud = USES_DETAILED_HUD_BY_DEFAULT;
        doDisplayGhost = DISPLAY_GHOST_BY_DEFAULT;
        doInvertSprint = INVERT_SPRINT_BY_DEFAULT;
        isWindowed = WINDOWED_BY_DEFAULT;

        lastSpeedrunPlayed = 0;
    }
    #endregion
}
