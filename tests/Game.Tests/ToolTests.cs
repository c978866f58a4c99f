/*
 * Tests for the download-code tool's refusals, the Twitch password login against a local HTTP
 * server, local, remote and Steam users with their name label, the localization and video samples,
 * and the level screenshot tool. Each test builds its own TestWorld; tests that hook static events
 * or change global settings undo that in a finally block. Work that answers later, such as an HTTP
 * reply or a Steam profile, is waited on with GameBoot.RunUntil or a fixed number of frames.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using DarkTonic.MasterAudio;
using I2.Loc;
using Steamworks;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using UnityEngine.Video;
using Xunit;

namespace Game.Tests
{
    /// <summary>The code tool, the Twitch login, users and profiles, and the samples.</summary>
    public class ToolTests
    {
        #region Download-code tool (refusal paths only: no code is made or redeemed)

        [Fact]
        public void KeyGenRefusesWhatItCannotIssue()
        {
            using var world = new TestWorld();
            List<string> log = new List<string>();
            Action<string, LogType> onLogged = (text, type) => log.Add(text);
            // The tool reports refusals through the log, so messages are collected here; the
            // handler is removed in the finally block, as the event is static.
            Debug.Logged += onLogged;
            try
            {
                KeyGen keyGen = new KeyGen();
                DateTime date = new DateTime(2020, 1, 2);
                string existing = Path.Combine(world.DataPath, "20200102-exampledlc1.txt");
                // A file already exists under the name the tool would use for this item and date,
                // so the last call below finds it taken.
                File.WriteAllText(existing, "kept");

                // An unknown item name, a numeric item code it does not accept, a count over
                // 100000, a missing folder and a taken file name: each call is refused with one
                // message, in this order.
                keyGen.GenerateKeys("UnknownItem", 5u, world.DataPath, date);
                keyGen.GenerateKeys(7u, 5u, world.DataPath, date);
                keyGen.GenerateKeys("ExampleDLC1", 100001u, world.DataPath, date);
                keyGen.GenerateKeys("ExampleDLC1", 5u, Path.Combine(world.DataPath, "missing"), date);
                keyGen.GenerateKeys("ExampleDLC1", 5u, world.DataPath, date);

                Assert.Equal(new[]
                {
                    "Item code for None, so no codes will be produced.",
                    "Invalid item code.",
                    "Too many codes to produce (Maximum 100000 per unlockable item per day).",
                    "Specified directory doesn't exist.",
                    "File already exists. Try producing the codes as of another date.",
                }, log);
                // No call wrote a file: only the prepared one is there, and its text is unchanged.
                Assert.Equal(new[] { existing }, Directory.GetFiles(world.DataPath));
                Assert.Equal("kept", File.ReadAllText(existing));

                // A code that does not decode gives the "None" item.
                Assert.Equal("None", keyGen.RedeemCode("HELLO-WORLD").GetItem());
            }
            finally
            {
                Debug.Logged -= onLogged;
            }
        }

        #endregion

        #region Twitch login

        [Fact]
        public void TwitchLoginPostsAPasswordGrantAndReportsTheAnswer()
        {
            using var world = new TestWorld();
            using var server = new LocalServer { Body = "{\"access_token\":\"token\",\"scope\":[\"channel_read\"]}" };
            Singletons.gameUpdate = world.Add<GameUpdate>();
            string address = TwitchAPI.baseUrl;
            // The login is pointed at the local server; the finally block restores the address.
            TwitchAPI.baseUrl = server.Url + "kraken";
            string loggedIn = null;
            Action<string> onLoggedIn = name => loggedIn = name;
            TwitchAPI.onUserLoggedIn += onLoggedIn;
            try
            {
                bool? first = null;
                bool? second = null;
                TwitchAPI.Login("ada", "secret", success => first = success);
                Assert.True(TwitchAPI.IsLoggingIn());
                // One login at a time: a second one fails at once.
                TwitchAPI.Login("ada", "secret", success => second = success);
                Assert.False(second);
                // Frames are run, with short sleeps, until the server's answer comes back on the
                // first login.
                GameBoot.RunUntil(world, () => first.HasValue, sleepMs: 10);

                Assert.True(first);
                // On success the login event is raised with an empty name, while IsLoggedIn stays
                // false.
                Assert.Equal(string.Empty, loggedIn);
                Assert.False(TwitchAPI.IsLoggedIn());
                LocalServer.Request request = server.Requests[0];
                // The grant is a form POST to the token path under the base address, carrying the
                // user name and both scopes.
                Assert.Equal("POST /kraken/oauth2/token", request.Method + " " + request.Path);
                Assert.Contains("grant_type=password", request.Body);
                Assert.Contains("username=ada", request.Body);
                Assert.Contains("scope=channel_feed_read+channel_read", request.Body);

                // A refused grant reports failure and logs nobody in.
                server.Status = 401;
                loggedIn = null;
                bool? refused = null;
                // With the server now answering 401, the callback reports false and the login
                // event is not raised.
                TwitchAPI.Login("ada", "wrong", success => refused = success);
                GameBoot.RunUntil(world, () => refused.HasValue, sleepMs: 10);
                Assert.False(refused);
                Assert.Null(loggedIn);
            }
            finally
            {
                TwitchAPI.onUserLoggedIn -= onLoggedIn;
                TwitchAPI.baseUrl = address;
            }
        }

        #endregion

        #region User identity, avatars and profiles

        [Fact]
        public void LocalUserEngagesAsPlayerZeroAndNamesTheLabel()
        {
            using var world = new TestWorld();
            List<string> events = new List<string>();
            Action<CrossPlatformUser> onEngaged = u => events.Add("engaged " + u.GetDisplayName());
            Action<CrossPlatformUser> onDisengaged = u => events.Add("disengaged");
            // Any main user left over is disengaged first, so the new user can become player 0 and
            // the main user.
            if (CrossPlatformUser.MainUser != null)
            {
                CrossPlatformUser.MainUser.DisengagePlayer();
            }
            CrossPlatformUser.onUserEngaged += onEngaged;
            CrossPlatformUser.onUserDisengaged += onDisengaged;
            CrossPlatformUser user = CrossPlatformUser.CreateLocalUser();
            try
            {
                bool? engaged = null;
                // A local user engages at once: the callback has run when the call returns.
                user.EngagePlayer(0, success => engaged = success);

                Assert.IsType<LocalUser>(user);
                Assert.True(engaged);
                Assert.Same(user, CrossPlatformUser.MainUser);
                Assert.True(user.IsMainUser() && user.IsValid());
                // The local user is named after its player index, and uses the same text as its
                // id.
                Assert.Equal("Player 0", user.GetDisplayName());
                Assert.Equal("Player 0", user.GetUID());
                Assert.False(user.ShowProfile());

                UserNameUI nameUI = NewNameLabel();
                nameUI.Refresh(user);
                Assert.Equal("Player 0", nameUI.label.text);

                user.DisengagePlayer();
                // Disengaging clears the main user; a label refreshed without a user then shows an
                // empty text.
                Assert.Null(CrossPlatformUser.MainUser);
                nameUI.Refresh();
                Assert.Equal(string.Empty, nameUI.label.text);
                Assert.Equal(new[] { "engaged Player 0", "disengaged" }, events);
            }
            finally
            {
                // Disengages again in case an assertion failed before, and removes the static
                // handlers.
                user.DisengagePlayer();
                CrossPlatformUser.onUserEngaged -= onEngaged;
                CrossPlatformUser.onUserDisengaged -= onDisengaged;
            }
        }

        [Fact]
        public void RemoteUsersNeedANameAndCannotBeEngaged()
        {
            using var world = new TestWorld();
            // A remote user with an empty name is not valid; one with a 20-letter name is.
            CrossPlatformUser nameless = CrossPlatformUser.CreateRemoteUser(new RemoteUserData { local = string.Empty });
            CrossPlatformUser rival = CrossPlatformUser.CreateRemoteUser(new RemoteUserData { local = "ABCDEFGHIJKLMNOPQRST" });

            Assert.False(nameless.IsValid());
            Assert.True(rival.IsValid());
            Assert.False(rival.IsLocalUser());
            bool? engaged = null;
            // A remote user cannot take a player slot: engaging fails and it does not become the
            // main user.
            rival.EngagePlayer(0, success => engaged = success);
            Assert.False(engaged);
            Assert.NotSame(rival, CrossPlatformUser.MainUser);
            bool? refreshed = null;
            rival.Refresh(success => refreshed = success);
            Assert.True(refreshed);

            // Long names are cut for display.
            UserNameUI nameUI = NewNameLabel();
            nameUI.Refresh(rival);
            // The label keeps the first 14 letters of the 20 and adds "...".
            Assert.Equal("ABCDEFGHIJKLMN...", nameUI.label.text);
            nameUI.Refresh(nameless);
            Assert.Equal(string.Empty, nameUI.label.text);
        }

        [Fact]
        public void SteamUserTakesItsPersonaAvatarAndProfile()
        {
            using var world = new TestWorld();
            SteamAPI.StandInEnabled = true;
            SteamFriends.StandInPersonaName = "Ada";
            CSteamID rivalId = new CSteamID(76561198000000042UL);
            SteamFriends.AddStandInUser(rivalId, "Rival");
            Singletons.gameUpdate = world.Add<GameUpdate>();
            // With Steam on, the platform is set up before the user is made, so the local user is
            // a Steam user.
            new SteamPlatform().Init();
            CrossPlatformUser user = CrossPlatformUser.CreateLocalUser();
            try
            {
                bool? engaged = null;
                user.EngagePlayer(0, success => engaged = success);
                Assert.IsType<PCSteamUser>(user);
                Assert.True(engaged);
                Assert.Equal("Ada", user.GetDisplayName());
                // The id is the Steam id's number written in decimal.
                Assert.Equal(SteamUser.StandInSteamID.m_SteamID.ToString(), user.GetUID());
                Assert.True(user.ShowProfile());

                bool? refreshed = null;
                user.Refresh(success => refreshed = success);
                // The refresh, which brings the avatar, finishes over later frames.
                GameBoot.RunUntil(world, () => refreshed.HasValue, sleepMs: 10);
                Assert.True(refreshed);
                Assert.NotNull(user.GetGamerPicture());

                // A persona change reaches the name label.
                UserNameUI nameUI = NewNameLabel();
                nameUI.Refresh(user);
                SteamFriends.StandInPersonaName = "Bea";
                // The label follows the persona name without being refreshed again.
                world.Run(2);
                Assert.Equal("Bea", nameUI.label.text);

                // A remote Steam user shows a placeholder until its data has come.
                CrossPlatformUser rival = CrossPlatformUser.CreateRemoteUser(new RemoteUserData { steam = rivalId });
                // A remote Steam user shows the loading name until its refresh has brought its
                // data.
                Assert.Equal(PCSteamUser.USER_NAME_LOADING, rival.GetDisplayName());
                bool? rivalRefreshed = null;
                rival.Refresh(success => rivalRefreshed = success);
                GameBoot.RunUntil(world, () => rivalRefreshed.HasValue, sleepMs: 10);
                Assert.True(rivalRefreshed);
                Assert.Equal("Rival", rival.GetDisplayName());
            }
            finally
            {
                user.DisengagePlayer();
            }
        }

        #endregion

        #region Samples and the screenshot tool

        [Fact]
        public void LocalizationDemoSetsTheLanguageAndShowsLocalizedSubtitles()
        {
            using var world = new TestWorld();
            // The demo scene has no game mode of its own.
            Singletons.gameMode = null;
            try
            {
                Sprite logo = Sprite.Create(new Texture2D(4, 4, TextureFormat.RGBA32, false), new Rect(0, 0, 4, 4), Vector2.zero);
                logo.name = "Logo";
                Resources.Register("Logo", logo);
                LocalizationManager.UpdateSources();
                LanguageSource source = LocalizationManager.Sources[0];
                // The sprite term gets one value per language of the source, all naming the
                // registered sprite.
                string[] logoNames = new string[source.mLanguages.Count];
                for (int i = 0; i < logoNames.Length; i++)
                {
                    logoNames[i] = "Logo";
                }
                source.mTerms.Add(new TermData { Term = "Demo_Logo", TermType = eTermType.Sprite, Languages = logoNames });

                VoiceOverData voData = world.Add<VoiceOverData>();
                voData.sequencesData[0].name = "Demo";
                voData.sequencesData[0].texts[0].locKey = LocalizationUtils.KEY_YES;
                voData.sequencesData[0].texts[0].narrator = new NarratorSetting();

                GameObject demoObject = new GameObject("LocalizationDemo");
                // The object is kept inactive while the demo's fields are set, so the demo starts
                // only once they are all in place.
                demoObject.SetActive(false);
                LocalizationDemo demo = demoObject.AddComponent<LocalizationDemo>();
                demo.language = new LocalizationLanguageId(LocalizationUtils.LOC_LANG_FRENCH);
                demo.masterAudioPrefab = Engine.CreatePrefab("MasterAudio");
                GameObject audioPrefab = Engine.CreatePrefab("AudioController");
                audioPrefab.AddComponent<AudioController>();
                demo.audioCtrlPrefab = audioPrefab;
                demo.voData = voData;
                demo.subtitles = new GameObject("Subtitles").AddComponent<Text>();
                demo.image = new GameObject("Image").AddComponent<Image>();
                demoObject.SetActive(true);

                Assert.Equal(LocalizationUtils.LOC_LANG_FRENCH, LocalizationManager.CurrentLanguage);
                // The demo sets the audio language to match the localization language.
                Assert.Equal(SystemLanguage.French, MasterAudio.DynamicLanguage);
                Assert.NotNull(Singletons.gameUpdate);
                Assert.NotNull(Singletons.audio);

                // The sample's voice-over player and image call are its own (internal) parts.
                VoiceOverPlayer player = (VoiceOverPlayer)typeof(LocalizationDemo).GetField("vop", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(demo);
                player.PlaySequence("Demo");
                // The sequence's line is shown in French.
                Assert.Equal("Oui", demo.subtitles.text);
                typeof(LocalizationDemo).GetMethod("LocalizeImage", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(demo, new object[] { "Demo_Logo" });
                Assert.Same(logo, demo.image.sprite);
            }
            finally
            {
                // The localization language is global, so English is set back.
                LocalizationManager.CurrentLanguage = LocalizationUtils.LOC_LANG_ENGLISH;
            }
        }

        [Fact]
        public void VideoSamplePlaysItsVideoInALoopUntilStopped()
        {
            using var world = new TestWorld();
            // Scene loads build empty scenes.
            Engine.SceneBuilder = name => { };
            GameObject update = new GameObject("GameUpdate");
            Singletons.gameUpdate = update.AddComponent<GameUpdate>();
            // The update object is kept across scene loads, which the sample goes through.
            UnityEngine.Object.DontDestroyOnLoad(update);
            new Host.GamePrefabs().RegisterVideoPlayer();

            VideoPlayerWrapperSample sample = world.Add<VideoPlayerWrapperSample>();
            // Sixty frames let the sample load the video scene and start playing.
            world.Run(60);

            // The wrapper goes through the empty scene to the video scene, then plays.
            Assert.Equal("VideoPlayer", SceneManager.GetActiveScene().name);
            VideoPlayer player = UnityEngine.Object.FindObjectOfType<VideoPlayer>();
            Assert.Equal("TestVid01", player.clip.name);
            Assert.True(player.isLooping);
            Assert.True(player.isPlaying);

            sample.Stop();
            // Stopping takes effect within ten frames.
            world.Run(10);
            Assert.False(player.isPlaying);
        }

        [Fact]
        public void LevelScreenshotTilesTheLevelIntoFiles()
        {
            using var world = new TestWorld();
            GameObject cameraObject = new GameObject("Camera");
            cameraObject.AddComponent<Camera>();
            cameraObject.transform.position = new Vector3(5f, 3f, -10f);
            // The camera at (5, 3, -10) is also checked afterwards to be back where it started.
            LevelScreenshot shots = cameraObject.AddComponent<LevelScreenshot>();
            shots.nbScreenWidth = 2;
            shots.nbScreenHeight = 2;
            // One window a texture: four textures.
            shots.maxTextureSize = 1;
            // Each tile is written to a folder named after the scene, in a file named after its
            // column and row.
            shots.path = world.DataPath + "/{scene_name}/{posX}x{posY}";
            // One frame lets the component start before snapshots are asked for.
            world.Run(1);

            shots.StartSnapshots();
            world.Run(10);

            string folder = Path.Combine(world.DataPath, SceneManager.GetActiveScene().name);
            foreach (string tile in new[] { "0x0", "0x1", "1x0", "1x1" })
            {
                byte[] png = File.ReadAllBytes(Path.Combine(folder, tile + ".png"));
                // Each tile is a PNG file: 0x89 is the first byte of the PNG signature.
                Assert.Equal(0x89, png[0]);
            }
            // The camera is back where it was after moving over the tiles.
            Assert.Equal(new Vector3(5f, 3f, -10f), cameraObject.transform.position);

            // A texture size below the window's size makes no tile.
            Directory.Delete(folder, true);
            shots.maxTextureSize = 0;
            // The data of the previous snapshots is discarded before starting again.
            shots.DiscardInfos();
            shots.StartSnapshots();
            world.Run(10);
            // With a size of zero no tile is written, so the scene's folder is not made again.
            Assert.False(Directory.Exists(folder));
        }

        #endregion

        #region Helpers

        private static UserNameUI NewNameLabel()
        {
            // The label used in these tests is the Text put beside UserNameUI on the same object.
            GameObject go = new GameObject("UserName");
            go.AddComponent<Text>();
            return go.AddComponent<UserNameUI>();
        }

        #endregion
    }
}
