using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using DarkTonic.MasterAudio;
using Rewired;
using TelmeTra;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.UI;
using Xunit;

namespace Game.Tests
{
    /// <summary>Level scripting, content by mode, tutorials, companions and points of interest.</summary>
    public class ScriptingTests : IDisposable
    {
        public void Dispose()
        {
            GameplayStage.Cleanup();
        }

        #region Level scripting

        [Fact]
        public void AWaitOnAPlayingAnimationEndsWhenItsAnimatorIsSwitchedOff()
        {
            using var world = new TestWorld();
            GameplayStage.Core();
            Animator animator = world.Add<Animator>();
            animator.Play("Open");
            bool exited = false;
            UnhandledOperation wait = animator.WaitIfPlayingAnimation("Open", onExit: () => exited = true);
            animator.enabled = false;
            world.Run(2);
            Assert.True(exited);
            Assert.True(wait.wasCompleted);
        }

        [Fact]
        public void ActivateAfterCountFiresOnItsCountAndStartsOverOnDeathInHard()
        {
            using var world = new TestWorld();
            GameplayStage.Core();
            NoxState nox = GameplayStage.PlayerState();
            GameplayStage.Mode(EDifficulty.Hard, false);

            InteractibleToggle door = world.Add<InteractibleToggle>("Door");
            ActivateAfterCount counter = world.Add<ActivateAfterCount>("Counter");
            counter.count = 3;
            counter.targets = new[] { new ActivateAfterCount.TargetData { target = door } };
            InteractibleToggle lamp = world.Add<InteractibleToggle>("Lamp");
            ActivateAfterCount looping = world.Add<ActivateAfterCount>("Looping");
            looping.doLoop = true;
            looping.targets = new[] { new ActivateAfterCount.TargetData { target = lamp, checkToggle = true, setToggleOn = true } };
            world.Run(1);

            counter.Activate();
            counter.Activate();
            Assert.False(door.isInteracting);
            counter.Activate();
            Assert.True(door.isInteracting);
            counter.Activate();
            Assert.True(door.isInteracting);

            // A death on Hard starts the count over: three more activations toggle the door back.
            nox.onDeathTeleport();
            counter.Activate();
            counter.Activate();
            Assert.True(door.isInteracting);
            counter.Activate();
            Assert.False(door.isInteracting);

            // A looping counter fires every time, and a checked toggle only ever goes to the state asked.
            looping.Activate();
            looping.Activate();
            looping.Activate();
            Assert.True(lamp.isInteracting);
        }

        [Fact]
        public void SequentialPatternFiresEachGroupAfterTheDelaysBeforeIt()
        {
            using var world = new TestWorld();
            GameplayStage.Core();
            InteractibleToggle first = world.Add<InteractibleToggle>("First");
            InteractibleToggle second = world.Add<InteractibleToggle>("Second");
            world.Run(1);
            ActivationPattern pattern = new ActivationPattern
            {
                pattern = EActivationPatternMode.SequentialDelays,
                timeType = GameUpdate.ETimerType.Time,
                groups = new[]
                {
                    new DelayedActivationGroup { delay = 0.5f, group = new ActivationGroup { targets = new AbstractActivable[] { first } } },
                    new DelayedActivationGroup { delay = 0.5f, group = new ActivationGroup { targets = new AbstractActivable[] { second } } },
                }
            };

            pattern.Activate();
            // A second request while the groups are pending does not restart their timers.
            world.Run(20);
            pattern.Activate();
            world.Run(15);
            Assert.True(first.isInteracting);
            Assert.False(second.isInteracting);
            world.Run(30);
            Assert.True(second.isInteracting);

            // A cancelled group never fires; cancelling with nothing pending reports false.
            pattern.groups[0].Activate(0f);
            Assert.True(pattern.groups[0].CancelActivation());
            Assert.False(pattern.groups[0].CancelActivation());
            world.Run(60);
            Assert.True(first.isInteracting);
        }

        [Fact]
        public void HoldPromptFiresOnceTheButtonIsHeldForItsHoldTime()
        {
            using var world = new TestWorld();
            // The prompt polls input only while the player can be controlled: a level with a spawned player.
            GameplayLevel.Enter(world, ELevel.A1L01, 0);
            SpriteRenderer icon = new GameObject("ShieldIcon").AddComponent<SpriteRenderer>();
            ShieldTutorial prompt = GameplayStage.Placed<ShieldTutorial>("ShieldPrompt", p =>
            {
                GameplayStage.SetSerialized(p, "inputActions", new[] { new InputActionField("Shield") });
                GameplayStage.SetSerialized(p, "holdTime", 0.5f);
                GameplayStage.SetSerialized(p, "linkedSprites", new[] { new InputTrigger.LinkedSpriteData { sprite = icon } });
            }, typeof(Animator));
            Animator anim = prompt.GetComponent<Animator>();
            world.Run(1);
            Assert.False(icon.enabled);

            GameplayStage.Contact(prompt.gameObject, GameplayStage.Body("PlayerTrigger", "Player"), true);
            Assert.True(prompt.isHovering);
            Assert.True(icon.enabled);

            // Held for less than the hold time, the prompt only shows its progress.
            InputSource.Press("Shield");
            world.Run(15);
            Assert.True(prompt.canTrigger);
            Assert.Equal(Animator.StringToHash("buttonHold"), anim.GetCurrentAnimatorStateInfo(0).shortNameHash);
            world.Run(25);
            InputSource.Release("Shield");
            world.Run(2);

            // Past it, the prompt fires and, with no retrigger delay, switches itself off.
            Assert.False(prompt.canTrigger);
            Assert.False(icon.enabled);
            InputSource.Press("Shield");
            world.Run(40);
            InputSource.Release("Shield");
            Assert.False(prompt.canTrigger);

            // Switched on again (as an activator does), it shows its prompt to the player still inside.
            prompt.Activate();
            Assert.True(icon.enabled);
        }

        [Fact]
        public void ZoneKeepsItsTargetOnOnlyWhileThePlayerIsInside()
        {
            using var world = new TestWorld();
            GameplayStage.Core();
            NoxState nox = GameplayStage.PlayerState();
            InteractibleToggle bridge = world.Add<InteractibleToggle>("Bridge");
            ActivateWhileInZone zone = world.Add<ActivateWhileInZone>("Zone");
            zone.target = bridge;
            zone.doResetOnDeath = true;
            Collider2D player = GameplayStage.Body("Player", "Player");
            Collider2D rock = GameplayStage.Body("Rock", "Untagged");
            world.Run(1);

            GameplayStage.Contact(zone.gameObject, rock, true);
            Assert.False(zone.IsActive());
            GameplayStage.Contact(zone.gameObject, player, true);
            Assert.True(zone.IsActive());
            GameplayStage.Contact(zone.gameObject, player, false);
            Assert.False(zone.IsActive());

            GameplayStage.Contact(zone.gameObject, player, true);
            nox.onDeathTeleport();
            Assert.False(zone.IsActive());
        }

        #endregion

        #region Content by mode or difficulty

        [Theory]
        [InlineData(EDifficulty.Normal, false)]
        [InlineData(EDifficulty.Hard, true)]
        public void LevelContentIsKeptOrRemovedByModeAndDifficulty(EDifficulty difficulty, bool speedRun)
        {
            using var world = new TestWorld();
            GameplayStage.Core();
            GameplayStage.Mode(difficulty, speedRun);

            GameObject storyOnly = world.Add<DestroyInSpeedRun>("StoryOnly").gameObject;
            SpeedrunOption timerUi = world.Add<SpeedrunOption>("SpeedrunTimerUI");
            SpeedrunOption storyHint = GameplayStage.Placed<SpeedrunOption>("StoryHint", o => o.deleteOption = SpeedrunOption.SpeedrunOptionEnum.deleteInSpeedrun);
            GameModeConditional hardSpikes = GameplayStage.Placed<GameModeConditional>("HardSpikes", c => { });
            GameModeConditional normalHelper = GameplayStage.Placed<GameModeConditional>("NormalHelper", c => c.isActiveOnlyInDifficulty = false);
            GameModeConditional runGate = GameplayStage.Placed<GameModeConditional>("SpeedrunGate", c => { c.checkDifficulty = false; c.checkSpeedRun = true; });
            world.Run(1);

            Assert.Equal(!speedRun, storyOnly != null);
            Assert.Equal(speedRun, timerUi != null);
            Assert.Equal(difficulty == EDifficulty.Hard, hardSpikes != null);
            Assert.Equal(difficulty != EDifficulty.Hard, normalHelper != null);
            Assert.Equal(speedRun, runGate != null);
            Assert.Equal(!speedRun, storyHint != null);
        }

        [Fact]
        public void HardValuesAndHardModeObjectsApplyOnlyOnHard()
        {
            using var world = new TestWorld();
            GameplayStage.Core();
            DifficultyDependentInt hits = new DifficultyDependentInt { normal = 1, hard = 3 };
            GameObject hardObjects = Engine.CreatePrefab("HardModeLevelObjects");
            hardObjects.AddComponent<SpriteRenderer>();

            Singletons.gameMode = null;
            Assert.Equal(1, hits.Get());
            GameplayStage.Mode(EDifficulty.Normal, false);
            Assert.Equal(1, hits.Get());
            Singletons.gameMode.InitGameModePerLevel(hardObjects);
            Assert.Empty(UnityEngine.Object.FindObjectsOfType<SpriteRenderer>());

            GameplayStage.Mode(EDifficulty.Hard, false);
            Assert.Equal(3, hits.Get());
            Singletons.gameMode.InitGameModePerLevel(hardObjects);
            Assert.Single(UnityEngine.Object.FindObjectsOfType<SpriteRenderer>());

            // An animation speed set for Hard is used only on Hard.
            GameModeConditionalAnimSpeed saw = GameplayStage.Placed<GameModeConditionalAnimSpeed>("Saw", s => s.hardSpeed = 2f, typeof(Animator));
            Assert.Equal(2f, saw.GetComponent<Animator>().speed);
        }

        #endregion

        #region Tutorials and prompts

        [Fact]
        public void TutorialShowsThePromptOfTheDeviceInUse()
        {
            using var world = new TestWorld();
            GameplayStage.Core();
            GameplayStage.Input();
            BaseInputTutorial tutorial = world.Add<BaseInputTutorial>("SprintTutorial");
            GameObject keyboard = GameplayStage.Child(tutorial.gameObject, "Keyboard");
            GameObject xbox = GameplayStage.Child(tutorial.gameObject, "Xbox");
            GameObject sony = GameplayStage.Child(tutorial.gameObject, "Sony");
            tutorial.tutoKeyboard = keyboard;
            tutorial.tutoControllerMicrosoft = xbox;
            tutorial.tutoControllerSony = sony;
            tutorial.tutoControllerNintendo = GameplayStage.Child(tutorial.gameObject, "Switch");
            world.Run(1);
            Assert.True(keyboard.activeSelf);
            Assert.False(xbox.activeSelf);

            int pad = InputSource.ConnectJoystick("Xbox One Controller");
            GameplayStage.Tap("Jump", pad, world);
            Assert.Equal(EInputMode.MicrosoftController, Singletons.inputController.GetInputModeQuick());
            Assert.False(keyboard.activeSelf);
            Assert.True(xbox.activeSelf);

            GameplayStage.Tap("Jump", -1, world);
            Assert.True(keyboard.activeSelf);
            Assert.False(xbox.activeSelf);

            // An inactive tutorial stays hidden through a device change, then shows that device's prompt.
            tutorial.Deactivate();
            GameplayStage.Tap("Jump", pad, world);
            Assert.False(tutorial.gameObject.activeSelf);
            Assert.False(xbox.activeSelf);
            tutorial.Activate();
            Assert.True(xbox.activeSelf);
            Assert.False(keyboard.activeSelf);
        }

        [Fact]
        public void PromptSpriteFollowsTheDeviceAndLayout()
        {
            using var world = new TestWorld();
            GameplayStage.Core();
            GameplayStage.Input();
            // The shipped buttons map (Config/Buttons): a blank glyph per device, and one per layout that changes it.
            GameObject promptGo = new GameObject("JumpPrompt", typeof(SpriteRenderer));
            promptGo.SetActive(false);
            InputSpriteSwapper prompt = promptGo.AddComponent<InputSpriteSwapper>();
            prompt.action = new InputActionField("Jump");
            promptGo.SetActive(true);
            SpriteRenderer sprite = promptGo.GetComponent<SpriteRenderer>();
            world.Run(1);
            Assert.Equal("Keyboard", sprite.sprite.name);

            int joystick = InputSource.ConnectJoystick("Xbox One Controller");
            GameplayStage.Tap("Jump", joystick, world);
            Assert.Equal("Xbox", sprite.sprite.name);

            GameplayStage.Tap("Jump", -1, world);
            Singletons.inputController.SetInputLayout(EKeyboardInputLayout.Azerty);
            Assert.Equal("KeyboardAzerty", sprite.sprite.name);

            // On a pad, the Asian layout changes the Ok glyph and leaves Jump's.
            Singletons.inputController.SetInputLayout(EJoystickInputLayout.InvertedButtons);
            GameplayStage.Tap("Jump", joystick, world);
            Assert.Equal("Xbox", sprite.sprite.name);
            Assert.Equal("XboxInvertedButtons", EButtonsMap.GetData("MenuOk").GetDisplay().GetSprite().name);
        }

        #endregion

        #region Companions and points of interest

        [Fact]
        public void FollowersTrailTheirTargetWithLagAndQueueSpacing()
        {
            using var world = new TestWorld();
            GameplayStage.Core();
            Transform target = new GameObject("Nox").transform;
            TargetFollower first = GameplayStage.Follower("Pet", target, new Vector3(-1f, 2f, 0f));
            TargetFollower second = GameplayStage.Follower("Fireflies", target, new Vector3(-2f, 2f, 0f));
            world.Run(1);

            // The target runs right at 12 units a second for one second: the followers lag behind it.
            for (int i = 0; i < 60; i++)
            {
                target.position += new Vector3(12f * TestWorld.FrameTime, 0f, 0f);
                world.Run(1);
            }
            Assert.InRange(first.transform.position.x, 3f, 11.9f);
            Assert.True(second.transform.position.x < first.transform.position.x);

            // Once it stops, they settle behind it, one queue step apart.
            world.Run(900);
            float behind = target.position.x + first.offset.x - first.noMoveZone.x;
            Assert.Equal(behind, first.transform.position.x, 2);
            Assert.Equal(behind - first.queueOffset.x, second.transform.position.x, 2);
            // Vertically they stayed still, so each keeps the side it is on (above), the queue step higher.
            float above = target.position.y + first.offset.y + first.noMoveZone.y;
            Assert.Equal(above, first.transform.position.y, 2);
            Assert.Equal(above + first.queueOffset.y, second.transform.position.y, 2);
        }

        [Fact]
        public void PointOfInterestActivatesThenCompletesAndResetsOnDeath()
        {
            using var world = new TestWorld();
            GameplayStage.Core();
            NoxState nox = GameplayStage.PlayerState();
            GameObject poiGo = new GameObject("Shrine");
            poiGo.SetActive(false);
            PointOfInterest poi = poiGo.AddComponent<PointOfInterest>();
            poi.type = EPointOfInterestType.Fireflies;
            poi.activationTrigger = GameplayStage.Child(poiGo, "ActivationTrigger").AddComponent<InteractiveActivator>();
            poi.completionTrigger = GameplayStage.Child(poiGo, "CompletionTrigger").AddComponent<InteractiveActivator>();
            var raised = new List<string>();
            Action<PointOfInterest> onActivation = p => raised.Add("activated " + p.name);
            Action<PointOfInterest> onCompletion = p => raised.Add("completed " + p.name);
            PointOfInterest.onActivation += onActivation;
            PointOfInterest.onCompletion += onCompletion;
            try
            {
                poiGo.SetActive(true);
                world.Run(1);
                Assert.True(poi.activationTrigger.enabled);
                Assert.False(poi.completionTrigger.enabled);

                poi.Activate();
                Assert.False(poi.activationTrigger.enabled);
                Assert.True(poi.completionTrigger.enabled);
                poi.Activate();
                Assert.Equal(new[] { "activated Shrine", "completed Shrine" }, raised);

                // A death puts it back to its start: inactive, waiting for its activation trigger.
                poi.Activate();
                nox.onDeathTeleport();
                Assert.False(poi.isInteracting);
                Assert.True(poi.ResetsToInactive());
                Assert.True(poi.activationTrigger.enabled);
            }
            finally
            {
                PointOfInterest.onActivation -= onActivation;
                PointOfInterest.onCompletion -= onCompletion;
            }
        }

        [Fact]
        public void FirefliesLeaveThePlayerForTheirPointOfInterestUntilItIsCompleted()
        {
            using var world = new TestWorld();
            GameplayStage.Core();
            GameplayStage.Refresher();
            GameplayStage.PlayerState();
            NoxCharacterController player = GameplayStage.PlayerController();
            player.transform.position = new Vector3(2f, 1f, 0f);
            Fireflies fireflies = GameplayStage.Placed<Fireflies>("Fireflies", f => { f.wobbleStrength = Vector2.zero; f.poiInterpolationTime = 1f; });
            FirefliesPOIMetaData quick = ScriptableObject.CreateInstance<FirefliesPOIMetaData>();
            quick.lerpTime = 0.5f;
            PointOfInterest lantern = GameplayStage.Placed<PointOfInterest>("Lantern", p => { p.type = EPointOfInterestType.Fireflies; p.metaData = quick; });
            lantern.transform.position = new Vector3(12f, 6f, 0f);
            world.Run(1);
            // They start on the player and follow it.
            Assert.Equal(Fireflies.EState.FollowNox, fireflies.state);
            Assert.Same(player.transform, fireflies.target);

            lantern.Activate();
            Assert.Equal(Fireflies.EState.MovingToPOI, fireflies.state);
            world.Run(15);
            Assert.InRange(fireflies.transform.position.x, 2.5f, 11.5f);
            world.Run(30);
            Assert.Equal(Fireflies.EState.AtPOI, fireflies.state);
            Assert.Equal(12f, fireflies.transform.position.x, 2);
            Assert.Equal(6f, fireflies.transform.position.y, 2);

            lantern.Activate();
            Assert.Equal(Fireflies.EState.FollowNox, fireflies.state);
            Assert.Same(player.transform, fireflies.target);
            Assert.True(fireflies.isFollowing);
        }

        [Fact]
        public void OwlTriggerRunsItsActionOnceAfterItsDelayAndHidesInSpeedrun()
        {
            using var world = new TestWorld();
            GameplayStage.Core();
            GameplayStage.Mode(EDifficulty.Normal, false);
            Stryx owl = GameplayStage.Owl(out SpriteRenderer body);
            StryxTrigger trigger = world.Add<StryxTrigger>("OwlTrigger");
            trigger.stryx = owl;
            trigger.action = StryxAction.Talk;
            trigger.actionDelay = 0.5f;
            Collider2D player = GameplayStage.Body("Player", "Player");
            world.Run(1);

            GameplayStage.Contact(trigger.gameObject, player, true);
            Assert.False(trigger.gameObject.activeSelf);
            world.Run(10);
            Animator anim = owl.transform.Find("MainController").GetComponent<Animator>();
            Assert.False(anim.GetCurrentAnimatorStateInfo(0).IsName("Talk"));
            world.Run(30);
            Assert.True(anim.GetCurrentAnimatorStateInfo(0).IsName("Talk"));
            owl.ChangeAction(StryxAction.Invisible);
            Assert.False(body.enabled);

            // In a speedrun the owl stays hidden whatever it is asked.
            GameplayStage.Mode(EDifficulty.Normal, true);
            Stryx runOwl = GameplayStage.Owl(out SpriteRenderer runBody);
            world.Run(1);
            runOwl.ChangeAction(StryxAction.Talk);
            Assert.False(runBody.enabled);
        }

        #endregion
    }

    /// <summary>
    /// Builds the managers a job uses, the way Startup.InitOnce makes them, and the level objects a scene would hold
    /// (blank placeholders). Shared by the gameplay tests.
    /// </summary>
    internal static class GameplayStage
    {
        private const BindingFlags AnyInstance = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        private const BindingFlags AnyStatic = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

        /// <summary>
        /// After a test: the config caches a test filled go back to the shipped data, the saves' folder to its default,
        /// and the test's dropped objects are finalized now, while the managers their finalizers reach still exist.
        /// </summary>
        public static void Cleanup()
        {

            typeof(VoiceOverConfig).GetField("isInit", AnyStatic).SetValue(null, false);
            typeof(VoiceOverConfig).GetField("instance", AnyStatic).SetValue(null, null);
            typeof(CinematicData).GetField("isInit", AnyStatic).SetValue(null, false);
            typeof(CinematicData).GetField("instance", AnyStatic).SetValue(null, null);
            TelmeTra.LocalSaveGameManager.defaultSaveDirectory = null;
            // A language source a test added (destroyed with its world) leaves the sources.
            I2.Loc.LocalizationManager.UpdateSources();

            // The test's input controller is let go of: its static event handlers are removed so that it (and its
            // pollers, whose finalizers reach Singletons.gameUpdate) is finalized here rather than later.
            typeof(Singletons).GetField("ictrl", AnyStatic).SetValue(null, null);
            foreach (Type owner in new[] { typeof(CrossPlatformUser), typeof(ReInput), typeof(TelmeTra.InputController) })
            {
                foreach (FieldInfo field in owner.GetFields(AnyStatic))
                {
                    Delegate handlers = typeof(Delegate).IsAssignableFrom(field.FieldType) ? (Delegate)field.GetValue(null) : null;
                    if (handlers == null)
                    {
                        continue;
                    }
                    foreach (Delegate handler in handlers.GetInvocationList())
                    {
                        if (handler.Target is TelmeTra.InputController)
                        {
                            handlers = Delegate.Remove(handlers, handler);
                        }
                    }
                    field.SetValue(null, handlers);
                }
            }
            // The test's (destroyed) updater still holds the pollers' handlers.
            GameUpdate core = Singletons.gameUpdate;
            if ((object)core != null)
            {
                core.onUpdate = null;
                core.onFixedUpdate = null;
                core.onLateUpdate = null;
            }
            GC.Collect();
            GC.WaitForPendingFinalizers();
            GC.Collect();
            GC.WaitForPendingFinalizers();
        }

        #region Managers (as Startup.InitOnce)

        /// <summary>The core updater object.</summary>
        public static GameUpdate Core()
        {
            GameObject coreGo = new GameObject("GameUpdate");
            Singletons.gameUpdate = coreGo.AddComponent<GameUpdate>();
            coreGo.AddComponent<EarlyUpdater>();
            coreGo.AddComponent<LateUpdater>();
            UnityEngine.Object.DontDestroyOnLoad(coreGo);
            return Singletons.gameUpdate;
        }

        /// <summary>
        /// A fresh input controller (Singletons keeps one for the whole launch, so the last test's is dropped), then the
        /// landing screen's engagement of a local user as player 0.
        /// </summary>
        public static InputPoller Input()
        {
            typeof(Singletons).GetField("ictrl", AnyStatic).SetValue(null, null);
            Singletons.inputController.GetRawInputQuick();
            bool engaged = false;
            CrossPlatformUser.CreateLocalUser().EngagePlayer(0, ok => engaged = ok);
            Assert.True(engaged);
            return Singletons.inputController.GetRawInputQuick();
        }

        /// <summary>A new game mode with the given rules.</summary>
        public static GameMode Mode(EDifficulty difficulty, bool speedRun)
        {
            Singletons.gameMode = new GameMode();
            // A single-level run: the detailed HUD setting of a full run is not read.
            Singletons.gameMode.SetGameMode(difficulty, speedRun, speedRun);
            return Singletons.gameMode;
        }

        /// <summary>The player's state component alone (the player is not spawned): what level objects listen to.</summary>
        public static NoxState PlayerState()
        {
            Singletons.noxState = new GameObject("Nox").AddComponent<NoxState>();
            return Singletons.noxState;
        }

        /// <summary>
        /// The player's controller as a placeholder that is never spawned: woken (control blockers work) but not
        /// started, so it does not move.
        /// </summary>
        public static NoxCharacterController PlayerController()
        {
            GameObject go = new GameObject("NoxController", typeof(BoxCollider2D), typeof(Camera2D.Actor));
            go.tag = "Player";
            go.SetActive(false);
            NoxCharacterController controller = go.AddComponent<NoxCharacterController>();
            controller.config = new TelmeTra.CharacterNavigation.AreaNavigator.Config();
            go.SetActive(true);
            controller.enabled = false;
            Singletons.noxController = controller;
            Singletons.character = controller;
            return controller;
        }

        /// <summary>The menu root, then the persistent overlays Startup shows through it.</summary>
        public static MenuSystem Menus()
        {
            GameObject root = new GameObject("MenuSystem");
            root.AddComponent<RectTransform>();
            root.AddComponent<Canvas>();
            Singletons.menu = root.AddComponent<MenuSystem>();
            UnityEngine.Object.DontDestroyOnLoad(root);

            MenuPrefab<BlackFade>(EMenu.BlackFade, (go, fade) => fade.sprite = UiChild<Image>(go, "Black"));
            MenuPrefab<SubtitlesUI>(EMenu.Subtitles, (go, ui) => ui.subtitles = UiChild<Text>(go, "Text"));
            Singletons.blackFade = Singletons.menu.ShowMenu(EMenu.BlackFade) as BlackFade;
            Singletons.subtitles = Singletons.menu.ShowMenu(EMenu.Subtitles) as SubtitlesUI;
            return Singletons.menu;
        }

        /// <summary>Registers a menu prefab at its EMenu path.</summary>
        public static T MenuPrefab<T>(EMenu type, Action<GameObject, T> fill = null) where T : AbstractMenu
        {
            GameObject root = Engine.CreatePrefab(type.ToString());
            root.AddComponent<RectTransform>();
            root.AddComponent<Canvas>();
            T menu = root.AddComponent<T>();
            menu.menuType = type;
            Deserialized(menu);
            fill?.Invoke(root, menu);
            Resources.Register(type.GetPath(), root);
            return menu;
        }

        /// <summary>
        /// Gives a component's serialized fields the values Unity's serializer leaves in a prefab: no null string, array,
        /// list or [Serializable] object.
        /// </summary>
        public static void Deserialized(object target, int depth = 0)
        {
            for (Type t = target.GetType(); t != null && t.Assembly == typeof(Singletons).Assembly && (t.Namespace ?? string.Empty) != "UnityEngine"; t = t.BaseType)
            {
                foreach (FieldInfo field in t.GetFields(AnyInstance | BindingFlags.DeclaredOnly))
                {
                    if (field.IsInitOnly || field.IsNotSerialized || field.GetValue(target) != null || (!field.IsPublic && !field.IsDefined(typeof(SerializeField), false)))
                    {
                        continue;
                    }
                    Type type = field.FieldType;
                    if (type == typeof(string))
                    {
                        field.SetValue(target, string.Empty);
                    }
                    else if (type.IsArray)
                    {
                        field.SetValue(target, Array.CreateInstance(type.GetElementType(), 0));
                    }
                    else if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
                    {
                        field.SetValue(target, Activator.CreateInstance(type));
                    }
                    else if (depth < 3 && type.IsClass && !type.IsAbstract && type.IsDefined(typeof(SerializableAttribute), false)
                        && !typeof(UnityEngine.Object).IsAssignableFrom(type) && !typeof(Delegate).IsAssignableFrom(type)
                        && type.GetConstructor(AnyInstance, null, Type.EmptyTypes, null) != null)
                    {
                        object made = Activator.CreateInstance(type, true);
                        Deserialized(made, depth + 1);
                        field.SetValue(target, made);
                    }
                }
            }
        }

        /// <summary>Loads a level scene (empty: scenes are not written), as the game starts a level in it.</summary>
        public static void LoadScene(string name, TestWorld world)
        {
            using (new SceneLog())
            {
                UnityEngine.SceneManagement.SceneManager.LoadScene(name);
                world.Run(1);
            }
        }

        /// <summary>
        /// The scene's bootstrap object holding the level's settings, as Singletons.startup. It is not woken: the
        /// managers it would build are made one by one here, and the level's player is not built.
        /// </summary>
        public static Startup Bootstrap(bool isMenuScene, Color levelTint = default(Color))
        {
            GameObject go = new GameObject("Startup");
            go.SetActive(false);
            Startup startup = go.AddComponent<Startup>();
            startup.isMenuScene = isMenuScene;
            startup.levelTint = levelTint;
            Singletons.startup = startup;
            return startup;
        }

        /// <summary>The level manager object.</summary>
        public static LevelManager Levels()
        {
            GameObject go = new GameObject("LevelManager");
            Singletons.levelManager = go.AddComponent<LevelManager>();
            UnityEngine.Object.DontDestroyOnLoad(go);
            return Singletons.levelManager;
        }

        /// <summary>
        /// The save game, run until its buffers are loaded. It needs the engaged user and the menus; the managers
        /// Startup makes before it (music player, level manager, speedrun progression) are made here when missing.
        /// </summary>
        public static SaveGame Save(TestWorld world)
        {
            if (Singletons.musicPlayer == null)
            {
                Music();
            }
            if (Singletons.levelManager == null)
            {
                Levels();
            }
            if (Singletons.startup == null)
            {
                Bootstrap(false);
            }
            if (Singletons.gameMode == null)
            {
                Mode(EDifficulty.Normal, false);
            }
            Singletons.speedRunProgression = new SpeedRunProgression();
            // The saves of this test go under its own data folder.
            TelmeTra.LocalSaveGameManager.defaultSaveDirectory = world.DataPath;
            GameObject go = new GameObject("SaveGame");
            Singletons.saveGame = go.AddComponent<SaveGame>();
            UnityEngine.Object.DontDestroyOnLoad(go);
            for (int i = 0; i < 120 && !Singletons.saveGame.isReady; i++)
            {
                world.Run(1);
            }
            Assert.True(Singletons.saveGame.isReady);
            return Singletons.saveGame;
        }

        /// <summary>
        /// The audio: a mixer with one snapshot per EAudioSnapshot, MasterAudio with the given sound groups and the
        /// SFX playlist controller (Singletons.ReloadMasterAudio), then the audio controller.
        /// </summary>
        public static AudioController Audio(params string[] soundGroups)
        {
            AudioMixer mixer = (AudioMixer)Activator.CreateInstance(typeof(AudioMixer), true);
            mixer.name = "MasterMixer";
            typeof(AudioMixer).GetField("m_Snapshots", AnyInstance).SetValue(mixer, Enum.GetNames(typeof(EAudioSnapshot)));
            Singletons.audioMixer = mixer;
            // The controller caches the mixer for the launch; this launch's mixer is a new one.
            typeof(AudioController).GetField("s_AudioMixer", AnyStatic).SetValue(null, null);

            GameObject masterAudio = Engine.CreatePrefab("MasterAudio");
            MasterAudio ma = masterAudio.AddComponent<MasterAudio>();
            ma.soundGroupNames.AddRange(soundGroups);
            // The player's death sound, which pausing the game pauses.
            ma.soundGroupNames.Add("Nox_Death");
            foreach (string bus in new[] { "Music", "SFX", "Ambience", "VoiceOver" })
            {
                ma.groupBuses.Add(new GroupBus { busName = bus });
            }
            GameObject sfxList = Engine.CreatePrefab("SFXPlaylistController");
            sfxList.AddComponent<AudioSource>();
            sfxList.AddComponent<PlaylistController>();
            Singletons.SetMasterAudioPrefabs(masterAudio, sfxList);
            Singletons.ReloadMasterAudio();

            GameObject prefab = Engine.CreatePrefab("AudioController");
            AudioController controller = prefab.AddComponent<AudioController>();
            GameObject musicList = Engine.CreatePrefab("MusicPlaylistController");
            musicList.AddComponent<AudioSource>();
            musicList.AddComponent<PlaylistController>();
            controller.musicPlaylistPrefab = musicList;
            GameObject worldSound = Engine.CreatePrefab("WorldSound");
            worldSound.AddComponent<WorldSound>();
            controller.worldSoundPrefab = worldSound;
            GameObject audioGo = (GameObject)UnityEngine.Object.Instantiate(prefab);
            audioGo.name = "AudioController";
            Singletons.audio = audioGo.GetComponent<AudioController>();
            UnityEngine.Object.DontDestroyOnLoad(audioGo);
            return Singletons.audio;
        }

        /// <summary>The snapshot the mixer last transitioned to.</summary>
        public static string ActiveSnapshot()
        {
            AudioMixer mixer = AudioController.GetAudioMixer();
            IDictionary weights = (IDictionary)typeof(AudioMixer).GetField("snapshotWeights", AnyInstance).GetValue(mixer);
            foreach (DictionaryEntry entry in weights)
            {
                return ((AudioMixerSnapshot)entry.Key).name;
            }
            return null;
        }

        /// <summary>
        /// The voice-over player (made before the menus, as Startup does: the subtitles listen to it). A sequence the
        /// last one still plays is ended first, as a level end does (this needs the audio).
        /// </summary>
        public static VoiceOverPlayer Voice()
        {
            if (Singletons.voiceOverPlayer != null)
            {
                Singletons.voiceOverPlayer.StopCurrentSequence();
            }
            Singletons.voiceOverPlayer = new VoiceOverPlayer();
            return Singletons.voiceOverPlayer;
        }

        /// <summary>The level's voice-over data handed to the player, as Startup does for each level.</summary>
        public static VoiceOverPlayer VoiceData(params VoiceOverSequenceData[] sequences)
        {
            GameObject data = new GameObject("VoiceOverData");
            VoiceOverData voData = data.AddComponent<VoiceOverData>();
            voData.sequencesData = new List<VoiceOverSequenceData>(sequences);
            Singletons.voiceOverPlayer.SetVoiceOverData(voData);
            return Singletons.voiceOverPlayer;
        }

        /// <summary>A voice-over sequence of subtitle lines, each shown for its duration.</summary>
        public static VoiceOverSequenceData Sequence(string name, params (string key, int narrator, float duration)[] lines)
        {
            VoiceOverSequenceData sequence = new VoiceOverSequenceData { name = name, audioID = string.Empty };
            sequence.texts.Clear();
            foreach (var line in lines)
            {
                sequence.texts.Add(new VoiceOverInfo { locKey = line.key, narrator = new NarratorSetting { loc = line.narrator }, audioID = string.Empty, showDuration = line.duration });
            }
            return sequence;
        }

        /// <summary>The scene's 2D camera (the object Startup finds as "GameCamera2D").</summary>
        public static Camera2D.SimpleCamera2D Camera(float pixelsPerMeter = 36f)
        {
            GameObject go = new GameObject("GameCamera2D");
            go.SetActive(false);
            go.AddComponent<UnityEngine.Camera>();
            go.AddComponent<ParallaxOption>();
            Camera2D.SimpleCamera2D camera = go.AddComponent<Camera2D.SimpleCamera2D>();
            camera.pixelsPerMeter = pixelsPerMeter;
            camera.drawViewport = false;
            go.SetActive(true);
            Singletons.camera2d = camera;
            return camera;
        }

        /// <summary>The music player with a group pair and the given tracks (an intro and a loop clip each).</summary>
        public static MusicPlayer Music(params (string name, float introLength)[] tracks)
        {
            GameObject prefab = Engine.CreatePrefab("MusicPlayer");
            MusicPlayer player = prefab.AddComponent<MusicPlayer>();
            player.groupA = MusicGroup(prefab, "GroupA");
            player.groupB = MusicGroup(prefab, "GroupB");
            var musics = new List<MusicPlayer.MusicData>();
            foreach (var track in tracks)
            {
                musics.Add(new MusicPlayer.MusicData
                {
                    name = track.name,
                    clipsLoaders = new[] { AudioClipAt("Music/" + track.name + "_Intro", track.introLength), AudioClipAt("Music/" + track.name + "_Loop", 30f) }
                });
            }
            player.musics = musics.ToArray();
            GameObject musicGo = (GameObject)UnityEngine.Object.Instantiate(prefab);
            musicGo.name = "MusicPlayer";
            Singletons.musicPlayer = musicGo.GetComponent<MusicPlayer>();
            UnityEngine.Object.DontDestroyOnLoad(musicGo);
            return Singletons.musicPlayer;
        }

        private static MusicPlayerGroup MusicGroup(GameObject parent, string name)
        {
            GameObject go = Engine.CreatePrefab(name, parent.transform);
            MusicPlayerGroup group = go.AddComponent<MusicPlayerGroup>();
            group.sourceA = Engine.CreatePrefab("SourceA", go.transform).AddComponent<AudioSource>();
            group.sourceB = Engine.CreatePrefab("SourceB", go.transform).AddComponent<AudioSource>();
            return group;
        }

        /// <summary>A loader for a resource path, as the config assets hold them.</summary>
        public static ResourcesItemLoader Loader(string path)
        {
            ResourcesItemLoader loader = ScriptableObject.CreateInstance<ResourcesItemLoader>();
            loader.resourcesPath = path;
            return loader;
        }

        /// <summary>An audio clip of the given length registered at a path, and a loader for it.</summary>
        public static ResourcesItemLoader AudioClipAt(string path, float length)
        {
            Resources.Register(path, WithData(Named<AudioClip>(path), "m_Length", length));
            return Loader(path);
        }

        /// <summary>A video clip of the given length, with one audio track, registered at a path.</summary>
        public static void VideoClipAt(string path, double length)
        {
            UnityEngine.Video.VideoClip clip = WithData(Named<UnityEngine.Video.VideoClip>(path), "m_Length", length);
            WithData(clip, "m_AudioTrackCount", (ushort)1);
            Resources.Register(path, clip);
        }

        /// <summary>The prefabs the engine's video player wrapper loads: the start's player object, and an audio track.</summary>
        public static void VideoUtils()
        {
            new Host.GamePrefabs().RegisterVideoPlayer();
            GameObject track = Engine.CreatePrefab("AudioTrack");
            track.AddComponent<AudioSource>();
            track.AddComponent<AudioSourceSyncer>();
            Resources.Register("VideoUtils/AudioTrack", track);
            // Singletons keeps one video player for the launch; this test's starts fresh.
            typeof(Singletons).GetField("vplyr", AnyStatic).SetValue(null, null);
        }

        /// <summary>A cinematic player for this test (Singletons keeps one for the launch).</summary>
        public static CinematicPlayer FreshCinematicPlayer()
        {
            typeof(Singletons).GetField("cinePlayer", AnyStatic).SetValue(null, null);
            return Singletons.cinematicPlayer;
        }

        /// <summary>The voice-over config asset listing one level's voice-over data (its cache for the launch is reset).</summary>
        public static void LevelVoiceOver(ELevel level, params VoiceOverSequenceData[] sequences)
        {
            GameObject prefab = Engine.CreatePrefab("VO_" + level);
            prefab.AddComponent<VoiceOverData>().sequencesData = new List<VoiceOverSequenceData>(sequences);
            Resources.Register("VoiceOver/" + level, prefab);
            VoiceOverConfig config = ScriptableObject.CreateInstance<VoiceOverConfig>();
            config.configs = new[] { new VoiceOverConfig.VOConfig { level = level, loader = Loader("VoiceOver/" + level) } };
            Resources.Register("Config/VoiceOver", config);
            typeof(VoiceOverConfig).GetField("isInit", AnyStatic).SetValue(null, false);
            typeof(VoiceOverConfig).GetField("instance", AnyStatic).SetValue(null, null);
        }

        /// <summary>The cinematic config asset (its cache for the launch is reset).</summary>
        public static void Cinematics(params CinematicConfig[] cinematics)
        {
            CinematicData data = ScriptableObject.CreateInstance<CinematicData>();
            data.cinematics = cinematics;
            Resources.Register("Config/Cinematic", data);
            typeof(CinematicData).GetField("isInit", AnyStatic).SetValue(null, false);
            typeof(CinematicData).GetField("instance", AnyStatic).SetValue(null, null);
        }

        /// <summary>The hold-to-skip prompt menu, skipped by holding MenuOk.</summary>
        public static CinematicSkipper Skipper()
        {
            return MenuPrefab<CinematicSkipper>(EMenu.CinematicSkipper, (go, skipper) =>
            {
                skipper.skipButtons = new[] { new InputActionField("MenuOk") };
                skipper.toFade = UiChild<CanvasGroup>(go, "Fade");
                skipper.prompt = UiChild<Animator>(go, "Prompt");
            });
        }

        /// <summary>Localization terms in English, as the game's language source holds them.</summary>
        public static void Terms(params (string term, string english)[] terms)
        {
            I2.Loc.LanguageSource source = ScriptableObject.CreateInstance<I2.Loc.LanguageSource>();
            source.mLanguages.Add(new I2.Loc.LanguageData { Name = "English", Code = "en" });
            foreach (var term in terms)
            {
                source.mTerms.Add(new I2.Loc.TermData { Term = term.term, Languages = new[] { term.english } });
            }
            I2.Loc.LocalizationManager.Sources.Add(source);
            I2.Loc.LocalizationManager.CurrentLanguage = "English";
        }

        /// <summary>The global ambience is set up once a launch; this test's level manager gets it anew.</summary>
        public static void ResetGlobalAmbience()
        {
            typeof(AmbientAudioSource).GetField("s_WasInit", AnyStatic).SetValue(null, false);
            typeof(AmbientAudioSource).GetField("s_BlockerCount", AnyStatic).SetValue(null, 0u);
            typeof(AmbientAudioSource).GetField("s_GlobalPSR", AnyStatic).SetValue(null, null);
        }

        /// <summary>Records the scenes loaded while it lives (the start's scene builder, which builds nothing here).</summary>
        public sealed class SceneLog : IDisposable
        {
            private readonly Action<string> previous;
            public readonly List<string> Loaded = new List<string>();

            public SceneLog()
            {
                previous = Engine.SceneBuilder;
                Engine.SceneBuilder = Loaded.Add;
            }

            public void Dispose()
            {
                Engine.SceneBuilder = previous;
            }
        }

        /// <summary>The per-level refresher Startup makes (it drives the project's tweens).</summary>
        public static void Refresher()
        {
            new GameObject("Refresher", typeof(EarlyRefresh), typeof(LateRefresh));
        }

        #endregion

        #region Level objects

        /// <summary>A camera blocker along a straight horizontal line at the given height, keeping the view above it.</summary>
        public static Camera2D.SimpleCameraBlocker Floor(float y)
        {
            BezierPath2D path = Placed<BezierPath2D>("FloorBlocker", p =>
            {
                Transform t = p.transform;
                p.nodes = new List<BezierNode2D>
                {
                    new BezierNode2D(new Vector2(-100f, y), new Vector2(-101f, y), new Vector2(-99f, y), t),
                    new BezierNode2D(new Vector2(100f, y), new Vector2(99f, y), new Vector2(101f, y), t),
                };
            });
            return path.gameObject.AddComponent<Camera2D.SimpleCameraBlocker>();
        }

        /// <summary>A collider with a tag, standing for a body that touches level objects.</summary>
        public static Collider2D Body(string name, string tag)
        {
            GameObject go = new GameObject(name);
            go.tag = tag;
            return go.AddComponent<BoxCollider2D>();
        }

        /// <summary>Reports a trigger contact to every script of the object, as the physics engine does.</summary>
        public static void Contact(GameObject receiver, Collider2D other, bool enter)
        {
            string message = enter ? "OnTriggerEnter2D" : "OnTriggerExit2D";
            foreach (MonoBehaviour script in receiver.GetComponents<MonoBehaviour>())
            {
                for (Type t = script.GetType(); t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                {
                    MethodInfo method = t.GetMethod(message, AnyInstance | BindingFlags.DeclaredOnly, null, new[] { typeof(Collider2D) }, null);
                    if (method != null)
                    {
                        method.Invoke(script, new object[] { other });
                        break;
                    }
                }
            }
        }

        public static GameObject Child(GameObject parent, string name)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(parent.transform, false);
            return go;
        }

        /// <summary>A UI child of a prefab.</summary>
        public static T UiChild<T>(GameObject parent, string name) where T : Component
        {
            GameObject go = Engine.CreatePrefab(name, parent.transform);
            go.AddComponent<RectTransform>();
            return go.AddComponent<T>();
        }

        /// <summary>An asset of the given type with a name.</summary>
        public static T Named<T>(string name) where T : UnityEngine.Object
        {
            T asset = (T)Activator.CreateInstance(typeof(T), true);
            asset.name = name;
            return asset;
        }

        /// <summary>An asset whose serialized data (a private field) is set, as its data file would give it.</summary>
        public static T WithData<T>(T asset, string field, object value) where T : UnityEngine.Object
        {
            typeof(T).GetField(field, AnyInstance).SetValue(asset, value);
            return asset;
        }

        /// <summary>Sets a serialized (non-public) field, walking the base classes, as the scene's data gives it.</summary>
        public static void SetSerialized(object target, string field, object value)
        {
            for (Type t = target.GetType(); t != null; t = t.BaseType)
            {
                FieldInfo info = t.GetField(field, AnyInstance | BindingFlags.DeclaredOnly);
                if (info != null)
                {
                    info.SetValue(target, value);
                    return;
                }
            }
            throw new MissingFieldException(target.GetType().Name, field);
        }

        /// <summary>A level object whose fields are set before it wakes, as a scene gives them.</summary>
        public static T Placed<T>(string name, Action<T> setup, params Type[] others) where T : Component
        {
            GameObject go = new GameObject(name, others);
            go.SetActive(false);
            T component = go.AddComponent<T>();
            setup(component);
            go.SetActive(true);
            return component;
        }

        /// <summary>A follower of the target with no wobble, so its position is the follow rule alone.</summary>
        public static TargetFollower Follower(string name, Transform target, Vector3 position)
        {
            TargetFollower follower = new GameObject(name).AddComponent<TargetFollower>();
            follower.transform.position = position;
            follower.target = target;
            follower.wobbleStrength = Vector2.zero;
            return follower;
        }

        /// <summary>The owl with its animated "MainController" child and a renderer.</summary>
        public static Stryx Owl(out SpriteRenderer body)
        {
            GameObject owl = new GameObject("Stryx");
            GameObject controller = Child(owl, "MainController");
            controller.AddComponent<Animator>();
            body = controller.AddComponent<SpriteRenderer>();
            return owl.AddComponent<Stryx>();
        }

        /// <summary>Presses an action for one frame on the keyboard (-1) or a joystick, then releases it.</summary>
        public static void Tap(string action, int joystick, TestWorld world)
        {
            InputSource.Press(action, joystick);
            world.Run(1);
            InputSource.Release(action);
            world.Run(1);
        }

        #endregion
    }
}
