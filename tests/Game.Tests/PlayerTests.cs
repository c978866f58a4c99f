/*
 * Exercises the player in a booted gameplay level. Each test enters a level with
 * GameplayLevel.Enter on a fresh TestWorld, drives input through InputSource, and steps the world
 * a fixed number of frames of Frame seconds each. It then checks the controller, player state,
 * Blox, checkpoints, collectibles and save data through Singletons. Contacts are raised with
 * GameBoot.Contact instead of waiting on physics, and private members are reached through
 * reflection helpers. Timed expectations are written as frame counts, so they hold only for this
 * step size.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Rewired;
using TelmeTra.CharacterNavigation;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace Game.Tests
{
    /// <summary>The player character, the Blox and its unlocks, death and respawn, collectibles.</summary>
    public class PlayerTests
    {
        /// <summary>
        /// Time step in seconds passed to every world.Run here, so 50 frames are 1 s. In the death
        /// test, runs of 55, 50 and 70 frames end at 1.1 s, 2.1 s and 3.5 s.
        /// </summary>
        private const float Frame = 0.02f;

        #region Character control

        /// <summary>
        /// Entering A1L02 at checkpoint 0 puts the player on the ground at (-10, 1). One second of
        /// full MoveX reaches maxMovementSpeed, one more with Sprint reaches sprintMaxSpeed, and
        /// one second with no input brings the velocity back to zero.
        /// </summary>
        [Fact]
        public void CharacterRunsSprintsAndJumpsOnANavigationArea()
        {
            using var world = new TestWorld();
            GameplayLevel.Enter(world, ELevel.A1L02, 0);
            NoxCharacterController nox = Singletons.noxController;
            Assert.True(nox.IsTouchingGround());
            Assert.Equal(new Vector3(-10f, 1f, 0f), nox.transform.position);

            InputSource.Set("MoveX", 1f);
            world.Run(50, Frame);
            // The third argument compares to two decimal places, so the speed only has to settle
            // near the cap, not hit it exactly.
            Assert.Equal(nox.maxMovementSpeed, nox.velocity.x, 2);
            InputSource.Press("Sprint");
            world.Run(50, Frame);
            Assert.True(nox.isSprinting);
            Assert.Equal(nox.sprintMaxSpeed, nox.velocity.x, 2);
            InputSource.ReleaseAll();
            world.Run(50, Frame);
            Assert.False(nox.isSprinting);
            Assert.Equal(Vector2.zero, nox.velocity);

            // Held: the first burst launches at 13.5, the next ones follow every jumpBurstsDelay.
            InputSource.Press("Jump");
            // After a single held frame the first burst alone must put vertical speed between 12.5
            // and 13.5.
            world.Run(1, Frame);
            Assert.True(nox.isJumping);
            Assert.InRange(nox.velocity.y, 12.5f, 13.5f);
            world.Run(5, Frame);
            float beforeSecondBurst = nox.velocity.y;
            // The next burst is expected on the seventh held frame: vertical speed must exceed the
            // value read after the sixth frame by more than 6.
            world.Run(1, Frame);
            Assert.True(nox.velocity.y > beforeSecondBurst + 6f);
            // Jump is still held here, so Apex measures a jump that gets all its bursts. Apex
            // releases it on landing, and the player must be back at y = 1.
            float heldApex = Apex(world);
            Assert.False(nox.isJumping);
            Assert.True(nox.IsTouchingGround());
            Assert.Equal(1f, nox.transform.position.y, 2);
            // A few grounded frames before the next press, so the tapped jump starts from rest.
            world.Run(5, Frame);

            // Tapped: releasing cancels the remaining bursts, so the jump is lower.
            InputSource.Press("Jump");
            // Press and release both happen before any frame is stepped.
            InputSource.Release("Jump");
            float tappedApex = Apex(world);
            Assert.True(tappedApex > 1.5f);
            // Even the tapped jump must rise more than 0.5 above the start height of 1. The held
            // jump must peak more than 2 units above it.
            Assert.True(heldApex > tappedApex + 2f);
        }

        /// <summary>
        /// Blockers are tracked per source. Removing one of two must still leave the player at x =
        /// -10 while MoveX and Jump are held, because the player stays locked until every source
        /// has restored control.
        /// </summary>
        [Fact]
        public void ControlStaysLockedUntilEverySourceRestoresItAndReachXWalksWithoutInput()
        {
            using var world = new TestWorld();
            GameplayLevel.Enter(world, ELevel.A1L02, 0);
            NoxCharacterController nox = Singletons.noxController;

            nox.PreventControl(PreventNoxControlSource.Death);
            nox.PreventControl(PreventNoxControlSource.Interactible);
            InputSource.Set("MoveX", 1f);
            InputSource.Press("Jump");
            world.Run(30, Frame);
            Assert.False(nox.CanControl());
            Assert.False(nox.isJumping);
            // Three-decimal precision: the blocked player may not drift at all, even under held
            // input.
            Assert.Equal(-10f, nox.transform.position.x, 3);

            nox.RestoreControl(PreventNoxControlSource.Death);
            world.Run(30, Frame);
            Assert.Equal(-10f, nox.transform.position.x, 3);

            nox.RestoreControl(PreventNoxControlSource.Interactible);
            world.Run(30, Frame);
            Assert.True(nox.CanControl());
            // With the last blocker gone, the still-held MoveX must carry the player over a unit
            // right in 30 frames (0.6 s).
            Assert.True(nox.transform.position.x > -9f);

            // A forced walk takes control away, walks to the target and hands control back.
            InputSource.ReleaseAll();
            // A second with no input lets the player stop before the forced walk, so the velocity
            // read next comes from ReachX alone.
            world.Run(50, Frame);
            nox.ReachX(-15f);
            // Two frames in, ReachX has already taken control and is walking left toward -15.
            world.Run(2, Frame);
            Assert.False(nox.CanControl());
            Assert.True(nox.velocity.x < 0f);
            // Steps frames until control is back, up to the 200-frame cap passed in; the next
            // assert fails if the cap ran out first.
            GameBoot.RunUntil(world, nox.CanControl, 200, Frame);
            Assert.True(nox.CanControl());
            // The player walks left toward -15, so the range allows stopping up to 0.5 past the
            // target or 0.1 short of it.
            Assert.InRange(nox.transform.position.x, -15.5f, -14.9f);
        }

        /// <summary>
        /// With SetInvertSprint(true), MoveX alone runs at sprintMaxSpeed, and holding Sprint drops
        /// the player back to maxMovementSpeed. This is the reverse of the first test.
        /// </summary>
        [Fact]
        public void InvertedSprintRunsFastUntilSprintIsHeld()
        {
            using var world = new TestWorld();
            GameplayLevel.Enter(world, ELevel.A1L02, 0);
            NoxCharacterController nox = Singletons.noxController;
            Singletons.saveGame.settings.SetInvertSprint(true);

            InputSource.Set("MoveX", 1f);
            world.Run(40, Frame);
            Assert.True(nox.isSprinting);
            Assert.Equal(nox.sprintMaxSpeed, nox.velocity.x, 2);

            InputSource.Press("Sprint");
            world.Run(30, Frame);
            Assert.False(nox.isSprinting);
            Assert.Equal(nox.maxMovementSpeed, nox.velocity.x, 2);
        }

        [Fact]
        public void JumpInputBuffersForgiveAPressJustBeforeLandingOrJustAfterLeavingALedge()
        {
            using var world = new TestWorld();
            GameplayLevel.Enter(world, ELevel.A1L02, 0);
            NoxCharacterController nox = Singletons.noxController;

            // Late: walking off the ledge, a press within jumpInputBuffer still jumps; a later one does not.
            foreach (int framesAfterLeaving in new[] { 3, 12 })
            {
                // Starts one unit inside the ledge's right edge and one above its top, then 20
                // frames to land before walking off.
                nox.TeleportTo(new Vector2(GameplayLevel.LedgeRight - 1f, GameplayLevel.LedgeTop + 1f));
                world.Run(20, Frame);
                Assert.True(nox.IsTouchingGround());
                InputSource.Set("MoveX", 1f);
                // Walks right until the player leaves the ground, giving up after 50 frames. The
                // press then comes 3 or 12 frames into the fall.
                GameBoot.RunUntil(world, () => !nox.IsTouchingGround(), 50, Frame);
                world.Run(framesAfterLeaving, Frame);
                InputSource.Press("Jump");
                world.Run(1, Frame);
                InputSource.ReleaseAll();
                // Only the press 3 frames after leaving must jump. The one 12 frames late must
                // not.
                Assert.Equal(framesAfterLeaving == 3, nox.isJumping);
                // Each round waits until the player has landed with no jump in progress, so the
                // next teleport starts from a settled state.
                GameBoot.RunUntil(world, () => nox.IsTouchingGround() && !nox.isJumping, 300, Frame);
            }

            // Early: a press up to jumpInputBuffer before landing jumps on touchdown; an earlier one is dropped.
            foreach (int framesBeforeLanding in new[] { 4, 15 })
            {
                nox.TeleportTo(new Vector2(0f, 8f));
                int fall = 0;
                // First drop from (0, 8): counts the frames until touchdown, so the second,
                // identical drop can time the press against a known landing frame.
                for (; !nox.IsTouchingGround(); fall++)
                {
                    world.Run(1, Frame);
                }
                nox.TeleportTo(new Vector2(0f, 8f));
                // With a fall of, say, 30 frames, the press comes on frame 26 for the 4-frame case
                // and on frame 15 for the 15-frame case.
                world.Run(fall - framesBeforeLanding, Frame);
                InputSource.Press("Jump");
                world.Run(1, Frame);
                InputSource.ReleaseAll();
                // Two frames past the expected touchdown, a buffered press has turned into a
                // rising jump.
                world.Run(framesBeforeLanding + 2, Frame);
                Assert.Equal(framesBeforeLanding == 4, nox.isJumping && nox.velocity.y > 0f);
                GameBoot.RunUntil(world, () => nox.IsTouchingGround() && !nox.isJumping, 300, Frame);
            }
        }

        [Fact]
        public void WallGrabHangsThenSlidesAndAWallJumpPushesAwayFromTheWall()
        {
            using var world = new TestWorld();
            GameplayLevel.Enter(world, ELevel.A1L02, 0);
            NoxCharacterController nox = Singletons.noxController;
            // Three units left of GameplayLevel.FloorRight. The jump right from here must end in a
            // wall grab above y = 2.
            nox.TeleportTo(new Vector2(GameplayLevel.FloorRight - 3f, 1f));
            world.Run(5, Frame);

            InputSource.Set("MoveX", 1f);
            InputSource.Press("Jump");
            world.Run(1, Frame);
            InputSource.Release("Jump");
            // Holding MoveX toward the wall while airborne is what leads to the grab; gives up
            // after 200 frames.
            GameBoot.RunUntil(world, () => nox.isGrabbingWall, 200, Frame);
            Assert.True(nox.isGrabbingWall);
            Assert.True(nox.IsTouchingWall());
            float grabY = nox.transform.position.y;
            Assert.True(grabY > 2f);

            // Stuck for wallStickTime, then sliding down along the wall's curves.
            world.Run(10, Frame);
            // For 10 frames (0.2 s) the height must not change even to three decimals.
            Assert.Equal(grabY, nox.transform.position.y, 3);
            // Thirty frames later the player still counts as grabbing, but is now moving down.
            world.Run(30, Frame);
            Assert.True(nox.isGrabbingWall);
            Assert.True(nox.velocity.y < 0f);
            Assert.True(nox.transform.position.y < grabY);

            InputSource.Press("Jump");
            world.Run(1, Frame);
            InputSource.ReleaseAll();
            Assert.True(nox.isJumping);
            Assert.True(nox.isWallJump);
            Assert.False(nox.isGrabbingWall);
            world.Run(3, Frame);
            // Three frames after the wall jump the player moves left, away from the wall, and up.
            // It is already at least 0.6 left of FloorRight.
            Assert.True(nox.velocity.x < 0f);
            Assert.True(nox.velocity.y > 0f);
            Assert.True(nox.transform.position.x < GameplayLevel.FloorRight - 0.6f);
        }

        #endregion

        #region Blox

        /// <summary>
        /// The setup callback writes story progress at A1L02 checkpoint 3. With that progress, some
        /// Blox feature and socket rotation are already unlocked when the level starts.
        /// </summary>
        [Fact]
        public void BloxAbilitiesFollowStoryProgressAndUnlockersCompleteThem()
        {
            using var world = new TestWorld();
            GameplayLevel.Enter(world, ELevel.A1L02, 3, false, () =>
            {
                Singletons.saveGame.currentProgressionSlot.StartLevel(ELevel.A1L02, EDifficulty.Normal);
                Singletons.saveGame.currentProgressionSlot.SetCheckpoint(ELevel.A1L02, 3, 0f);
            });
            NoxBlox noxBlox = Singletons.noxBlox;
            // Subscribes only after Enter, so unlocks granted by the saved progress are not
            // recorded.
            List<string> unlocked = RecordUnlocks();
            Assert.True(noxBlox.IsAnyBloxFeatureUnlocked());
            Assert.True(noxBlox.HasUnlockedSocketRotation());

            // The platform answers its input: spawned under the player in mid-air.
            Blox blox = noxBlox.blox;
            Assert.Equal(BloxControlMode.Nothing, blox.controlMode);
            InputSource.Press("Jump");
            // Ten frames of held Jump put the player in mid-air before SpawnBlox is pressed for
            // one frame.
            world.Run(10, Frame);
            InputSource.ReleaseAll();
            InputSource.Press("SpawnBlox");
            world.Run(1, Frame);
            InputSource.ReleaseAll();
            Assert.Equal(BloxControlMode.Platform, blox.controlMode);

            // Level scripts unlock the rest; what progress already gave is not raised again.
            foreach (BloxUnlocker.UnlockType type in Enum.GetValues(typeof(BloxUnlocker.UnlockType)))
            {
                BloxUnlocker unlocker = world.Add<BloxUnlocker>();
                unlocker.unlock = type;
                unlocker.Activate();
            }
            // Only Rotoblox and WallJump are raised as new, each followed by onSomethingUnlocked,
            // and onFullBloxUnlock comes last. Types already granted by progress raise nothing.
            Assert.Equal(new[] { "Rotoblox", "something", "WallJump", "something", "full" }, unlocked.ToArray());
            Assert.True(noxBlox.HasUnlockedSocketRotation());
        }

        /// <summary>
        /// With the speedrun flag set, every Blox ability is held from the start. Calling all five
        /// Unlock methods raises none of the seven recorded events.
        /// </summary>
        [Fact]
        public void ASpeedrunStartsWithEveryBloxAbility()
        {
            using var world = new TestWorld();
            GameplayLevel.Enter(world, ELevel.A1L01, 0, true);
            List<string> unlocked = RecordUnlocks();

            Singletons.noxBlox.UnlockPlatform();
            Singletons.noxBlox.UnlockFreeMove();
            Singletons.noxBlox.UnlockRotoblox();
            Singletons.noxBlox.UnlockSocketRotation();
            Singletons.noxBlox.UnlockWallJump();
            Assert.Empty(unlocked);
            Assert.True(Singletons.noxBlox.HasUnlockedSocketRotation());
        }

        [Fact]
        public void BloxInteractionsAreRaisedAndCountedInTheStats()
        {
            using var world = new TestWorld();
            GameplayLevel.Enter(world, ELevel.A1L02, 0);
            // The stats live in the save data, so baselines are read first and the asserts below
            // check increments only.
            LightFallStatsData.BloxStats stats = Singletons.saveGame.stats.GetBloxStats();
            ulong interactions = stats.GetNumInteractions(), attacks = stats.GetNumTotalAttacks(), blocks = stats.GetNumShieldBlocks();
            List<Blox.Interaction> raised = new List<Blox.Interaction>();
            Blox.onInteraction += raised.Add;
            // Any object can be the target; only its identity is compared.
            object bat = new object();

            // Of these four calls, only the two with both a non-null target and a target type
            // other than None are raised and counted. That gives one attack and one block.
            Blox.NotifyOfInteraction(bat, EInteractionTarget.Enemy_Bat, EInteractionMode.Attack);
            Blox.NotifyOfInteraction(bat, EInteractionTarget.Enemy_Bat, EInteractionMode.Block);
            Blox.NotifyOfInteraction(bat, EInteractionTarget.None, EInteractionMode.Attack);
            Blox.NotifyOfInteraction(null, EInteractionTarget.Enemy_Bat, EInteractionMode.Attack);

            Assert.Equal(2, raised.Count);
            // Raised interactions carry the player's own blox, not one passed by the caller.
            Assert.Same(Singletons.noxBlox.blox, raised[0].blox);
            Assert.Same(bat, raised[0].target);
            Assert.Equal(EInteractionMode.Block, raised[1].interaction);
            Assert.Equal(interactions + 2, stats.GetNumInteractions());
            Assert.Equal(attacks + 1, stats.GetNumTotalAttacks());
            Assert.Equal(blocks + 1, stats.GetNumShieldBlocks());

            // A bat the blox touches raises it too, and again when the blox left it and comes back on another layer.
            GameObject go = new GameObject("Bat");
            // Unity defers Awake and OnEnable on an inactive object, so the component's fields are
            // set before it starts.
            go.SetActive(false);
            AnimateOnBloxContact contact = go.AddComponent<AnimateOnBloxContact>();
            contact.collisionTags = new[] { "Blox" };
            contact.disableOnContact = false;
            contact.objectType = EInteractionTarget.Enemy_Bat;
            contact.bloxInteractionMode = EInteractionMode.Attack;
            go.SetActive(true);
            world.Run(2, Frame);
            // Two frames let the component start; clearing afterwards keeps only the
            // contact-driven interactions.
            raised.Clear();
            GameObject spin = new GameObject("SpinInstance");
            // The tag matches collisionTags, so the contact below is treated as the blox.
            spin.tag = "Blox";
            Collider2D blox = spin.AddComponent<BoxCollider2D>();
            GameBoot.Contact(go, blox);
            world.Run(1, Frame);
            // OnTriggerExit2D is not public and is declared on AnimateOnContact. It is invoked
            // through reflection with GameBoot.AnyInstance to simulate the blox leaving.
            typeof(AnimateOnContact).GetMethod("OnTriggerExit2D", GameBoot.AnyInstance).Invoke(contact, new object[] { blox });
            // The player's blox moves one layer up before the second contact.
            Singletons.noxBlox.blox.gameObject.layer += 1;
            GameBoot.Contact(go, blox);
            world.Run(1, Frame);
            // Both contacts, before and after the exit, must each raise one interaction.
            Assert.Equal(2, raised.Count);
        }

        private static List<string> RecordUnlocks()
        {
            // Subscribes to seven static NoxBlox events and returns a list filled in firing order.
            // Only events raised after this call are recorded.
            List<string> unlocked = new List<string>();
            NoxBlox.onUnlockedPlatform += () => unlocked.Add("Platform");
            NoxBlox.onUnlockedFreeMove += () => unlocked.Add("FreeMove");
            NoxBlox.onUnlockedRotoblox += () => unlocked.Add("Rotoblox");
            NoxBlox.onUnlockedWallJump += () => unlocked.Add("WallJump");
            NoxBlox.onUnlockedSocketRotation += () => unlocked.Add("SocketRotation");
            NoxBlox.onSomethingUnlocked += () => unlocked.Add("something");
            NoxBlox.onFullBloxUnlock += () => unlocked.Add("full");
            return unlocked;
        }

        #endregion

        #region Death, checkpoints and respawn

        [Fact]
        public void DeathFadesThenRespawnsAtTheActiveCheckpointWithTheLevelReset()
        {
            using var world = new TestWorld();
            GameplayLevel level = GameplayLevel.Enter(world, ELevel.A1L02, 0);
            NoxState nox = Singletons.noxState;
            GameMode mode = Singletons.gameMode;
            // A rock that should return to its start position when the player dies.
            GameObject rock = new GameObject("FallingRock");
            rock.AddComponent<BoxCollider2D>();
            rock.AddComponent<ResetOnPlayerDeath>();
            world.Run(1, Frame);
            // Moved only after a frame has run, so the position the reset restores is the origin
            // the rock had then.
            rock.transform.position = new Vector3(3f, -8f, 0f);

            // The player reaches the next checkpoint: it becomes the respawn point and the progress is saved.
            Checkpoint second = level.checkpoints[1];
            // Touching checkpoint 1 makes it the respawn point.
            GameBoot.Contact(second.gameObject, Singletons.noxController.cachedCollider);
            world.Run(2, Frame);
            Assert.True(nox.IsActiveCheckpoint(second));
            ELevel savedLevel;
            EDifficulty savedDifficulty;
            int savedCheckpoint;
            float savedTime;
            StoryProgressionData slot = Singletons.saveGame.currentProgressionSlot;
            slot.SetCheckpoint(ELevel.A1L02, 7, 0f);
            // Overwrites the slot's checkpoint with 7 and reloads from storage. Reading back
            // checkpoint 1 proves the touch itself saved progress.
            Singletons.saveGame.progression.Load();
            world.Run(2, Frame);
            Singletons.saveGame.currentProgressionSlot.GetProgression(out savedLevel, out savedDifficulty, out savedCheckpoint, out savedTime);
            Assert.Equal(ELevel.A1L02, savedLevel);
            Assert.Equal(1, savedCheckpoint);

            List<string> events = new List<string>();
            nox.onDeath += () => events.Add("death");
            nox.onDeathTeleport += () => events.Add("teleport");
            nox.onSpawn += () => events.Add("spawn");
            nox.onRespawn += () => events.Add("respawn");
            int deaths = mode.deathCount;
            Assert.True(mode.IsTimerRunning());

            nox.Kill();
            // The second Kill is ignored while dead: there is a single death event and the count
            // grows by one.
            nox.Kill();
            Assert.Equal(new[] { "death" }, events.ToArray());
            Assert.True(nox.isDead);
            Assert.Equal(deaths + 1, mode.deathCount);
            Assert.False(mode.IsTimerRunning());
            Assert.False(Singletons.noxController.CanControl());

            // 1 s: fade to black; 2 s: moved to the checkpoint behind the black screen; 3.35 s: back.
            world.Run(55, Frame);
            Assert.True(Singletons.blackFade.isFading);
            world.Run(50, Frame);
            Assert.Equal(new[] { "death", "teleport" }, events.ToArray());
            // The rock is back at the origin by the teleport, behind the black screen.
            Assert.Equal(Vector3.zero, rock.transform.position);
            world.Run(70, Frame);
            Assert.Equal(new[] { "death", "teleport", "spawn", "respawn" }, events.ToArray());
            Assert.False(nox.isDead);
            Assert.True(mode.IsTimerRunning());
            Assert.True(Singletons.noxController.CanControl());
            // The respawn point is checked on x to three decimals.
            Assert.Equal(second.respawnPosition.x, Singletons.noxController.transform.position.x, 3);
        }

        [Fact]
        public void DelayDeathHoldsOffDeathAndDeathZonesKillOnContact()
        {
            using var world = new TestWorld();
            GameplayLevel.Enter(world, ELevel.A1L02, 0);
            NoxState nox = Singletons.noxState;
            NoxCharacterController controller = Singletons.noxController;

            DelayDeath delay = world.Add<DelayDeath>();
            // Active from the start; one frame lets it take effect before the kill.
            delay.startActive = true;
            world.Run(1, Frame);
            nox.Kill();
            // Ten frames later the kill is still held off, but control is already gone.
            world.Run(10, Frame);
            Assert.False(nox.isDead);
            Assert.False(controller.CanControl());
            // A delayer that starts inactive leaves the one that is on holding.
            world.Add<DelayDeath>();
            world.Run(1, Frame);
            Assert.False(nox.isDead);
            delay.MakeInactivate();
            // MakeInactivate releases the held death at once, with no frame stepped.
            Assert.True(nox.isDead);
            // Each case waits for the respawn, up to 300 frames, so the next kill starts from a
            // living player.
            GameBoot.RunUntil(world, () => nox.isSpawned && !nox.isDead, 300, Frame);
            Assert.True(controller.CanControl());

            // A navigation area tagged DeathZone kills the player who runs into it.
            GameObject spikes = new GameObject("Spikes");
            spikes.tag = "DeathZone";
            spikes.transform.position = new Vector3(-5f, 0f, 0f);
            spikes.AddComponent<BoxCollider2D>().size = new Vector2(1f, 1f);
            // A 1×1 navigation area at x = -5, tagged DeathZone, in the path of a player running
            // right from -10.
            spikes.AddComponent<DynamicNavigationArea>().activateOnStart = true;
            world.Run(2, Frame);
            InputSource.Set("MoveX", 1f);
            GameBoot.RunUntil(world, () => nox.isDead, 100, Frame);
            InputSource.ReleaseAll();
            Assert.True(nox.isDead);
            // The player must die between x = -7 and -5, before passing the spikes.
            Assert.InRange(controller.transform.position.x, -7f, -5f);
            GameBoot.RunUntil(world, () => !nox.isDead, 300, Frame);

            // So does a DeathZone's trigger.
            GameObject pit = new GameObject("Pit");
            pit.AddComponent<DeathZone>();
            // The DeathZone component kills on contact with no frame stepped.
            GameBoot.Contact(pit, controller.cachedCollider);
            Assert.True(nox.isDead);
            GameBoot.RunUntil(world, () => !nox.isDead, 300, Frame);

            // Past the level end nothing kills.
            Singletons.levelManager.hasReachedTheEnd = true;
            nox.Kill();
            Assert.False(nox.isDead);
        }

        [Fact]
        public void CheckpointsOnlyMoveTheRespawnPointForwardUnlessOneMayBeReactivated()
        {
            using var world = new TestWorld();
            GameplayLevel level = GameplayLevel.Enter(world, ELevel.A1L02, 0);
            NoxState nox = Singletons.noxState;
            Checkpoint first = level.checkpoints[0], second = level.checkpoints[1], third = level.checkpoints[2];

            // Activating the third checkpoint first means the earlier second one cannot take over.
            third.TriggerActivationIfAppropriate();
            Assert.True(nox.IsActiveCheckpoint(third));
            second.TriggerActivationIfAppropriate();
            Assert.True(nox.IsActiveCheckpoint(third));

            // With canReactivate set, the first checkpoint takes over despite lying behind the
            // active one, and is marked wasReactivated.
            first.canReactivate = true;
            first.TriggerActivationIfAppropriate();
            Assert.True(nox.IsActiveCheckpoint(first));
            Assert.True(first.wasReactivated);
            // After a reactivation, a checkpoint further along than it takes over again.
            second.TriggerActivationIfAppropriate();
            Assert.True(nox.IsActiveCheckpoint(second));
        }

        #endregion

        #region Collectibles

        [Fact]
        public void ACarriedCollectibleIsLostOnDeathAndUnlockedAtTheNextCheckpoint()
        {
            using var world = new TestWorld();
            // Lore 1 of the story, in this level.
            GameplayLevel level = GameplayLevel.Enter(world, ELevel.A1L02, 0);
            // A collectible with id 1, placed two units right of the spawn point.
            Collectible orb = AddCollectible(world, 1, new Vector3(-6f, 1f, 0f));
            List<int> unlocked = new List<int>();
            Collectible.onUnlocked += c => unlocked.Add(c.id);

            // Touched, a life orb is picked up and carried, following the player.
            GameBoot.Contact(orb.gameObject, Singletons.noxController.cachedCollider);
            world.Run(5, Frame);
            Assert.True(orb.isPickedUp);
            Assert.True(Singletons.saveGame.IsCarryingCollectibles());
            // Reads the private pickedUpInstance field: the carried copy that follows the player.
            TargetFollower carried = GameBoot.GetField<TargetFollower>(orb, "pickedUpInstance");
            Assert.True(carried.isFollowing);
            Assert.Same(Singletons.noxController.transform, carried.target);

            // Dying drops it back in place, not unlocked.
            Singletons.noxState.Kill();
            // Waits up to 300 frames for the respawn; the dropped orb is checked afterwards.
            GameBoot.RunUntil(world, () => Singletons.noxState.isSpawned && !Singletons.noxState.isDead, 300, Frame);
            Assert.False(orb.isPickedUp);
            Assert.False(orb.isUnlocked);
            Assert.False(carried.isFollowing);
            Assert.False(Singletons.saveGame.IsCarryingCollectibles());
            Assert.False(Singletons.saveGame.currentProgressionSlot.IsCollectibleUnlocked(1));
            Assert.Empty(unlocked);

            // Picked up again and carried to a checkpoint, it is turned in: unlocked and saved.
            GameBoot.Contact(orb.gameObject, Singletons.noxController.cachedCollider);
            world.Run(2, Frame);
            Assert.True(orb.isPickedUp);
            // Touching checkpoint 1 while carrying turns the orb in.
            GameBoot.Contact(level.checkpoints[1].gameObject, Singletons.noxController.cachedCollider);
            world.Run(2, Frame);
            Assert.Equal(new[] { 1 }, unlocked.ToArray());
            Assert.True(orb.isUnlocked);
            Assert.False(Singletons.saveGame.IsCarryingCollectibles());
            Singletons.saveGame.currentProgressionSlot.LockCollectible(1);
            // Locks id 1 in memory and reloads from storage. Finding it unlocked again proves the
            // turn-in was saved.
            Singletons.saveGame.progression.Load();
            world.Run(2, Frame);
            Assert.True(Singletons.saveGame.currentProgressionSlot.IsCollectibleUnlocked(1));
        }

        [Fact]
        public void AKamloopUnlocksAtOnceAndAnUnlockedCollectibleStartsUnlocked()
        {
            using var world = new TestWorld();
            // The story's pick-up 2 and lore 3, in this level.
            GameplayLevel.Enter(world, ELevel.A1L02, 0);
            // Unlocking id 3 before it is placed makes it start unlocked.
            Singletons.saveGame.currentProgressionSlot.UnlockCollectible(3);

            Collectible kamloop = AddCollectible(world, 2, new Vector3(-6f, 1f, 0f));
            Collectible known = AddCollectible(world, 3, new Vector3(-4f, 1f, 0f));
            Assert.True(known.isUnlocked);
            Assert.False(kamloop.isUnlocked);

            // Contact unlocks id 2 at once, without a frame, and nothing is left carried.
            GameBoot.Contact(kamloop.gameObject, Singletons.noxController.cachedCollider);
            Assert.True(kamloop.isUnlocked);
            Assert.False(Singletons.saveGame.IsCarryingCollectibles());
            Singletons.saveGame.currentProgressionSlot.LockCollectible(2);
            // Same reload check as for turned-in orbs: the unlock must already be in storage.
            Singletons.saveGame.progression.Load();
            world.Run(2, Frame);
            Assert.True(Singletons.saveGame.currentProgressionSlot.IsCollectibleUnlocked(2));
        }

        /// <summary>A collectible placed in the level: its animator on the root and the orb it shows.</summary>
        private static Collectible AddCollectible(TestWorld world, int id, Vector3 position)
        {
            GameObject go = new GameObject("Collectible" + id);
            // Unity defers Awake and OnEnable until activation, so the Collectible starts with its
            // id and orb already set.
            go.SetActive(false);
            go.transform.position = position;
            go.AddComponent<Animator>();
            Collectible collectible = go.AddComponent<Collectible>();
            collectible.id = id;
            GameObject orb = new GameObject("Orb");
            // Parented without keeping world position, so the orb sits at the collectible's
            // origin.
            orb.transform.SetParent(go.transform, false);
            collectible.orb = orb.transform;
            go.SetActive(true);
            // Two frames let the collectible start and read its unlocked state before the test
            // checks it.
            world.Run(2, Frame);
            return collectible;
        }

        #endregion

        #region Helpers

        /// <summary>Runs until the player lands again; returns the highest point reached.</summary>
        private static float Apex(TestWorld world)
        {
            NoxCharacterController nox = Singletons.noxController;
            // Starts from the current height, so a jump that never rises returns its start height.
            float apex = nox.transform.position.y;
            do
            {
                world.Run(1, Frame);
                apex = Mathf.Max(apex, nox.transform.position.y);
            }
            while (apex < 400f && (nox.isJumping || !nox.IsTouchingGround()));
            // Releases all input, so a held Jump does not carry into the caller's next step.
            InputSource.ReleaseAll();
            return apex;
        }

        #endregion
    }
}
