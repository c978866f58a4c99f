/*
 * Assembles only the game systems each test needs through the GameplayStage helpers (core
 * singletons, input, audio groups, voice-over, menus, game mode, saves, scenes) and steps them
 * frame by frame in a test world. The tests cover the video player wrappers, skippable cinematics
 * with voice-over, subtitled voice-over sequences, music crossfades, prioritised audio snapshots,
 * global ambience, palette tinting and parallax. Input is simulated through the input source's
 * press and release calls, and the audio mix is read back as the name of the active snapshot.
 * Dispose runs after every test and calls GameplayStage.Cleanup, so the next test starts without
 * this one's systems.
 */
using System;
using System.Collections.Generic;
using DarkTonic.MasterAudio;
using Rewired;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Game.Tests
{
    /// <summary>Cinematics and video, voice-over and subtitles, audio, visual presentation.</summary>
    public class PresentationTests : IDisposable
    {
        public void Dispose()
        {
            GameplayStage.Cleanup();
        }

        #region Cinematics and video

        [Fact]
        public void VideoPlayersReportTheirResultThroughTheCallback()
        {
            using var world = new TestWorld();
            GameplayStage.Core();
            var results = new List<string>();

            // The player for platforms without video never initialises: it answers at once.
            VideoPlayerWrapper dummy = (VideoPlayerWrapper)Activator.CreateInstance(typeof(DummyVideoPlayer), true);
            dummy.PlayVideo("Video-H264/Intro", false, (result, clip) => results.Add(result + " " + clip));
            Assert.Equal(new[] { "NotProperlyInitialized Video-H264/Intro" }, results);

            // The engine's player goes through the empty scene and the video scene, then plays the clip to its end.
            GameplayStage.VideoUtils();
            // Only the Intro clip is registered, so the Missing path asked for below cannot be
            // found.
            GameplayStage.VideoClipAt("Video-H264/Intro", 2.0);
            VideoPlayerWrapper player = VideoPlayerWrapper.Create();
            int shown = 0;
            player.onNewVideoPlaying += p => shown++;
            results.Clear();
            // The log records the scenes loaded while it is alive.
            using (GameplayStage.SceneLog scenes = new GameplayStage.SceneLog())
            {
                Assert.True(player.IsValidVideoClip("Video-H264/Intro"));
                player.PlayVideo("Video-H264/Intro", false, (result, clip) => results.Add(result + " " + clip));
                // PlayVideo only starts a scene change; the clip starts later.
                Assert.True(player.IsChangingScene());
                world.Run(60);
                // After 60 steps the empty scene and then the video scene have loaded, in that
                // order, and the clip is playing without any result reported yet.
                Assert.Equal(new[] { LevelManager.EMPTY_SCENE, "VideoPlayer" }, scenes.Loaded);
                Assert.True(player.IsPlaying());
                Assert.Equal(1, shown);
                Assert.Empty(results);
                world.Run(120);
                // The result arrives only when the clip reaches its end, within the next 120
                // steps.
                Assert.Equal(new[] { "Completed Video-H264/Intro" }, results);
                Assert.False(player.IsPlayingOrReadying());

                // A clip that is not there fails once the video scene is up.
                results.Clear();
                player.PlayVideo("Video-H264/Missing", false, (result, clip) => results.Add(result + " " + clip));
                world.Run(60);
                // The failure is reported as InvalidVideo with the requested path.
                Assert.Equal(new[] { "InvalidVideo Video-H264/Missing" }, results);

                // A stop while the empty scene is still loading stops at once; the late load changes nothing.
                results.Clear();
                player.PlayVideo("Video-H264/Intro", false, (result, clip) => results.Add(result + " " + clip));
                // The stop comes before the empty scene has finished loading; the callback reports
                // Stopped and the later load does not restart playback.
                player.StopCurrentVideo();
                world.Run(60);
                Assert.Equal(new[] { "Stopped Video-H264/Intro" }, results);
                Assert.False(player.IsPlayingOrReadying());
            }
        }

        [Fact]
        public void HoldingSkipEndsTheCinematicAndItsVoiceOver()
        {
            using var world = new TestWorld();
            GameplayStage.Core();
            GameplayStage.Input();
            GameplayStage.Audio("VO_Outro");
            GameplayStage.Voice();
            GameplayStage.Menus();
            GameplayStage.Mode(EDifficulty.Normal, false);
            GameplayStage.Save(world);
            // The cinematic finds this two-line sequence through its voKey, Outro.
            GameplayStage.LevelVoiceOver(ELevel.A1L02, GameplayStage.Sequence("Outro", ("VO_Outro_1", 2, 5f), ("VO_Outro_2", 2, 5f)));
            GameplayStage.Skipper();
            CinematicPlayer cinematics = GameplayStage.FreshCinematicPlayer();
            int skips = 0;
            cinematics.onSkip += () => skips++;
            var lines = new List<string>();
            Singletons.voiceOverPlayer.onShowText += (narrator, key) => lines.Add(key);
            world.Run(5);

            cinematics.Play(new CinematicParams
            {
                cinematic = new CinematicConfig { level = ELevel.A1L02, videoFileName = "NoVideo", voKey = "Outro", voDelay = 0.5f },
                allowSkipping = true,
                snapshotTransitDuration = 0.5f
            });
            // Play applies the Cutscene snapshot and shows the skipper before any frame is run.
            Assert.Equal("Cutscene", GameplayStage.ActiveSnapshot());
            Assert.True(Singletons.menu.IsMenuShown(EMenu.CinematicSkipper));
            world.Run(40);
            // After 40 steps, past the 0.5 voice delay, only the first line has been shown, and
            // input is in menu mode.
            Assert.Equal(new[] { "VO_Outro_1" }, lines);
            Assert.True(Singletons.inputController.GetRawInputQuick().IsInMenuMode());

            // A short press does not skip; holding the skip button for its hold time does.
            GameplayStage.Tap("MenuOk", -1, world);
            Assert.Equal(0, skips);
            InputSource.Press("MenuOk");
            // Holding for 150 steps passes the hold time; two steps after release the skip has
            // fired exactly once.
            world.Run(150);
            InputSource.Release("MenuOk");
            world.Run(2);
            Assert.Equal(1, skips);
            Assert.Equal(string.Empty, Singletons.voiceOverPlayer.currentSequence);
            // Skipping stops the sequence, and the last text raised has a null key, which clears
            // the line.
            Assert.Null(lines[lines.Count - 1]);
            Assert.False(Singletons.menu.IsMenuShown(EMenu.CinematicSkipper));
            // Once the cinematic ends, the snapshot returns to Default and input to play mode.
            Assert.Equal("Default", GameplayStage.ActiveSnapshot());
            Assert.True(Singletons.inputController.GetRawInputQuick().IsInPlayMode());
        }

        #endregion

        #region Voice-over and subtitles

        [Fact]
        public void VoiceOverShowsItsLinesInOrderFollowingPauseAndTheSubtitlesSetting()
        {
            using var world = new TestWorld();
            GameplayStage.Core();
            GameplayStage.Input();
            GameplayStage.Audio("VO_Stryx_1");
            GameplayStage.Voice();
            GameplayStage.Menus();
            GameplayStage.Mode(EDifficulty.Normal, false);
            GameplayStage.Terms(("VO_Line_1", "Follow me."), ("VO_Line_2", "Hurry!"));
            SaveGame save = GameplayStage.Save(world);
            VoiceOverSequenceData sequence = GameplayStage.Sequence("Meeting", ("VO_Line_1", 2, 1f), ("VO_Line_2", 0, 1f));
            sequence.texts[0].audioID = "VO_Stryx_1";
            VoiceOverPlayer vo = GameplayStage.VoiceData(sequence);
            var lines = new List<string>();
            vo.onShowText += (narrator, key) => lines.Add(narrator.loc + " " + key);
            int done = 0;
            Text subtitles = Singletons.subtitles.subtitles;
            world.Run(1);

            save.settings.SetSubtitles(true);
            vo.PlaySequence("Meeting");
            // The callback runs once the current sequence ends.
            vo.WaitForCurrentSequence(() => done++);
            Assert.Equal(new[] { "2 VO_Line_1" }, lines);
            // Narrator 2's line is prefixed with the speaker's name, while narrator 0's line below
            // is shown as bare text.
            Assert.Equal("Stryx: Follow me.", subtitles.text);
            Assert.Equal("FocusVO", GameplayStage.ActiveSnapshot());

            // While the game is paused the line stays and its audio is paused.
            Singletons.gameMode.Pause();
            // 120 paused steps do not advance the sequence, and the line's audio is reported as
            // paused.
            world.Run(120);
            Assert.Single(lines);
            Assert.True(AudioUtil.IsAudioPaused(MasterAudio.GrabGroup("VO_Stryx_1").groupVariations[0].VarAudio));
            Singletons.gameMode.Unpause();
            // 70 steps after unpausing the second line is up; 60 more end the sequence.
            world.Run(70);
            Assert.Equal(new[] { "2 VO_Line_1", "0 VO_Line_2" }, lines);
            Assert.Equal("Hurry!", subtitles.text);
            world.Run(60);
            Assert.Equal(1, done);
            // The end raises onShowText once more with an empty key, which clears the subtitle
            // text and restores the Default snapshot.
            Assert.Equal("0 ", lines[lines.Count - 1]);
            Assert.Equal(string.Empty, subtitles.text);
            Assert.Equal("Default", GameplayStage.ActiveSnapshot());

            // With subtitles off the lines still play but nothing is shown.
            save.settings.SetSubtitles(false);
            vo.PlaySequence("Meeting");
            // With subtitles off the first line is still raised, but the subtitle text stays
            // empty.
            Assert.Equal("2 VO_Line_1", lines[lines.Count - 1]);
            Assert.Equal(string.Empty, subtitles.text);
            // The sequence is stopped here so the next case starts without one running.
            vo.StopCurrentSequence();

            // Unknown sequences and speedruns play nothing.
            lines.Clear();
            vo.PlaySequence("Unknown");
            // Switching the mode to a speedrun makes even the known sequence play nothing.
            GameplayStage.Mode(EDifficulty.Normal, true);
            vo.PlaySequence("Meeting");
            Assert.Empty(lines);
        }

        #endregion

        #region Audio, music and ambience

        [Fact]
        public void MusicCrossfadesFromOneGroupToTheOther()
        {
            using var world = new TestWorld();
            GameplayStage.Core();
            MusicPlayer music = GameplayStage.Music(("Forest", 3f), ("Cave", 4f));
            world.Run(1);

            // After 60 steps the first track plays at full volume on group A's first source.
            music.Play("Forest");
            world.Run(60);
            Assert.Equal(1f, music.groupA.sourceA.volume, 3);
            Assert.True(music.groupA.sourceA.isPlaying);

            // Halfway through the fade both tracks are heard.
            music.Play("Cave");
            // 15 steps into the fade the new track is already current and both sources are between
            // 0.05 and 0.95; 30 more end the fade with A stopped and B at full volume.
            world.Run(15);
            Assert.Equal("Cave", music.playingMusic);
            Assert.InRange(music.groupA.sourceA.volume, 0.05f, 0.95f);
            Assert.InRange(music.groupB.sourceA.volume, 0.05f, 0.95f);
            world.Run(30);
            Assert.False(music.groupA.isPlaying);
            Assert.False(music.groupA.sourceA.isPlaying);
            Assert.Equal(1f, music.groupB.sourceA.volume, 3);

            // The same track again changes nothing; unknown tracks are ignored; stopping fades the current one out.
            music.Play("cave");
            music.Play("Unknown");
            // Neither call stops group B.
            Assert.True(music.groupB.isPlaying);
            music.StopCurrentMusic();
            // 40 steps let the fade-out finish, after which no track is current.
            world.Run(40);
            Assert.False(music.groupB.sourceA.isPlaying);
            Assert.Null(music.playingMusic);
        }

        [Fact]
        public void HighestPrioritySnapshotWinsAndRemovalFallsBack()
        {
            using var world = new TestWorld();
            GameplayStage.Core();
            AudioController audio = GameplayStage.Audio();
            world.Run(1);
            // Default at priority 0 is the base that the others fall back to.
            audio.AddSnapshotTransition(EAudioSnapshot.Default, AudioController.DEFAULT_TRANSITION_DURATION, 0);

            audio.AddSnapshotTransition(EAudioSnapshot.FocusVO, 0.5f, 8);
            audio.AddSnapshotTransition(EAudioSnapshot.Cutscene, 2f, 10);
            audio.AddSnapshotTransition(EAudioSnapshot.OnlySFX, 0.25f, 5);
            // Of priorities 8, 10 and 5, the 10 (Cutscene) is active.
            Assert.Equal("Cutscene", GameplayStage.ActiveSnapshot());

            // A tie does not take over; removing the running one hands over to the next best, then to Default.
            audio.AddSnapshotTransition(EAudioSnapshot.Boss, 0.25f, 10);
            Assert.Equal("Cutscene", GameplayStage.ActiveSnapshot());
            audio.RemoveSnapshotTransition(EAudioSnapshot.Cutscene);
            // With Cutscene removed, Boss at 10 beats FocusVO at 8 and OnlySFX at 5.
            Assert.Equal("Boss", GameplayStage.ActiveSnapshot());
            // Removing a snapshot that is not active leaves the active one in place.
            audio.RemoveSnapshotTransition(EAudioSnapshot.OnlySFX);
            Assert.Equal("Boss", GameplayStage.ActiveSnapshot());
            audio.RemoveSnapshotTransition(EAudioSnapshot.Boss);
            // After Boss, FocusVO at 8 is the highest left; removing it as well leaves only
            // Default.
            Assert.Equal("FocusVO", GameplayStage.ActiveSnapshot());
            audio.RemoveSnapshotTransition(EAudioSnapshot.FocusVO);
            Assert.Equal("Default", GameplayStage.ActiveSnapshot());

            // Deafened mode is counted: two requests need two releases.
            audio.SetDeafenedMode(true);
            audio.SetDeafenedMode(true);
            audio.SetDeafenedMode(false);
            // Two requests minus one release leave the count at one, so the mode is still on.
            Assert.True(audio.IsInDeafenedMode());
            audio.SetDeafenedMode(false);
            audio.SetDeafenedMode(false);
            Assert.False(audio.IsInDeafenedMode());
            // The extra release after the count reached zero did not take it below zero: one
            // request turns the mode back on.
            audio.SetDeafenedMode(true);
            Assert.True(audio.IsInDeafenedMode());
        }

        [Fact]
        public void GlobalAmbiencePlaysOnLevelLoadAndStopsInsideABlocker()
        {
            using var world = new TestWorld();
            GameplayStage.Core();
            GameplayStage.Audio("Ambience_Forest_Loop");
            GameplayStage.Levels();
            GameplayStage.PlayerState();
            GameplayStage.ResetGlobalAmbience();
            AmbientAudioSource.InitGlobalAmbience();
            AmbientAudioSource.SetGlobalAmbience("Ambience_Forest_Loop", true);
            GlobalAmbienceBlocker cave = world.Add<GlobalAmbienceBlocker>("Cave");
            Collider2D player = GameplayStage.Body("Player", "Player");
            SoundGroupVariation forest = MasterAudio.GrabGroup("Ambience_Forest_Loop").groupVariations[0];
            // Looping keeps the variation playing for the whole test instead of ending on its own.
            forest.VarAudio.loop = true;

            Singletons.levelManager.LevelLoaded();
            world.Run(2);
            // The level-loaded signal has started the global ambience within two steps.
            Assert.True(forest.IsPlaying);

            GameplayStage.Contact(cave.gameObject, player, true);
            world.Run(1);
            // Entering the blocker stops the ambience and leaving it starts it again, each within
            // one step.
            Assert.False(forest.IsPlaying);
            GameplayStage.Contact(cave.gameObject, player, false);
            world.Run(1);
            Assert.True(forest.IsPlaying);
        }

        #endregion

        #region Visual presentation

        [Fact]
        public void LevelPaletteTintsTheRenderersThatNameIt()
        {
            using var world = new TestWorld();
            GameplayStage.Core();
            Color dusk = new Color(0.4f, 0.2f, 0.6f, 1f);
            ColorPalettes palettes = world.Add<ColorPalettes>("ColorPalettes");
            palettes.palettes = new[] { new ColorPalettes.ColorPaletteData { name = "Dusk", color = dusk } };
            // Startup finds the level's palettes by the object's name.
            Singletons.palettes = GameObject.Find("ColorPalettes").GetComponent<ColorPalettes>();

            SpriteRenderer rock = new GameObject("Rock").AddComponent<SpriteRenderer>();
            // The tint component gives each renderer it lists the palette's color unchanged.
            GameplayStage.Placed<TintWithPalette>("Tint", t => { t.paletteName = "Dusk"; t.renderersToTint = new[] { rock }; });
            // A paletteRatio of 0.5 gives the halfway blend between the palette color and the
            // proxy's own white.
            ColorProxy half = GameplayStage.Placed<ColorProxy>("Half", p => { p.paletteName = "Dusk"; p.color = Color.white; p.paletteRatio = 0.5f; }, typeof(SpriteRenderer));
            PaletteColorProxy unknown = GameplayStage.Placed<PaletteColorProxy>("Unknown", p => { p.paletteName = "Nope"; p.color = Color.black; }, typeof(SpriteRenderer));
            world.Run(2);

            Assert.Equal(dusk, rock.color);
            Assert.Equal(Color.Lerp(dusk, Color.white, 0.5f), half.GetComponent<SpriteRenderer>().color);
            // An unknown palette gives white.
            Assert.Equal(Color.white, unknown.GetComponent<SpriteRenderer>().color);

            // The level's tint goes to the material its sprites share.
            Color tint = new Color(0.1f, 0.2f, 0.3f, 1f);
            Startup startup = GameplayStage.Bootstrap(false, tint);
            SpriteRenderer tinted = new GameObject("LevelTint").AddComponent<SpriteRenderer>();
            tinted.gameObject.AddComponent<Sprites_LevelTintWorkaround>();
            SpriteRenderer other = new GameObject("Grass").AddComponent<SpriteRenderer>();
            startup.tintGameObject = tinted.gameObject;
            startup.SetLevelTint();
            // The Grass renderer was never touched and still carries the tint, because the tint
            // lands on the material its sprites share.
            Assert.Equal(tint, other.sharedMaterial.GetColor("_LevelTint"));

            // Fading a hierarchy's proxies applies on their next update.
            ColorProxy.SetAllToAlpha(half.transform, 0.5f);
            world.Run(1);
            // The new alpha is read only after one update step.
            Assert.Equal(0.75f, half.GetComponent<SpriteRenderer>().color.a, 3);
        }

        [Fact]
        public void ParallaxLayersMoveByTheirShareOfTheCameraMotion()
        {
            using var world = new TestWorld();
            GameplayStage.LoadScene("A2L01", world);
            GameplayStage.Core();
            // speedX 0.5 moves the layer by half the camera's x motion; speedY keeps its default
            // and the layer's y stays at 0.
            GameParallaxLayer far = GameplayStage.Placed<GameParallaxLayer>("Mountains", l => l.speedX = 0.5f);
            // Opposite direction with speedX 0.25 and speedY 1: a camera move of (10, 4) gives
            // (-2.5, -4).
            GameParallaxLayer near = GameplayStage.Placed<GameParallaxLayer>("Bushes", l => { l.speedX = 0.25f; l.speedY = 1f; l.moveInOppositeDirection = true; });
            Camera2D.SimpleCamera2D camera = GameplayStage.Camera();
            ParallaxOption option = camera.GetComponent<ParallaxOption>();
            option.moveParallax = true;
            world.Run(1);

            camera.TeleportTo(new Vector2(10f, 4f));
            world.Run(1);
            // The far layer moves 10 × 0.5 = 5 on x.
            Assert.Equal(5f, far.transform.position.x, 3);
            Assert.Equal(0f, far.transform.position.y, 3);
            Assert.Equal(-2.5f, near.transform.position.x, 3);
            Assert.Equal(-4f, near.transform.position.y, 3);

            // Switched off, layers stay put, and switching back on adds no jump.
            option.moveParallax = false;
            camera.TeleportTo(new Vector2(30f, 4f));
            world.Run(1);
            option.moveParallax = true;
            world.Run(1);
            // The 20 units the camera moved while parallax was off are never applied, so the far
            // layer stays at 5 after it is switched back on.
            Assert.Equal(5f, far.transform.position.x, 3);
        }

        #endregion
    }
}
