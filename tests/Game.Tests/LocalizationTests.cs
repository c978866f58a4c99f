using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using DarkTonic.MasterAudio;
using I2.Loc;
using Steamworks;
using TelmeTra;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Game.Tests
{
    /// <summary>Language choice, localized text and assets, and the online sheet refresh.</summary>
    public class LocalizationTests
    {
        #region Language choice and auto-detect

        /// <summary>
        /// SetLanguageFromIndex only records the options entry; ApplyLanguage is what reaches the
        /// string table, I2's language code and the MasterAudio voice language, all checked
        /// together below.
        /// </summary>
        [Fact]
        public void ChosenLanguageIsAppliedToTextAndVoice()
        {
            using var world = new TestWorld();
            using var core = new GameServices(world, true);
            LightFallSettings settings = Singletons.saveGame.settings;

            // Entry 2 of the options list: the first I2 language after the auto-detect entry.
            settings.SetLanguageFromIndex(2);
            settings.ApplyLanguage();

            Assert.Equal(LocalizationUtils.LOC_LANG_FRENCH, LocalizationUtils.GetLanguage());
            Assert.Equal(LocalizationUtils.IETF_LANGUAGE_FRENCH, LocalizationManager.CurrentLanguageCode);
            Assert.Equal("Oui", LocalizationUtils.LocalizeString(LocalizationUtils.KEY_YES));
            Assert.Equal(SystemLanguage.French, MasterAudio.DynamicLanguage);
            Assert.False(settings.GetSubtitles());

            // Entry 0 is auto-detect: without Steam the OS language decides, and Chinese turns
            // subtitles on.
            Application.systemLanguage = SystemLanguage.ChineseSimplified;
            settings.SetLanguageFromIndex(0);
            settings.ApplyLanguage();

            Assert.Equal(LocalizationUtils.LOC_LANG_CHINESE, LocalizationUtils.GetLanguage());
            Assert.Equal("是", LocalizationUtils.LocalizeString(LocalizationUtils.KEY_YES));
            Assert.True(settings.GetSubtitles());

            // A language forced in the application data wins over the player's entry.
            ApplicationData.GetInstance().lang = LocalizationUtils.LOC_LANG_RUSSIAN;
            // GetLanguage returns the forced value although entry 0, auto-detect, is still the
            // stored choice.
            Assert.Equal(LocalizationUtils.LOC_LANG_RUSSIAN, settings.GetLanguage());
        }

        /// <summary>
        /// Steam language names map to game languages; the german row shows a Steam language that
        /// ends as English, not German, and only the Chinese and Korean rows turn subtitles on.
        /// </summary>
        [Theory]
        [InlineData("schinese", "Chinese", true)]
        [InlineData("koreana", "Korean", true)]
        [InlineData("french", "French", false)]
        [InlineData("german", "English", false)]
        public void AutoDetectTakesTheSteamLanguage(string steamLanguage, string expected, bool subtitles)
        {
            using var world = new TestWorld();
            using var core = new GameServices(world, true);
            SteamAPI.StandInEnabled = true;
            new SteamPlatform().Init();
            SteamApps.StandInLanguage = steamLanguage;
            // The OS language is not asked while Steam runs.
            Application.systemLanguage = SystemLanguage.Japanese;

            LocalizationUtils.SetLanguage(LocalizationUtils.LANG_AUTO_DETECT);

            Assert.True(SteamManager.Initialized);
            Assert.Equal(expected, LocalizationUtils.GetLanguage());
            Assert.Equal(subtitles, Singletons.saveGame.settings.GetSubtitles());
        }

        [Fact]
        public void UnknownLanguagesFallBackToAutoDetectOrEnglish()
        {
            using var world = new TestWorld();

            // Indices outside 0..8, on either side, give auto-detect rather than an error.
            Assert.Equal(LocalizationUtils.LANG_AUTO_DETECT, LocalizationUtils.LanguageIndexToLanguage(0));
            Assert.Equal(LocalizationUtils.LOC_LANG_ENGLISH, LocalizationUtils.LanguageIndexToLanguage(1));
            // The last language of the source is the scroller's "Auto Select" entry, left out of the list.
            Assert.Equal(LocalizationUtils.LOC_LANG_KOREAN, LocalizationUtils.LanguageIndexToLanguage(8));
            Assert.Equal(LocalizationUtils.LANG_AUTO_DETECT, LocalizationUtils.LanguageIndexToLanguage(9));
            Assert.Equal(LocalizationUtils.LANG_AUTO_DETECT, LocalizationUtils.LanguageIndexToLanguage(-4));
            Assert.Equal(LocalizationUtils.LANG_AUTO_DETECT, LocalizationUtils.LanguageIndexToLanguage(40));

            // Unknown language names give auto-detect, not English.
            Assert.Equal(LocalizationUtils.LANG_AUTO_DETECT, new LocalizationLanguageId("Klingon").language);
            Assert.Equal(LocalizationUtils.LOC_LANG_KOREAN, new LocalizationLanguageId("Korean").language);
            // German maps to SystemLanguage.English here, and traditional Chinese, like simplified
            // Chinese in the first test, maps to the one Chinese localization language.
            Assert.Equal(SystemLanguage.English, LocalizationUtils.LocalizationLanguageToSystemLanguage(LocalizationUtils.LOC_LANG_GERMAN));
            Assert.Equal(LocalizationUtils.LOC_LANG_CHINESE, LocalizationUtils.SystemLanguageToLocalizationLanguage(SystemLanguage.ChineseTraditional));

            // The IETF check ignores case and accepts either '-' or '_' after the code, but "eng"
            // fails, so a matching prefix alone is not enough.
            Assert.True(LocalizationUtils.IsLanguageIETF("EN-us", "en"));
            Assert.True(LocalizationUtils.IsLanguageIETF("en_US", "en"));
            Assert.False(LocalizationUtils.IsLanguageIETF("eng", "en"));

            // The language button component ignores a language the sources do not hold.
            SetLanguage button = world.Add<SetLanguage>();
            button._Language = "Spanish";
            // Spanish exists in the source and is applied; Elvish does not, so the second call
            // leaves Spanish in place.
            button.ApplyLanguage();
            button._Language = "Elvish";
            button.ApplyLanguage();
            Assert.Equal("Spanish", LocalizationManager.CurrentLanguage);
            // Puts the shared current language back to English after the Spanish choice.
            LocalizationManager.CurrentLanguage = LocalizationUtils.LOC_LANG_ENGLISH;
        }

        #endregion

        #region Localized text, fonts, images and platform keys

        [Fact]
        public void PlatformKeysPreferTheCurrentPlatform()
        {
            using var world = new TestWorld();
            List<PlatformData> platforms = SupportedPlatforms.GetAllPlatforms();
            // platforms[0] acts as the running platform's entry; giving it _pc and adding a Switch
            // entry makes both suffixes known to the key rules.
            platforms[0].localizationSuffix = "_pc";
            platforms.Add(new PlatformData { platform = RuntimePlatform.Switch, localizationSuffix = "_switch" });
            LanguageSource source = GlobalSource();
            AddTerm(source, "Test_Title", "plain");
            AddTerm(source, "Test_Title_pc", "pc");
            AddTerm(source, "Test_Title_switch", "switch");
            AddTerm(source, "Test_Only_switch", "switch only");

            // Only declared suffixes are stripped, in any case: _PC goes, _ps4 stays since no
            // entry declares it, and null becomes empty.
            Assert.Equal("Title", LocalizationUtils.RemovePlatformSuffixes("Title_PC"));
            Assert.Equal("Title_ps4", LocalizationUtils.RemovePlatformSuffixes("Title_ps4"));
            Assert.Equal(string.Empty, LocalizationUtils.RemovePlatformSuffixes(null));

            // Lookup order seen here: the term with this platform's suffix, then the plain term,
            // then another platform's; with none of them the result is empty.
            Assert.Equal("Test_Title_pc", LocalizationUtils.GetFinalKeyFromGeneric("Test_Title"));
            Assert.Equal("Test_Only_switch", LocalizationUtils.GetFinalKeyFromGeneric("Test_Only"));
            Assert.Equal(string.Empty, LocalizationUtils.GetFinalKeyFromGeneric("Test_Missing"));
            // A key asked with another platform's suffix still resolves to this platform's term.
            Assert.Equal("pc", LocalizationUtils.LocalizeString("Test_Title_switch"));

            // Failures come back as text rather than exceptions; a newline in the key shows as
            // {IC} in the message.
            Assert.Equal(LocalizationUtils.ERROR_NO_LOC_KEY, LocalizationUtils.LocalizeString(string.Empty));
            Assert.Equal("Loc key (Test_Missing) not found", LocalizationUtils.LocalizeString("Test_Missing"));
            Assert.Equal("Loc key (A{IC}B) not found", LocalizationUtils.LocalizeString("A\nB"));

            // The game's Localize component takes its term through the same platform rules.
            GameObject labelObject = new GameObject("Label");
            // The object is inactive while the component is added, so mTerm is set before the
            // component is enabled; reactivating it fills the label.
            labelObject.SetActive(false);
            Text label = labelObject.AddComponent<Text>();
            labelObject.AddComponent<VeldeLio>().mTerm = "Test_Title_switch";
            labelObject.SetActive(true);
            Assert.Equal("pc", label.text);

            // A platform without data of its own takes the plain key before another platform's.
            platforms[0].platform = RuntimePlatform.PS4;
            // The plain term now wins although Test_Title_pc still exists, so a suffix counts only
            // through a platform entry that matches the running platform.
            Assert.Equal("Test_Title", LocalizationUtils.GetFinalKeyFromGeneric("Test_Title"));
            Assert.Equal("Test_Only_switch", LocalizationUtils.GetFinalKeyFromGeneric("Test_Only"));
        }

        [Fact]
        public void FontsAndTextFollowTheLanguage()
        {
            using var world = new TestWorld();
            using var core = new GameServices(world, true);
            Font latin = RegisterFont("UI-Text");
            Font chinese = RegisterFont("UI-Text-zh");
            LanguageSource source = GlobalSource();
            // The column is found by its IETF code because cells follow the source's language
            // order; the font term's Chinese cell is then set to a registered font name.
            int chineseColumn = source.mLanguages.FindIndex(language => language.Code == LocalizationUtils.IETF_LANGUAGE_CHINESE);
            LocalizationManager.GetTermData(LocalizationUtils.KEY_FONT_UI_TEXT).Languages[chineseColumn] = "UI-Text-zh";

            GameObject labelObject = new GameObject("Label");
            Text label = labelObject.AddComponent<Text>();
            labelObject.AddComponent<VeldeLioFont>();
            // One frame lets the new VeldeLioFont apply the font for the starting language.
            world.Run(1);
            Assert.Same(latin, label.font);

            LocalizationUtils.SetLanguage(LocalizationUtils.LOC_LANG_CHINESE);
            // A language switch updates the live label without another frame.
            Assert.Same(chinese, label.font);

            Text other = new GameObject("Other").AddComponent<Text>();
            // LocalizeText sets both the text from the text key and the font named by the font key
            // in the current language.
            LocalizationUtils.LocalizeText(ref other, LocalizationUtils.KEY_NO, LocalizationUtils.KEY_FONT_UI_TEXT);
            Assert.Equal("否", other.text);
            Assert.Same(chinese, other.font);
            // A font key that names no font keeps the font the text has.
            LocalizationUtils.LocalizeText(ref other, LocalizationUtils.KEY_YES, LocalizationUtils.KEY_FONT_UI_NUMBERS);
            Assert.Equal("是", other.text);
            Assert.Same(chinese, other.font);
        }

        [Fact]
        public void ChineseGetsItsOwnImageAndLayout()
        {
            using var world = new TestWorld();
            using var core = new GameServices(world, true);
            VeldeLioImageData data = ScriptableObject.CreateInstance<VeldeLioImageData>();
            data.defaultImage = GameBoot.NewSprite("Logo");
            data.chineseImage = GameBoot.NewSprite("Logo_zh");
            RectTransform defaultLayout = NewRect("DefaultLayout", new Vector2(0.1f, 0.2f));
            // The two layouts get distinct anchors so anchorMin shows which one was copied onto
            // the logo.
            RectTransform chineseLayout = NewRect("ChineseLayout", new Vector2(0.3f, 0.4f));

            RectTransform logoRect = NewRect("Logo", Vector2.zero);
            Image logo = logoRect.gameObject.AddComponent<Image>();
            VeldeLioImage localizedImage = logoRect.gameObject.AddComponent<VeldeLioImage>();
            localizedImage.imageData = data;
            VeldeLioTransform localizedLayout = logoRect.gameObject.AddComponent<VeldeLioTransform>();
            localizedLayout.defaultTransform = defaultLayout;
            localizedLayout.chineseTransform = chineseLayout;
            world.Run(1);

            Assert.Same(data.defaultImage, logo.sprite);
            Assert.Equal(defaultLayout.anchorMin, logoRect.anchorMin);

            LocalizationUtils.SetLanguage(LocalizationUtils.LOC_LANG_CHINESE);
            // Switching to Chinese swaps both the sprite and the anchors at once, without a frame.
            Assert.Same(data.chineseImage, logo.sprite);
            Assert.Equal(chineseLayout.anchorMin, logoRect.anchorMin);

            // Japanese is not "zh": the default image and layout come back.
            LocalizationUtils.SetLanguage(LocalizationUtils.LOC_LANG_JAPANESE);
            Assert.Same(data.defaultImage, logo.sprite);
            Assert.Equal(defaultLayout.anchorMin, logoRect.anchorMin);
        }

        [Fact]
        public void NamesAndParametersAreLocalized()
        {
            using var world = new TestWorld();
            using var core = new GameServices(world, true);
            LocalizationUtils.SetLanguage(LocalizationUtils.LOC_LANG_FRENCH);

            // French gives a translated name for Hard while Normal reads the same; the Any% flag
            // set to false yields the "100%" label.
            Assert.Equal("Difficile", LightFallLocalization.LocalizeDifficulty(EDifficulty.Hard));
            Assert.Equal("Normal", LightFallLocalization.LocalizeDifficulty(EDifficulty.Normal));
            Assert.Equal("100%", LightFallLocalization.LocalizeAnyPercent(false));
            Assert.Equal("Any%", LightFallLocalization.LocalizeAnyPercent(true));

            Assert.Equal("Short", LocalizationUtils.StripUserName("Short"));
            // A 20-character name keeps its first 14 characters followed by "..."; a short one is
            // unchanged.
            Assert.Equal("ABCDEFGHIJKLMN...", LocalizationUtils.StripUserName("ABCDEFGHIJKLMNOPQRST"));

            // A global parameter fills "{[NAME]}" in a text while its component is enabled.
            AddTerm(GlobalSource(), "Test_Greeting", "Salut {[PLAYER]}");
            // Adding the component registers the parameter; once disabled, the placeholder is left
            // untouched in the looked-up text.
            PlayerNameParameter parameter = world.Add<PlayerNameParameter>();
            Assert.Equal("Salut Ada", LocalizationUtils.LocalizeString("Test_Greeting"));
            parameter.enabled = false;
            Assert.Equal("Salut {[PLAYER]}", LocalizationUtils.LocalizeString("Test_Greeting"));
        }

        #endregion

        #region Online localization refresh

        [Fact]
        public void OnlineSheetIsMergedIntoTheTerms()
        {
            using var world = new TestWorld();
            using var core = new GameServices(world, true);
            using var server = new LocalServer();
            // The body is JSON with a version and a CSV sheet: a header row of key, type,
            // description, English and French columns, then one existing and one new term.
            server.Body = "{\"version\":7,\"spreadsheet\":\"Key,Type,Desc,English [en],French [fr]\\n"
                + "Generic_Back,Text,,Go back,Revenir\\nTest_NewTerm,Text,,Fresh,Frais\"}";
            LanguageSource source = GlobalSource();
            source.Google_WebServiceURL = server.Url;
            source.Google_SpreadsheetKey = "sheet";

            bool? result = null;
            LocalizationUtils.UpdateLoc(eSpreadsheetUpdateMode.Merge, success => result = success);
            // The request completes asynchronously; RunUntil pumps world frames, sleeping between
            // them, until the callback has set the result.
            GameBoot.RunUntil(world, () => result.HasValue, sleepMs: 10);

            Assert.True(result);
            // The request carries the spreadsheet key and asks for the language source.
            Assert.StartsWith("/?key=sheet&action=GetLanguageSource", server.Requests[0].RawUrl);
            Assert.Equal(7, source.Google_LastUpdatedVersion);
            Assert.Equal("Go back", LocalizationUtils.LocalizeString("Generic_Back"));
            Assert.Equal("Fresh", LocalizationUtils.LocalizeString("Test_NewTerm"));
            // The sheet has no Japanese column, so the merge keeps Generic_Back's shipped Japanese
            // text.
            LocalizationUtils.SetLanguage(LocalizationUtils.LOC_LANG_JAPANESE);
            Assert.Equal("戻る", LocalizationUtils.LocalizeString("Generic_Back"));
        }

        /// <summary>
        /// Only a 200 answer with readable JSON counts: a server error or an unreadable body
        /// reports false.
        /// </summary>
        [Theory]
        [InlineData(200, "{\"version\":7}", true)]
        [InlineData(500, "", false)]
        [InlineData(200, "not json", false)]
        public void SheetAnswerDecidesTheRefreshResult(int status, string body, bool expected)
        {
            using var world = new TestWorld();
            using var core = new GameServices(world, true);
            using var server = new LocalServer { Status = status, Body = body };
            LanguageSource source = GlobalSource();
            source.Google_WebServiceURL = server.Url;
            source.Google_SpreadsheetKey = "sheet";

            bool? result = null;
            LocalizationUtils.UpdateLoc(eSpreadsheetUpdateMode.Merge, success => result = success);
            GameBoot.RunUntil(world, () => result.HasValue, sleepMs: 10);

            // An up-to-date sheet counts as success.
            Assert.Equal(expected, result);
        }

        [Fact]
        public void RefreshWithoutSheetAddressFailsAndANewRefreshEndsTheOldOne()
        {
            using var world = new TestWorld();
            using var core = new GameServices(world, true);

            // The shipped source names no sheet: no request can start.
            bool? shipped = null;
            LocalizationUtils.UpdateLoc(eSpreadsheetUpdateMode.Merge, success => shipped = success);
            // The false result arrives synchronously, with no frames run.
            Assert.False(shipped);

            using var server = new LocalServer { Body = "{\"version\":1}" };
            LanguageSource source = GlobalSource();
            source.Google_WebServiceURL = server.Url;
            source.Google_SpreadsheetKey = "sheet";
            bool? first = null;
            bool? second = null;
            LocalizationUtils.UpdateLoc(eSpreadsheetUpdateMode.Merge, success => first = success);
            LocalizationUtils.UpdateLoc(eSpreadsheetUpdateMode.Merge, success => second = success);
            // Starting the second refresh ends the pending first one with false at once, before
            // any frame runs, while the second goes on to succeed.
            Assert.False(first);
            GameBoot.RunUntil(world, () => second.HasValue, sleepMs: 10);
            Assert.True(second);
        }

        #endregion

        #region Helpers

        /// <summary>Gives the player's name to the "PLAYER" parameter.</summary>
        public class PlayerNameParameter : RegisterGlobalParameters
        {
            public override string GetParameterValue(string ParamName)
            {
                // Only PLAYER gets a value; every other parameter name gets null.
                return ParamName == "PLAYER" ? "Ada" : null;
            }
        }

        private static LanguageSource GlobalSource()
        {
            LocalizationManager.UpdateSources();
            return LocalizationManager.Sources[0];
        }

        /// <summary>A term with the same text in every language of the source.</summary>
        private static void AddTerm(LanguageSource source, string key, string text)
        {
            // One cell per language column, so the term reads the same whatever language is
            // current, French included.
            string[] translations = new string[source.mLanguages.Count];
            for (int i = 0; i < translations.Length; i++)
            {
                translations[i] = text;
            }
            source.mTerms.Add(new TermData { Term = key, Languages = translations });
        }

        private static Font RegisterFont(string name)
        {
            // Registered under its name so a font term whose cell holds that name resolves to this
            // exact instance, which the Assert.Same checks rely on.
            Font font = new Font { name = name };
            Resources.Register(name, font);
            return font;
        }

        private static RectTransform NewRect(string name, Vector2 anchorMin)
        {
            GameObject go = new GameObject(name);
            // Only anchorMin is set, as it is the one value the layout tests compare.
            RectTransform rect = go.AddComponent<RectTransform>();
            rect.anchorMin = anchorMin;
            return rect;
        }

        #endregion
    }
}
