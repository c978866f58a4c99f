/*
 * Exercises the game's input layer inside a TestWorld and GameServices pair that each test creates
 * and disposes. Frames are driven with world.Run, and presses come through InputSource or
 * GameBoot.Tap. The tests cover how button events reach listeners ordered by priority, and how the
 * poller's mode, maps and block counts decide what reads as pressed. They also cover how the last
 * device used sets the input mode and the glyphs, how losing the pad in use opens a pausing popup,
 * and that vibration requests reach no effect here. Listeners on the static InputController are
 * removed in finally blocks so a failed assertion leaves nothing registered.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Rewired;
using TelmeTra;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Game.Tests
{
    /// <summary>Input polling and dispatch, layouts and glyphs, the disconnect popup, vibration.</summary>
    public class InputTests
    {
        #region Input polling and dispatch

        /// <summary>
        /// Lower priority numbers are served first, and Consume stops the event before listeners
        /// further down. With consume true only "first" is recorded; with it false both are
        /// recorded, in priority order.
        /// </summary>
        [Fact]
        public void PressReachesListenersInPriorityOrderUntilConsumed()
        {
            using var world = new TestWorld();
            using var core = new GameServices(world);
            // GetRawInputQuick returns the poller that holds the mode, maps and blocks, and menu
            // mode is enabled so the OK menu action is read.
            InputPoller input = Singletons.inputController.GetRawInputQuick();
            input.EnableMenuMode();

            List<string> calls = new List<string>();
            bool consume = true;
            Action<SingleButtonInputEvent> later = e => { if (e.IsButtonDown()) calls.Add("later"); };
            Action<SingleButtonInputEvent> first = e =>
            {
                // The IsButtonDown guard keeps each Tap to one entry, whatever other events the
                // button raises.
                if (!e.IsButtonDown()) return;
                calls.Add("first");
                // consume is read at call time, so flipping it between taps changes the outcome
                // without registering again.
                if (consume) e.Consume();
            };
            // Lower numbers go first: a menu opened later takes a lower number than the ones below it.
            InputController.RegisterToSingleButtonEvent(EInputMenu.OK, later, 20);
            // Registered second but with the lower number, it still runs first: order comes from
            // priority, not from registration order.
            InputController.RegisterToSingleButtonEvent(EInputMenu.OK, first, 10);
            try
            {
                GameBoot.Tap(world, EInputMenu.OK);
                // Consumed by the priority 10 listener, the press never reaches the one at 20.
                Assert.Equal(new[] { "first" }, calls);

                calls.Clear();
                consume = false;
                GameBoot.Tap(world, EInputMenu.OK);
                // Unconsumed, the same press carries on down to priority 20.
                Assert.Equal(new[] { "first", "later" }, calls);
            }
            finally
            {
                // Removal by delegate in finally means a failed assertion still leaves no listener
                // on the static InputController.
                InputController.UnregisterFromSingleButtonEvent(later);
                InputController.UnregisterFromSingleButtonEvent(first);
            }
        }

        /// <summary>
        /// In play mode only the play map is read, so a held menu OK reads false while JUMP reads
        /// true. BlockButton counts up and UnblockButton counts down, stopping at zero.
        /// </summary>
        [Fact]
        public void MapsAndBlockingDecideWhatIsRead()
        {
            using var world = new TestWorld();
            using var core = new GameServices(world);
            InputPoller input = Singletons.inputController.GetRawInputQuick();
            input.EnablePlayMode();

            InputSource.Press(EInputMenu.OK);
            InputSource.Press(EInput.JUMP);
            // The frames let the poller pick up the held presses before they are read.
            world.Run(2);
            Assert.False(input.GetButton(EInputMenu.OK));
            Assert.True(input.GetButton(EInput.JUMP));

            // Blocks are counted: two blocks need two unblocks, and extra unblocks give no credit.
            input.BlockButton(EInput.JUMP);
            input.BlockButton(EInput.JUMP);
            Assert.False(input.GetButton(EInput.JUMP));
            // GetButtonRaw ignores blocks, so it still reports the JUMP that GetButton hides.
            Assert.True(input.GetButtonRaw(EInput.JUMP));
            input.UnblockButton(EInput.JUMP);
            // Trace: two blocks give a count of 2, and one unblock leaves 1, so JUMP stays
            // blocked.
            Assert.False(input.GetButton(EInput.JUMP));
            input.UnblockButton(EInput.JUMP);
            // The second unblock reaches zero and the third is dropped, so the single BlockButton
            // below blocks JUMP again at once.
            input.UnblockButton(EInput.JUMP);
            Assert.True(input.GetButton(EInput.JUMP));
            input.BlockButton(EInput.JUMP);
            Assert.False(input.GetButton(EInput.JUMP));
            // A blocked button also reports zero held time, not the time since its press.
            Assert.Equal(0f, input.GetButtonTimePressed(EInput.JUMP));

            // Menu mode swaps the maps: the held OK now reads true, and even the raw read of JUMP
            // is false because JUMP is outside the map now in use.
            input.EnableMenuMode();
            world.Run(2);
            Assert.True(input.IsInMenuMode());
            Assert.True(input.GetButton(EInputMenu.OK));
            Assert.False(input.GetButtonRaw(EInput.JUMP));
        }

        /// <summary>
        /// A pre-input-update callback that lowers the maximum priority each frame silences
        /// listeners above the cap. A Stop from onPreInputUpdateLoop silences every listener for
        /// that loop.
        /// </summary>
        [Fact]
        public void PriorityCapAndStopHoldListenersBack()
        {
            using var world = new TestWorld();
            using var core = new GameServices(world);
            Singletons.inputController.GetRawInputQuick().EnableMenuMode();

            List<int> calls = new List<int>();
            Action<SingleButtonInputEvent> high = e => { if (e.IsButtonDown()) calls.Add(10); };
            Action<SingleButtonInputEvent> low = e => { if (e.IsButtonDown()) calls.Add(20); };
            // SetMaximumPriority(15) admits the listener at 10 and holds back the one at 20.
            Action<InputController.InputLoopEventData> cap = data => Singletons.inputController.SetMaximumPriority(15);
            // Stop is called on the controller handed to onPreInputUpdateLoop, so no listener
            // hears the press in that loop.
            Action<InputController> stop = controller => controller.Stop();
            InputController.RegisterToSingleButtonEvent(EInputMenu.CANCEL, high, 10);
            InputController.RegisterToSingleButtonEvent(EInputMenu.CANCEL, low, 20);
            try
            {
                // A menu on top caps the priority each frame: listeners past the cap hear nothing.
                InputController.RegisterToPreInputUpdate(cap, 5);
                GameBoot.Tap(world, EInputMenu.CANCEL);
                Assert.Equal(new[] { 10 }, calls);
                // The cap is removed here and again in finally, so a throw above still leaves no
                // callback behind.
                InputController.UnregisterFromPreInputUpdate(cap);

                // Stop from the loop's start (a menu in transition) holds everything back.
                calls.Clear();
                InputController.onPreInputUpdateLoop += stop;
                GameBoot.Tap(world, EInputMenu.CANCEL);
                Assert.Empty(calls);
                InputController.onPreInputUpdateLoop -= stop;

                // With both hooks removed, both listeners hear the tap in priority order, so
                // neither the cap nor the stop persists.
                GameBoot.Tap(world, EInputMenu.CANCEL);
                Assert.Equal(new[] { 10, 20 }, calls);
            }
            finally
            {
                InputController.UnregisterFromPreInputUpdate(cap);
                InputController.onPreInputUpdateLoop -= stop;
                InputController.UnregisterFromSingleButtonEvent(high);
                InputController.UnregisterFromSingleButtonEvent(low);
            }
        }

        /// <summary>
        /// Each pad name maps to one controller kind. The first input from that pad sets inputMode,
        /// raises onUseController and marks a controller connected, and a keyboard tap switches the
        /// mode back.
        /// </summary>
        [Theory]
        [InlineData("Xbox One Controller", EInputMode.MicrosoftController)]
        [InlineData("Sony DualShock 4", EInputMode.SonyController)]
        [InlineData("Nintendo Switch Pro Controller", EInputMode.NintendoController)]
        [InlineData("USB Gamepad", EInputMode.GenericController)]
        public void LastDeviceUsedSetsTheInputMode(string padName, EInputMode expected)
        {
            using var world = new TestWorld();
            using var core = new GameServices(world);
            InputPoller input = Singletons.inputController.GetRawInputQuick();
            int switches = 0;
            input.onUseController += () => switches++;

            // ConnectJoystick returns the id that Tap takes as joystickId, so the press comes from
            // this pad.
            int pad = InputSource.ConnectJoystick(padName);
            GameBoot.Tap(world, EInput.JUMP, joystickId: pad);
            Assert.Equal(expected, input.inputMode);
            Assert.True(input.hasControllerConnected);
            GameBoot.Tap(world, EInput.JUMP, joystickId: pad);
            // The second tap from the same pad leaves the mode as it is, so onUseController fires
            // on the switch and not on every input.
            Assert.Equal(1, switches);

            // A Tap without joystickId comes from the keyboard, which gives KeyboardMouse again
            // even with the pad still connected.
            GameBoot.Tap(world, EInput.JUMP);
            Assert.Equal(EInputMode.KeyboardMouse, input.inputMode);
        }

        /// <summary>
        /// IntervalInputAction runs its action on the press, again after the first delay, then once
        /// per interval while the button is held. Releasing the button clears isHolding.
        /// </summary>
        [Fact]
        public void HeldButtonRepeatsAfterItsDelay()
        {
            using var world = new TestWorld();
            using var core = new GameServices(world);
            Singletons.inputController.GetRawInputQuick().EnableMenuMode();
            int moves = 0;
            // 0.5 is the delay before repeating starts and 0.2 the gap between repeats, as the
            // counts below bear out.
            IntervalInputAction repeat = new IntervalInputAction(() => moves++, 0.5f, 0.2f);
            Action<SingleButtonInputEvent> listener = e => repeat.UpdateInput(e);
            InputController.RegisterToSingleButtonEvent(EInputMenu.DOWN, listener);
            try
            {
                // Held one second: the press, the first repeat after 0.5 s, then one every 0.2 s.
                InputSource.Press(EInputMenu.DOWN);
                // Trace over 60 frames, one second: the action runs at 0, 0.5, 0.7 and 0.9 s,
                // giving 4 moves. The next would fall at 1.1 s, after the release.
                world.Run(60);
                InputSource.Release(EInputMenu.DOWN);
                world.Run(3);
                Assert.Equal(4, moves);
                Assert.False(repeat.isHolding);

                // A short tap moves once.
                GameBoot.Tap(world, EInputMenu.DOWN);
                // A tap ends before the 0.5 s delay, so it adds only the move for the press.
                Assert.Equal(5, moves);
            }
            finally
            {
                InputController.UnregisterFromSingleButtonEvent(listener);
            }
        }

        #endregion

        #region Control layouts and button glyphs

        /// <summary>
        /// An InputSpriteSwapper on an Image shows its action's glyph for the current input mode
        /// and layout, and it changes the sprite when a layout is applied or the mode switches.
        /// </summary>
        [Fact]
        public void LayoutChoiceSwitchesMapsAndGlyphs()
        {
            using var world = new TestWorld();
            // withSave: true provides Singletons.saveGame, whose settings carry the layout choices
            // used here.
            using var core = new GameServices(world, withSave: true);
            // ButtonGlyphs installs the button map before the swapper first looks up its sprite.
            ButtonGlyphs glyphs = new ButtonGlyphs();
            LightFallSettings settings = Singletons.saveGame.settings;
            InputPoller input = Singletons.inputController.GetRawInputQuick();

            GameObject promptObject = new GameObject("Prompt");
            Image prompt = promptObject.AddComponent<Image>();
            promptObject.AddComponent<InputSpriteSwapper>().action = new InputActionField(EInputMenu.OK);
            // One frame lets the swapper run and pick the keyboard glyph for the starting mode.
            world.Run(1);
            Assert.Same(glyphs.Keyboard, prompt.sprite);

            settings.SetKeyboardLayout(EKeyboardLayoutSetting.Azerty);
            // ApplyInputLayouts pushes the choice to the poller, and the prompt already shows the
            // Azerty variant without another frame.
            settings.ApplyInputLayouts();
            Assert.Equal(EKeyboardInputLayout.Azerty, input.currentKeyboardLayout);
            Assert.Same(glyphs.KeyboardAzerty, prompt.sprite);

            int pad = InputSource.ConnectJoystick("Xbox One Controller");
            // A pad input switches the mode, so the swapper moves to the controller entry's plain
            // sprite.
            GameBoot.Tap(world, EInput.JUMP, joystickId: pad);
            Assert.Same(glyphs.Pad, prompt.sprite);

            settings.SetControllerLayout(EControllerLayoutSetting.Asian);
            // The Asian setting resolves to InvertedButtons, which selects the jsModifiers sprite
            // once it is applied.
            Assert.Equal(EJoystickInputLayout.InvertedButtons, settings.GetControllerLayout());
            settings.ApplyInputLayouts();
            Assert.Equal(EJoystickInputLayout.InvertedButtons, input.currentJoystickLayout);
            Assert.Same(glyphs.PadInverted, prompt.sprite);

            // The pad still reads through the map of the new layout.
            InputSource.Press(EInput.JUMP, pad);
            world.Run(2);
            // JUMP from the pad still reads as pressed under the inverted layout.
            Assert.True(input.GetButton(EInput.JUMP));
        }

        /// <summary>
        /// GetControllerLayout resolves SystemDefault from the language and the platform data, and
        /// an explicit choice overrides the language. The forced fields of ApplicationData override
        /// the platform default for both layouts.
        /// </summary>
        [Fact]
        public void SystemLayoutFollowsLanguagePlatformAndForcedData()
        {
            using var world = new TestWorld();
            using var core = new GameServices(world, withSave: true);
            LightFallSettings settings = Singletons.saveGame.settings;
            ApplicationData data = ApplicationData.GetInstance();

            settings.SetControllerLayout(EControllerLayoutSetting.SystemDefault);
            // With the current language and platform data, SystemDefault resolves to Default.
            Assert.Equal(EJoystickInputLayout.Default, settings.GetControllerLayout());
            // Entry 3 of the options list is Japanese, one of the languages with the Asian layout.
            settings.SetLanguageFromIndex(3);
            Assert.Equal(LocalizationUtils.LOC_LANG_JAPANESE, settings.GetLanguage());
            Assert.Equal(EJoystickInputLayout.InvertedButtons, settings.GetControllerLayout());
            settings.SetControllerLayout(EControllerLayoutSetting.Default);
            // An explicit Default wins over the inverted layout that Japanese would give.
            Assert.Equal(EJoystickInputLayout.Default, settings.GetControllerLayout());

            settings.SetLanguageFromIndex(1);
            settings.SetControllerLayout(EControllerLayoutSetting.SystemDefault);
            SupportedPlatforms.GetData().isAsianLayoutByDefault = true;
            // With SystemDefault again and the language at index 1, the platform's
            // isAsianLayoutByDefault flag alone gives InvertedButtons.
            Assert.Equal(EJoystickInputLayout.InvertedButtons, settings.GetControllerLayout());

            data.forceJoystickLayout = true;
            data.joystickLayout = EJoystickInputLayout.Default;
            data.forceKeyboardLayout = true;
            data.keyboardLayout = EKeyboardInputLayout.Azerty;
            // With the force flags set, both getters return ApplicationData's layouts, overriding
            // the platform flag set above.
            Assert.Equal(EJoystickInputLayout.Default, settings.GetControllerLayout());
            Assert.Equal(EKeyboardInputLayout.Azerty, settings.GetKeyboardLayout());
        }

        /// <summary>
        /// GetDisplayForControlType returns the entry for the requested control type, otherwise the
        /// KeyboardMouse entry, otherwise an entry past any null slot. A null list gives null.
        /// </summary>
        [Fact]
        public void GlyphFallsBackToTheKeyboardEntryThenTheFirst()
        {
            ButtonDisplayData keyboard = new ButtonDisplayData { controlType = EInputMode.KeyboardMouse };
            ButtonDisplayData sony = new ButtonDisplayData { controlType = EInputMode.SonyController };
            ButtonDisplayData xbox = new ButtonDisplayData { controlType = EInputMode.MicrosoftController };

            ButtonData button = new ButtonData { display = new List<ButtonDisplayData> { sony, keyboard, xbox } };
            // An exact match wins wherever it sits in the list.
            Assert.Same(xbox, button.GetDisplayForControlType(EInputMode.MicrosoftController));
            // With no NintendoController entry, the keyboard entry is chosen over sony, even
            // though sony comes first.
            Assert.Same(keyboard, button.GetDisplayForControlType(EInputMode.NintendoController));

            button.display = new List<ButtonDisplayData> { null, sony, xbox };
            // With no match and no keyboard entry, the null slot is passed over and sony, the
            // earliest real entry, is returned.
            Assert.Same(sony, button.GetDisplayForControlType(EInputMode.GenericController));
            button.display = null;
            // A null display list gives null rather than an exception.
            Assert.Null(button.GetDisplayForControlType(EInputMode.KeyboardMouse));
        }

        #endregion

        #region Controller disconnect handling

        /// <summary>
        /// Losing the pad in use during a level shows ControllerDisconnectedPopup and pauses the
        /// game with timeScale at 0. Plugging a pad back starts a countdown that closes the popup,
        /// after which the game unpauses.
        /// </summary>
        [Fact]
        public void UnpluggingThePadPausesUntilItComesBack()
        {
            using var world = new TestWorld();
            using var core = new GameServices(world, withSave: true);
            core.StartLevel(world);
            InputPoller input = Singletons.inputController.GetRawInputQuick();
            int pad = InputSource.ConnectJoystick("Xbox One Controller");
            // The pad has to be the device in use, so a tap from it sets the controller mode
            // first.
            GameBoot.Tap(world, EInput.JUMP, joystickId: pad);
            Assert.Equal(EInputMode.MicrosoftController, input.inputMode);

            InputSource.DisconnectJoystick(pad);
            world.Run(2);
            ControllerDisconnectedPopup popup = (ControllerDisconnectedPopup)Singletons.menu.FindShownMenu(EMenu.ControllerDisconnectedPopup);
            Assert.NotNull(popup);
            Assert.True(Singletons.gameMode.isPaused);
            Assert.Equal(0f, Time.timeScale);

            // Plugging a pad back counts down three seconds, then closes and unpauses.
            InputSource.ConnectJoystick("Xbox One Controller");
            world.Run(2);
            // Trace: the countdown reads 3 two frames after the reconnect and 2 after 60 more
            // frames, one second later.
            Assert.Equal("3", popup.countdown.text);
            world.Run(60);
            Assert.Equal("2", popup.countdown.text);
            world.Run(150);
            // 150 more frames take the total past three seconds, and by then the popup is closed.
            Assert.False(ControllerDisconnectedPopup.IsDisplayed());
            world.Run(60);
            // Unpausing and restoring timeScale to 1 follow the popup's closing, within the next
            // 60 frames.
            Assert.False(Singletons.gameMode.isPaused);
            Assert.Equal(1f, Time.timeScale);
        }

        /// <summary>
        /// No popup appears while isMenuScene is set. Once the popup is shown, a keyboard press
        /// starts the countdown, and losing every pad again clears the countdown and leaves the
        /// game paused.
        /// </summary>
        [Fact]
        public void DisconnectPopupWaitsForGameplayAndCancelsItsCountdown()
        {
            using var world = new TestWorld();
            using var core = new GameServices(world, withSave: true);
            core.StartLevel(world);
            int pad = InputSource.ConnectJoystick("Xbox One Controller");
            GameBoot.Tap(world, EInput.JUMP, joystickId: pad);

            // No popup in the menu scene.
            Singletons.startup.isMenuScene = true;
            // The pad is lost while isMenuScene is true, so no popup shows.
            InputSource.DisconnectJoystick(pad);
            world.Run(2);
            Assert.False(ControllerDisconnectedPopup.IsDisplayed());

            Singletons.startup.isMenuScene = false;
            pad = InputSource.ConnectJoystick("Xbox One Controller");
            // A fresh pad is connected and used so that its loss is again the loss of the pad in
            // use.
            GameBoot.Tap(world, EInput.JUMP, joystickId: pad);
            InputSource.DisconnectJoystick(pad);
            world.Run(2);
            ControllerDisconnectedPopup popup = (ControllerDisconnectedPopup)Singletons.menu.FindShownMenu(EMenu.ControllerDisconnectedPopup);
            Assert.NotNull(popup);

            // A key press starts the countdown; losing every pad again stops it.
            GameBoot.Tap(world, EInput.JUMP);
            // A keyboard press counts as input coming back, so the countdown text fills in.
            Assert.NotEqual(string.Empty, popup.countdown.text);
            pad = InputSource.ConnectJoystick("Xbox One Controller");
            GameBoot.Tap(world, EInput.JUMP, joystickId: pad);
            InputSource.DisconnectJoystick(pad);
            world.Run(2);
            // Losing the only pad again empties the countdown text.
            Assert.Equal(string.Empty, popup.countdown.text);
            world.Run(240);
            // After 240 frames, past the three-second countdown, the popup is still up and the
            // game still paused, so the countdown was cancelled and not merely hidden.
            Assert.True(ControllerDisconnectedPopup.IsDisplayed());
            Assert.True(Singletons.gameMode.isPaused);
        }

        #endregion

        #region Vibration

        /// <summary>
        /// JoystickVibrationManager follows a scenario's otherScenario chain to the last scenario
        /// and plays that scenario's effects. The only effect here sits in switchEffect, and no
        /// play, settings change, pause, resume or stop makes it play or update on this platform.
        /// </summary>
        [Fact]
        public void VibrationRequestsReachNoEffectOnThisPlatform()
        {
            using var world = new TestWorld();
            using var core = new GameServices(world, withSave: true);
            RecordingEffect effect = ScriptableObject.CreateInstance<RecordingEffect>();
            JoystickVibrationScenario scenario = ScriptableObject.CreateInstance<JoystickVibrationScenario>();
            scenario.switchEffect = effect;
            // The requested scenario hands on to the last one of its chain.
            JoystickVibrationScenario alias = ScriptableObject.CreateInstance<JoystickVibrationScenario>();
            alias.otherScenario = scenario;
            // Registering alias at the path that GetPath gives for MenuClick makes Play load the
            // alias and follow it on to scenario.
            Resources.Register(EJoystickVibrationScenario.MenuClick.GetPath(), alias);
            JoystickVibrationManager vibration = new JoystickVibrationManager();

            // No pad: nothing to play on.
            vibration.Play(EJoystickVibrationScenario.MenuClick);
            int pad = InputSource.ConnectJoystick("Xbox One Controller");
            GameBoot.Tap(world, EInput.JUMP, joystickId: pad);
            // A vibrating pad, with the setting on and then off: the effects are the Switch's only.
            vibration.Play(EJoystickVibrationScenario.MenuClick);
            // Setting the vibration for the scenario's vibrationType to 0 comes before the next
            // Play.
            Singletons.saveGame.settings.SetVibration(scenario.vibrationType, 0f);
            vibration.Play(EJoystickVibrationScenario.MenuClick, 100);
            vibration.PauseVibration();
            vibration.ResumeVibration();
            vibration.Stop(EJoystickVibrationScenario.MenuClick);
            // The frames would give a running effect its OnUpdate calls.
            world.Run(2);

            // Zero plays and zero updates: the effect was never started or ticked.
            Assert.Equal(0, effect.Plays);
            Assert.Equal(0, effect.Updates);
        }

        #endregion

        #region Helpers

        /// <summary>
        /// The button map asset with one button on MenuOk: a keyboard glyph with an Azerty variant
        /// and an Xbox glyph with an inverted-buttons variant.
        /// </summary>
        private sealed class ButtonGlyphs
        {
            /// <summary>
            /// Each sprite is a separate object, so Assert.Same can tell which glyph the swapper
            /// chose.
            /// </summary>
            public readonly Sprite Keyboard = GameBoot.NewSprite("Key");
            public readonly Sprite KeyboardAzerty = GameBoot.NewSprite("KeyAzerty");
            public readonly Sprite Pad = GameBoot.NewSprite("Pad");
            public readonly Sprite PadInverted = GameBoot.NewSprite("PadInverted");

            public ButtonGlyphs()
            {
                // The single entry sits under MenuOk. Its keyboard display holds the Azerty
                // variant in kbModifiers and its controller display holds the inverted variant in
                // jsModifiers, so each layout change shows a different sprite.
                ButtonData confirm = new ButtonData
                {
                    buttonName = "Confirm",
                    menuInput = new List<InputActionField> { new InputActionField(EInputMenu.OK) },
                    display = new List<ButtonDisplayData>
                    {
                        new ButtonDisplayData
                        {
                            controlType = EInputMode.KeyboardMouse,
                            sprite = Keyboard,
                            kbModifiers = new List<ButtonDisplayKeyboardLayoutModifier>
                            {
                                new ButtonDisplayKeyboardLayoutModifier { layout = EKeyboardInputLayout.Azerty, sprite = KeyboardAzerty }
                            }
                        },
                        new ButtonDisplayData
                        {
                            controlType = EInputMode.MicrosoftController,
                            sprite = Pad,
                            jsModifiers = new List<ButtonDisplayJoystickLayoutModifier>
                            {
                                new ButtonDisplayJoystickLayoutModifier { layout = EJoystickInputLayout.InvertedButtons, sprite = PadInverted }
                            }
                        }
                    }
                };
                // The instance made here is the one EButtonsMap.GetData reads, as the lookup below
                // confirms.
                EButtonsMap map = ScriptableObject.CreateInstance<EButtonsMap>();
                // buttons is private, so reflection fills it with the one entry.
                typeof(EButtonsMap).GetField("buttons", BindingFlags.NonPublic | BindingFlags.Instance)
                    .SetValue(map, new List<ButtonData> { confirm });
                // The lower-case "confirm" finds the entry named "Confirm", so the name lookup
                // ignores case.
                Assert.Same(confirm, EButtonsMap.GetData("confirm"));
            }
        }

        /// <summary>An effect that counts what it is asked to do.</summary>
        public class RecordingEffect : JoystickVibrationAbstractEffect
        {
            /// <summary>
            /// Counts of Play and OnUpdate calls, which the vibration test reads.
            /// </summary>
            public int Plays;
            public int Updates;

            /// <summary>
            /// Counts the call and reports success, and never calls onStopped, so the effect never
            /// signals an end.
            /// </summary>
            public override bool Play(Joystick joystick, Action<JoystickVibrationAbstractEffect> onStopped)
            {
                Plays++;
                return true;
            }

            /// <summary>
            /// Stop, Pause and Resume do nothing, since only plays and updates are counted.
            /// </summary>
            public override void Stop()
            {
            }

            public override void Pause()
            {
            }

            public override void Resume()
            {
            }

            public override void OnUpdate(float dt)
            {
                Updates++;
            }
        }

        #endregion
    }
}
