using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Steamworks;
using TelmeTra;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
    /// <summary>The achievements framework as the bootstrap makes it, and each achievement's rule.</summary>
    public class AchievementTests : IDisposable
    {
        /// <summary>
        /// Public and non-public together, so the reflection helpers below reach private static
        /// fields such as the rule caches and the nest counters.
        /// </summary>
        private const BindingFlags AnyStatic = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
        /// <summary>
        /// Used for the isUnlocked backing field and the private unregister method, neither of
        /// which the tests can reach otherwise.
        /// </summary>
        private const BindingFlags AnyInstance = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        /// <summary>
        /// Owns the frames the tests step with Run(n); it is disposed last in Dispose, after the
        /// achievements are detached.
        /// </summary>
        private readonly TestWorld world = new TestWorld();
        /// <summary>
        /// Records unlocks in the order the events fire; several assertions compare exact
        /// sequences, so the order is part of the checks.
        /// </summary>
        private readonly List<EAchievement> unlocked = new List<EAchievement>();

        /// <summary>
        /// Subscribing here, before any boot, means unlocks raised during the boot itself would
        /// also be recorded; this is what lets the first test assert that the Steam sync raised
        /// none.
        /// </summary>
        public AchievementTests()
        {
            BaseAchievement.onUnlocked += OnUnlocked;
            ClearRuleCaches();
        }

        #region Framework

        [Fact]
        public void BootstrapAchievementsSyncWithSteamAndUnlockThroughIt()
        {
            // Seeds Steam with LunarPlains before the game boots, so the boot's sync should mark
            // it unlocked.
            BootWithSteam(EAchievement.LunarPlains);

            Assert.IsType<LightFallAchievements>(Singletons.achievementsManager);
            List<BaseAchievement> all = Singletons.achievementsManager.GetAchievements();
            // The framework is expected to create 33 achievements, one per rule plus those
            // unlocked by a level's unlocker.
            Assert.Equal(33, all.Count);
            // The one Steam already holds is unlocked without an event; the others wait.
            Assert.Equal(new[] { EAchievement.LunarPlains }, all.Where(a => a.isUnlocked).Select(a => a.achievementType));
            Assert.Empty(unlocked);

            // The achievements with no rule of their own are unlocked by a level's unlocker.
            EAchievement[] byUnlocker = { EAchievement.StryxsNest, EAchievement.MyKindOfWitch, EAchievement.AMusicalTreasure, EAchievement.AncientTribes };
            // Each unlocker is activated twice, but the expected list names each achievement once:
            // a second activation of an unlocked achievement must raise no event.
            foreach (EAchievement achievement in byUnlocker)
            {
                AchievementUnlocker unlocker = world.Add<AchievementUnlocker>();
                unlocker.achievement = achievement;
                unlocker.Activate();
                unlocker.Activate();
            }
            // Compares sequences, so the unlock order must match the order the unlockers were
            // activated in.
            Assert.Equal(byUnlocker, unlocked);
            Assert.All(byUnlocker, a => Assert.True(OnSteam(a)));
            // The boot must also have logged no errors.
            Assert.Equal(new string[0], GameBoot.Errors);
        }

        [Fact]
        public void WithoutSteamNothingUnlocks()
        {
            // Steam is neither seeded nor given stats here, and LockAll runs before EngageMainUser
            // so no unlock left over from an earlier test survives.
            GameBoot.StartMenuStartup(world);
            LockAll();
            GameBoot.EngageMainUser();
            world.Run(2);

            Assert.Equal(33, Singletons.achievementsManager.GetAchievements().Count);
            AchievementUnlocker unlocker = world.Add<AchievementUnlocker>();
            unlocker.achievement = EAchievement.StryxsNest;
            unlocker.Activate();
            // An unlocker, an A1L01 end in Normal outside a speed run: each would count with Steam
            // running, and here none may unlock.
            Singletons.gameMode.SetGameMode(EDifficulty.Normal, true);
            EndLevel(ELevel.A1L01);

            Assert.Empty(unlocked);
            Assert.DoesNotContain(Singletons.achievementsManager.GetAchievements(), a => a.isUnlocked);
        }

        #endregion

        #region Rules

        [Fact]
        public void LevelEndsUnlockTheStoryAndSpeedRunAchievementsInTheirMode()
        {
            // With no argument, Steam is only enabled and nothing is seeded.
            BootWithSteam();

            // Speed runs: a level left with a collectible (A1L02's) is not at 100%; Hard is needed for the hardcore one.
            Singletons.gameMode.SetGameMode(EDifficulty.Normal, true, true);
            EndLevel(ELevel.A1L02);
            // The list must hold exactly one entry here: ending A1L02 in a speed run unlocks the
            // starting speed-run achievement and nothing else.
            Assert.Equal(new[] { EAchievement.ASpeedrunnerIsBorn }, unlocked);
            EndLevel(ELevel.A1L03);
            Assert.Contains(EAchievement.AmateurSpeedrunner, unlocked);
            // LunarPlains is the story achievement for A1L03, so it must not come from a speed
            // run.
            Assert.DoesNotContain(EAchievement.LunarPlains, unlocked);
            Singletons.gameMode.SetGameMode(EDifficulty.Hard, true, true);
            EndLevel(ELevel.A2L01_Sentinel);
            // Hard difficulty is what separates the hardcore speed-run achievement from the
            // others.
            Assert.Equal(EAchievement.HardcoreSpeedrunner, unlocked.Last());

            // The story: each act's last level, and only outside a speed run.
            Singletons.gameMode.SetGameMode(EDifficulty.Normal, false);
            // Clears the speed-run unlocks, so only story-mode results are checked below.
            unlocked.Clear();
            EndLevel(ELevel.A1L01);
            // A1L01 is not an act's last level, so ending it unlocks nothing.
            Assert.Empty(unlocked);
            ELevel[] levels = { ELevel.A1L03, ELevel.A2L03_Temple, ELevel.A3L04_Sylveon, ELevel.A4L04_CelestialPalace };
            foreach (ELevel level in levels)
            {
                EndLevel(level);
            }
            EAchievement[] story = { EAchievement.LunarPlains, EAchievement.MarshlandsOfSorrow, EAchievement.ViperasForest, EAchievement.UnknownDepths };
            // Intersect keeps the order of unlocked and drops anything else those level ends
            // unlocked, so this checks that the four story achievements came in act order.
            Assert.Equal(story, unlocked.Intersect(story));
            Assert.All(story, a => Assert.True(OnSteam(a)));
        }

        /// <summary>
        /// Each counter is checked when a level starts, not when it changes, so the test moves the
        /// counters first and then starts a level to trigger the checks.
        /// </summary>
        [Fact]
        public void BloxCounterThresholdsUnlockWhenALevelStarts()
        {
            BootWithSteam();
            LightFallStatsData.BloxStats counters = Singletons.saveGame.stats.GetBloxStats();
            // One action per counter, in the same order as the thresholds below, so index i pairs
            // a counter with its threshold.
            Action[] addOne =
            {
                counters.AddToAttackCount, counters.AddFreeControlSpawn, counters.AddWallJump, counters.AddShieldBlock,
                counters.AddToSnapCount, () => counters.TrackDestructibleInteraction(EInteractionTarget.Environment_Bush), counters.AddPlatformJump,
            };
            // Some constants are not int, hence the casts; the sequence must match the achievement
            // list below.
            int[] thresholds =
            {
                IAmTheBullyAch.NUM_ATTACKS, (int)ACautiousApproachAch.FREE_CONTROL_SPAWNS, (int)DizzyAch.NUM_WALL_JUMPS, ProtectMeAch.NUM_BLOCKS,
                TrustMeImAnEngineerAch.NUM_SNAPS, MyKindOfGardeningAch.NUM_DESTROYED, (int)TheShadowTricksterAch.NUM_PLATFORM_JUMPS,
            };
            // Pins the thresholds, so the loop below is checked against known counts; for example,
            // wall jumps are added 499 times.
            Assert.Equal(new[] { 100, 100, 500, 100, 75, 200, 1000 }, thresholds);
            for (int i = 0; i < addOne.Length; ++i)
            {
                // Runs threshold − 1 times, so each counter stops one short of its threshold.
                for (int n = 1; n < thresholds[i]; ++n)
                {
                    addOne[i]();
                }
            }

            // One short everywhere: starting a level must unlock none of the seven.
            StartLevel(ELevel.A1L01);
            Assert.Empty(unlocked);

            // One more each puts every counter exactly on its threshold, which is enough for all
            // seven to unlock at the next level start.
            foreach (Action add in addOne)
            {
                add();
            }
            StartLevel(ELevel.A1L02);
            EAchievement[] all =
            {
                EAchievement.IAmTheBully, EAchievement.ACautiousApproach, EAchievement.Dizzy, EAchievement.ProtectMe,
                EAchievement.TrustMeImAnEngineer, EAchievement.MyKindOfGardening, EAchievement.TheShadowTrickster,
            };
            // Compared sorted, since the order in which the level start checks the counters is not
            // what this test fixes.
            Assert.Equal(all.OrderBy(a => a), unlocked.OrderBy(a => a));
            Assert.All(all, a => Assert.True(OnSteam(a)));
        }

        [Fact]
        public void EveryStoryLevelMustBeDoneForTheMasteryAchievements()
        {
            BootWithSteam();
            LightFallStatsData stats = Singletons.saveGame.stats;
            // Every ELevel from A1L01 to LAST_STORY_LEVEL, inclusive; 14 levels are expected.
            ELevel[] levels = Enum.GetValues(typeof(ELevel)).Cast<ELevel>()
                .Where(l => l >= ELevel.A1L01 && l <= LightFallProgression.LAST_STORY_LEVEL).ToArray();
            Assert.Equal(14, levels.Length);

            // Every level but the last finished in the story on Hard, and without dying on one difficulty or the other.
            for (int i = 0; i < levels.Length - 1; ++i)
            {
                // The first record is written on Hard for every level but the last.
                stats.GetStatsForLevel(levels[i].ToString(), EDifficulty.Hard).CompleteLevel(1, true);
                // Even indices put the second record on Hard and odd ones on Normal, so the
                // deathless rule has to accept either difficulty.
                stats.GetStatsForLevel(levels[i].ToString(), i % 2 == 0 ? EDifficulty.Hard : EDifficulty.Normal).CompleteLevel(0, false);
            }
            // With the last level still unrecorded, a level start must unlock neither mastery
            // achievement.
            StartLevel(ELevel.A1L01);
            Assert.Empty(unlocked);

            // The last one on Hard with a death: the story mastery only.
            stats.GetStatsForLevel(levels[levels.Length - 1].ToString(), EDifficulty.Hard).CompleteLevel(2, true);
            // The rules are checked when a level starts, so a new level is loaded after each
            // record.
            StartLevel(ELevel.A1L02);
            Assert.Equal(new[] { EAchievement.MasterOfNumbra }, unlocked);

            // The last level's second record completes the set, so ImmortalGod follows
            // MasterOfNumbra, which stays the first entry.
            stats.GetStatsForLevel(levels[levels.Length - 1].ToString(), EDifficulty.Normal).CompleteLevel(0, false);
            StartLevel(ELevel.A1L03);
            Assert.Equal(new[] { EAchievement.MasterOfNumbra, EAchievement.ImmortalGod }, unlocked);
            Assert.True(OnSteam(EAchievement.ImmortalGod));
        }

        [Fact]
        public void BloxInteractionsUnlockTheirAchievements()
        {
            BootWithSteam();
            // Any object serves as the interacting source; the same one is used for both calls.
            object bat = new object();

            // A touch does not count against the bat; only the attack below unlocks.
            Blox.NotifyOfInteraction(bat, EInteractionTarget.Enemy_Bat, EInteractionMode.Touch);
            Assert.Empty(unlocked);
            Blox.NotifyOfInteraction(bat, EInteractionTarget.Enemy_Bat, EInteractionMode.Attack);
            Assert.Equal(new[] { EAchievement.BulliedNoMore }, unlocked);

            // Unlocking the Rotoblox tool raises its achievement at once, with no level event.
            Singletons.noxBlox.UnlockRotoblox();
            Assert.Equal(EAchievement.AMysteriousTool, unlocked.Last());

            // Crossing A1L03 without the boat: touching it spoils the run, a new run from the start counts.
            unlocked.Clear();
            StartLevel(ELevel.A1L03);
            Blox.NotifyOfInteraction(new object(), EInteractionTarget.Special_Boat, EInteractionMode.Touch);
            // Reaching the end of the level is checked as soon as the flag is set; the boat was
            // touched, so nothing unlocks.
            Singletons.levelManager.hasReachedTheEnd = true;
            Assert.DoesNotContain(EAchievement.WhoNeedsABoat, unlocked);
            // EndLevel loads A1L03 again before reaching its end, and that reload must forget the
            // earlier boat touch.
            EndLevel(ELevel.A1L03);
            Assert.Contains(EAchievement.WhoNeedsABoat, unlocked);
            Assert.True(OnSteam(EAchievement.WhoNeedsABoat));
        }

        [Fact]
        public void CollectiblesUnlockTheFirstAndTheAllAchievements()
        {
            BootWithSteam();
            // The story's collectibles in its order: lore 1, pick-up 2, lore 3..., the last lore 8 before the last pick-up 9.
            List<Collectible> collectibles = new List<Collectible>();
            // One collectible object per story entry, in the story's order, so list indices follow
            // the order the existing comment describes.
            foreach (StoryData.CollectibleData data in StoryData.GetAllCollectibles())
            {
                Collectible collectible = world.Add<Collectible>();
                collectible.id = data.id;
                collectibles.Add(collectible);
            }
            // Two frames, so the new collectibles can start before they are unlocked.
            world.Run(2);

            collectibles[0].Unlock();
            collectibles[1].Unlock();
            // The first two unlocks, one lore entry and one pick-up, give the two first-of-a-kind
            // achievements.
            Assert.Equal(new[] { EAchievement.ADistantMemory, EAchievement.ARescuedVillager }, unlocked);
            for (int i = 2; i < collectibles.Count; ++i)
            {
                collectibles[i].Unlock();
            }
            // The last pick-up must be recorded in the save slot as well.
            Assert.True(Singletons.saveGame.currentProgressionSlot.IsCollectibleUnlocked(9));
            // The full sequence checks that the two all-of-a-kind achievements come after the two
            // first-of-a-kind ones.
            Assert.Equal(new[] { EAchievement.ADistantMemory, EAchievement.ARescuedVillager, EAchievement.CoolStoryBro, EAchievement.Liberator }, unlocked);
            Assert.True(OnSteam(EAchievement.Liberator));
        }

        [Fact]
        public void ChallengesUnlockOnTheirEvents()
        {
            BootWithSteam();

            // Invokes the player's death delegate directly, as the game would raise it.
            Singletons.noxState.onDeath();
            Assert.Equal(new[] { EAchievement.WelcomeToNumbra }, unlocked);

            // One short of DIVINITIES.Length in the second argument must not unlock; the full
            // length in the next call does.
            RaiseStatic(typeof(DivinityGemsLock), "onTurnGemsIn", null, DivinityGemsLock.DIVINITIES.Length - 1);
            Assert.DoesNotContain(EAchievement.FiveTrialsInOne, unlocked);
            RaiseStatic(typeof(DivinityGemsLock), "onTurnGemsIn", null, DivinityGemsLock.DIVINITIES.Length);
            Assert.Contains(EAchievement.FiveTrialsInOne, unlocked);

            // A2L02 with a nest left, then with every nest destroyed.
            StartLevel(ELevel.A2L02_Hautes_Herbes);
            // Two nests with one destroyed; the counters are set by reflection, since no nest
            // objects exist here.
            SetNests(2, 1);
            Singletons.levelManager.hasReachedTheEnd = true;
            Assert.DoesNotContain(EAchievement.WaspRepellent, unlocked);
            // A fresh load of the level, with the counters then set to every nest destroyed.
            StartLevel(ELevel.A2L02_Hautes_Herbes);
            SetNests(2, 2);
            Singletons.levelManager.hasReachedTheEnd = true;
            Assert.Contains(EAchievement.WaspRepellent, unlocked);

            // A4L03 once seen by a drone, then unseen.
            InteractionsManager drone = world.Add<InteractionsManager>();
            drone.thisObjectType = EInteractionTarget.Enemy_Drone;
            drone.otherObjectType = InteractionsManager.EOtherObjectType.Nox;
            drone.interactionMode = EInteractionMode.Detect;
            StartLevel(ELevel.A4L03_Numbras_Core);
            // Activated after the level loads, so this run counts as one in which Nox was seen.
            drone.Activate();
            Singletons.levelManager.hasReachedTheEnd = true;
            Assert.DoesNotContain(EAchievement.HiddenInTheShadows, unlocked);
            // Reloads the level, so the new run has no detection and unlocks the achievement when
            // the end is reached.
            EndLevel(ELevel.A4L03_Numbras_Core);
            Assert.Contains(EAchievement.HiddenInTheShadows, unlocked);

            // A speed run whose ghost upload failed, then one whose ghost went up.
            Singletons.gameMode.SetGameMode(EDifficulty.Normal, true, true);
            // The second upload result fails here, which must block the expert achievement.
            Singletons.speedRunProgression.SetLastGhostUploadResult(LeaderboardManager.EResult.Success, LeaderboardManager.EResult.NoConnection);
            GameMode.FinishSpeedRunLevel(ELevel.A1L01, 100f, 0f);
            // Twelve frames, so whatever follows the finished speed-run level can run before the
            // check.
            world.Run(12);
            Assert.DoesNotContain(EAchievement.ExpertSpeedrunner, unlocked);
            Singletons.speedRunProgression.SetLastGhostUploadResult(LeaderboardManager.EResult.Success, LeaderboardManager.EResult.Success);
            GameMode.FinishSpeedRunLevel(ELevel.A1L01, 90f, 100f);
            world.Run(12);
            Assert.Contains(EAchievement.ExpertSpeedrunner, unlocked);

            // The global run's result is checked synchronously: the achievement is asserted with
            // no frames run.
            GameMode.FinishGlobalRun(1800f, 0f);
            Assert.Equal(EAchievement.MarathonSpeedrunner, unlocked.Last());
            // The exact sequence confirms each challenge unlocked once, in the order its event was
            // raised.
            Assert.Equal(new[] { EAchievement.WelcomeToNumbra, EAchievement.FiveTrialsInOne, EAchievement.WaspRepellent,
                EAchievement.HiddenInTheShadows, EAchievement.ExpertSpeedrunner, EAchievement.MarathonSpeedrunner }, unlocked);
            Assert.All(unlocked, a => Assert.True(OnSteam(a)));
        }

        #endregion

        /// <summary>
        /// Boots with the Steam stand-in running (holding the given achievements already), in a level scene with the
        /// player's objects, and engages the main user: Steam's stats arrive and the locked achievements listen.
        /// </summary>
        private void BootWithSteam(params EAchievement[] alreadyOnSteam)
        {
            SteamAPI.StandInEnabled = true;
            if (alreadyOnSteam.Length > 0)
            {
                // Steam is initialised and its stats are delivered through RunCallbacks before any
                // achievement is set on it.
                SteamAPI.Init();
                SteamUserStats.RequestCurrentStats();
                SteamAPI.RunCallbacks();
                foreach (EAchievement achievement in alreadyOnSteam)
                {
                    // Each achievement is set on Steam by its configured Steam id.
                    SteamUserStats.SetAchievement(AchievementsConfig.GetData(achievement).steamid);
                }
                // Storing, then running callbacks again, completes the store before the game
                // boots.
                SteamUserStats.StoreStats();
                SteamAPI.RunCallbacks();
            }
            GameBoot.StartMenuStartup(world);
            // Called after the menu startup and before the main user is engaged, so the sync that
            // follows sees every achievement locked.
            LockAll();
            // A level scene's bootstrap, and the player's objects (placeholders that run no scripts of their own).
            Singletons.startup.isMenuScene = false;
            Singletons.noxState = Engine.CreatePrefab("Nox").AddComponent<NoxState>();
            Singletons.noxController = Engine.CreatePrefab("NoxController").AddComponent<NoxCharacterController>();
            Singletons.noxBlox = Engine.CreatePrefab("NoxBlox").AddComponent<NoxBlox>();
            Singletons.noxBlox.blox = Engine.CreatePrefab("Blox").AddComponent<Blox>();
            GameBoot.EngageMainUser();
            // Six frames for Steam's stats and the save to be ready; the assertion fails the test
            // if they are not.
            world.Run(6);
            Assert.True(Singletons.saveGame.isReady);
        }

        /// <summary>
        /// Marks the level as loading and reports it loaded, with no scene load, so the level-start
        /// checks run synchronously.
        /// </summary>
        private void StartLevel(ELevel level)
        {
            Singletons.levelManager.levelLoading = level;
            Singletons.levelManager.LevelLoaded();
        }

        /// <summary>
        /// Loads the level first, which gives it a fresh run, then setting hasReachedTheEnd runs
        /// the end-of-level checks at once.
        /// </summary>
        private void EndLevel(ELevel level)
        {
            StartLevel(level);
            Singletons.levelManager.hasReachedTheEnd = true;
        }

        private static bool OnSteam(EAchievement achievement)
        {
            bool achieved;
            return SteamUserStats.GetAchievement(AchievementsConfig.GetData(achievement).steamid, out achieved) && achieved;
        }

        /// <summary>The achievements live for the whole process: each test starts with all of them locked.</summary>
        private static void LockAll()
        {
            // Enum values without an instance are skipped by the null check.
            foreach (EAchievement achievement in Enum.GetValues(typeof(EAchievement)))
            {
                BaseAchievement instance = BaseAchievement.Get(achievement);
                if (instance != null)
                {
                    // Sets isUnlocked to false through its backing field by reflection.
                    typeof(BaseAchievement).GetField("<isUnlocked>k__BackingField", AnyInstance).SetValue(instance, false);
                }
            }
        }

        /// <summary>The collectible rules keep the story's lists once built, the nests their counts.</summary>
        private static void ClearRuleCaches()
        {
            // Nulling the cached lists makes the rules rebuild them from the collectibles each
            // test creates.
            typeof(CoolStoryBroAch).GetField("s_AllLoreCollectibles", AnyStatic).SetValue(null, null);
            typeof(LiberatorAch).GetField("s_AllKamloopCollectibles", AnyStatic).SetValue(null, null);
            // Zero nests and zero destroyed, so no nest state carries into the next test.
            SetNests(0, 0);
        }

        private static void SetNests(int nests, int destroyed)
        {
            typeof(WaspNest).GetField("s_NumWaspNests", AnyStatic).SetValue(null, nests);
            typeof(WaspNest).GetField("s_NumWaspNestsDestroyed", AnyStatic).SetValue(null, destroyed);
        }

        /// <summary>Raises a static event as its class does (for sources that need a whole level scene).</summary>
        private static void RaiseStatic(Type type, string name, params object[] args)
        {
            // A static event's backing delegate is read by reflection; null means no subscribers,
            // so nothing is raised.
            Delegate handlers = (Delegate)type.GetField(name, AnyStatic).GetValue(null);
            if (handlers != null)
            {
                // DynamicInvoke calls every handler with the given arguments; an exception thrown
                // by a handler arrives wrapped in a TargetInvocationException.
                handlers.DynamicInvoke(args);
            }
        }

        private void OnUnlocked(BaseAchievement achievement)
        {
            // Only the type is kept, so tests compare EAchievement values.
            unlocked.Add(achievement.achievementType);
        }

        public void Dispose()
        {
            BaseAchievement.onUnlocked -= OnUnlocked;
            // The achievements outlive the test: they stop listening to the game's static events.
            MethodInfo unregister = typeof(BaseAchievement).GetMethod("UnregisterFromEvents_Internal", AnyInstance);
            foreach (EAchievement achievement in Enum.GetValues(typeof(EAchievement)))
            {
                BaseAchievement instance = BaseAchievement.Get(achievement);
                if (instance != null)
                {
                    unregister.Invoke(instance, null);
                }
            }
            // Caches are cleared again, so state from this test does not reach the next one even
            // if its constructor changes.
            ClearRuleCaches();
            world.Dispose();
        }
    }
}
