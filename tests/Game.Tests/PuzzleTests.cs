/*
 * Builds puzzle and traversal objects by hand inside a level that already holds the player, then
 * checks them through their static events, static done flags and the player's position and
 * control. Each object is added to an inactive GameObject, private fields are filled through
 * GameBoot.SetField, and only then is the object activated. Time moves in fixed Frame steps
 * through world.Run, and trigger entry is simulated with GameBoot.Contact on the player's cached
 * collider. Answer is the common way to use an InputTrigger: stand on it, hold the button, then
 * release it.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Rewired;
using TelmeTra.CharacterNavigation;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Game.Tests
{
    /// <summary>Puzzles, moving platforms and traversal, in a level with the player (see GameplayLevel in GameBoot.cs).</summary>
    public class PuzzleTests
    {
        /// <summary>
        /// Fixed step of 0.02 s, so frame counts turn into seconds here: 25 frames is 0.5 s, 100
        /// frames is 2 s, 150 frames is 3 s.
        /// </summary>
        private const float Frame = 0.02f;

        #region Puzzles

        [Fact]
        public void AWrongStatueSendsTheEnigmaBackToItsFirstStep()
        {
            // The world is disposed at the end of each test.
            using var world = new TestWorld();
            // A speedrun asks for the statues in their order, so the right answer is known.
            GameplayLevel.Enter(world, ELevel.A1L02, 0, true);
            // Statues are later passed to Answer, so each one acts as an InputTrigger.
            FirasEnigmaStatue[] statues = new FirasEnigmaStatue[3];
            for (int i = 0; i < statues.Length; i++)
            {
                GameObject statueGo = new GameObject("Statue" + i);
                statueGo.AddComponent<Animator>();
                statues[i] = statueGo.AddComponent<FirasEnigmaStatue>();
            }
            GameObject zone = new GameObject("RiddleZone");
            zone.AddComponent<CollisionProxy>();
            GameObject go = new GameObject("FirasEnigma");
            // Unity does not run Awake or OnEnable on a component of an inactive GameObject, so
            // the fields below are set before the enigma first runs.
            go.SetActive(false);
            FirasEnigma enigma = go.AddComponent<FirasEnigma>();
            GameBoot.SetField(enigma, "image", new GameObject("Glyph").AddComponent<Image>());
            GameBoot.SetField(enigma, "riddleZone", zone.GetComponent<CollisionProxy>());
            FirasEnigma.TextAndStatuePair[] pairs = new FirasEnigma.TextAndStatuePair[statues.Length];
            for (int i = 0; i < pairs.Length; i++)
            {
                pairs[i] = new FirasEnigma.TextAndStatuePair { voSequence = "Riddle" + i, statue = statues[i] };
            }
            GameBoot.SetField(enigma, "pairs", pairs);
            go.SetActive(true);
            // Two frames let start-up finish before the handlers below are attached.
            world.Run(2, Frame);
            List<string> events = new List<string>();
            // These events are static, so handlers attach to the type rather than to this
            // instance.
            FirasEnigma.onEnigmaStep += () => events.Add("step");
            FirasEnigma.onEnigmaFailed += () => events.Add("fail");
            FirasEnigma.onEnigmaCompleted += () => events.Add("done");

            // Expected trace: entering the zone gives the first step and statue 0 gives a second.
            // Statue 2 is out of order, so it gives a fail and then a step back at the first
            // riddle.
            GameBoot.Contact(zone, Singletons.noxController.cachedCollider);
            Answer(world, statues[0]);
            Answer(world, statues[2]);
            Assert.Equal(new[] { "step", "step", "fail", "step" }, events.ToArray());

            // Back at the first step: the second statue is wrong again, then the whole order solves it.
            events.Clear();
            // Statue 1 at the first step gives a fail plus a step. Statues 0, 1 and 2 then give
            // step, step and done.
            Answer(world, statues[1]);
            Answer(world, statues[0]);
            Answer(world, statues[1]);
            Answer(world, statues[2]);
            Assert.Equal(new[] { "fail", "step", "step", "step", "done" }, events.ToArray());
            Assert.True(FirasEnigma.wasDone);
        }

        [Fact]
        public void TheDivinityLockOpensOnceEveryDivinityIsTurnedIn()
        {
            using var world = new TestWorld();
            GameplayLevel.Enter(world, ELevel.A1L02, 0);
            // One altar for each enum value, so the test follows however many divinities exist.
            ELightFallDivinity[] divinities = (ELightFallDivinity[])Enum.GetValues(typeof(ELightFallDivinity));
            List<DivinityGemAltar> altars = new List<DivinityGemAltar>();
            foreach (ELightFallDivinity divinity in divinities)
            {
                GameObject altarGo = new GameObject("Altar" + divinity);
                altarGo.SetActive(false);
                altarGo.AddComponent<Animator>();
                DivinityGemAltar altar = altarGo.AddComponent<DivinityGemAltar>();
                altar.divinity = divinity;
                altarGo.SetActive(true);
                altars.Add(altar);
            }
            GameObject go = new GameObject("GemsLock");
            go.SetActive(false);
            DivinityGemsLock gemsLock = go.AddComponent<DivinityGemsLock>();
            // An empty gem array means the lock has no gem visuals to drive.
            gemsLock.gems = new DivinityGemsLock.GemData[0];
            gemsLock.centralDoorAnimator = go.AddComponent<Animator>();
            gemsLock.doorActor = go.AddComponent<Camera2D.Actor>();
            go.SetActive(true);
            world.Run(2, Frame);
            List<int> turnedIn = new List<int>();
            List<DivinityGemsLock> unlocked = new List<DivinityGemsLock>();
            // Records the count passed with each turn-in, which shows whether counts are per visit
            // or running totals.
            DivinityGemsLock.onTurnGemsIn += (l, count) => turnedIn.Add(count);
            DivinityGemsLock.onUnlocked += unlocked.Add;

            // A gem carried when the player dies goes back to its altar.
            Answer(world, altars[0]);
            Assert.True(altars[0].wasGemPickedUp);
            // Waits for the respawn for at most 300 frames (6 s), stopping once the player is
            // spawned and alive.
            Singletons.noxState.Kill();
            for (int i = 0; i < 300 && !(Singletons.noxState.isSpawned && !Singletons.noxState.isDead); i++)
            {
                world.Run(1, Frame);
            }
            // The carried gem was returned, so touching the lock next reports a count of 0.
            Assert.False(altars[0].wasGemPickedUp);
            GameBoot.Contact(go, Singletons.noxController.cachedCollider);
            Assert.Equal(new[] { 0 }, turnedIn.ToArray());

            // All but one turned in: the lock stays shut.
            for (int i = 0; i < altars.Count - 1; i++)
            {
                // Every altar but the last one is answered, which carries several gems into one
                // visit.
                Answer(world, altars[i]);
            }
            GameBoot.Contact(go, Singletons.noxController.cachedCollider);
            // The second visit reports all carried gems at once, here Count − 1.
            Assert.Equal(new[] { 0, altars.Count - 1 }, turnedIn.ToArray());
            Assert.True(altars[0].wasGemTurnedIn);
            Assert.False(DivinityGemsLock.wasDone);

            // The last divinity opens it; its targets are freed once the door has played.
            Answer(world, altars[altars.Count - 1]);
            GameBoot.Contact(go, Singletons.noxController.cachedCollider);
            // This visit reports 1, not the total, so each count covers only the gems handed in
            // during that visit.
            Assert.Equal(new[] { 0, altars.Count - 1, 1 }, turnedIn.ToArray());
            Assert.True(DivinityGemsLock.wasDone);
            // Control is taken away while the door plays, and onUnlocked has not fired yet.
            Assert.False(Singletons.noxController.CanControl());
            Assert.Empty(unlocked);
            // 110 frames (2.2 s) are enough for the door to finish and for the unlock to be
            // raised.
            world.Run(110, Frame);
            Assert.Equal(new[] { gemsLock }, unlocked.ToArray());
        }

        #endregion

        #region Moving platforms and traversal

        [Fact]
        public void APlatformFollowsItsBezierPathAndCarriesThePlayer()
        {
            using var world = new TestWorld();
            GameplayLevel.Enter(world, ELevel.A1L02, 0);
            NoxCharacterController nox = Singletons.noxController;

            // A path from (-10, 4) to (0, 8); the platform starts at its beginning.
            GameObject pathGo = new GameObject("Path");
            pathGo.SetActive(false);
            BezierPath2D path = pathGo.AddComponent<BezierPath2D>();
            // Two nodes, with their first points at (-10, 4) and (0, 8), match the path described
            // in the comment above.
            path.nodes = new List<BezierNode2D>
            {
                new BezierNode2D(new Vector2(-10f, 4f), new Vector2(-11f, 4f), new Vector2(-8f, 4f), pathGo.transform),
                new BezierNode2D(new Vector2(0f, 8f), new Vector2(-2f, 8f), new Vector2(1f, 8f), pathGo.transform),
            };
            pathGo.SetActive(true);

            GameObject platform = new GameObject("Platform");
            platform.SetActive(false);
            platform.transform.position = new Vector3(-10f, 4f, 0f);
            // A 4 by 1 box centred on the platform puts its top surface 0.5 above the platform's
            // position.
            platform.AddComponent<BoxCollider2D>().size = new Vector2(4f, 1f);
            platform.AddComponent<DynamicNavigationArea>().activateOnStart = true;
            platform.AddComponent<MovableNavigationArea>();
            MoveTransformOnBezier mover = platform.AddComponent<MoveTransformOnBezier>();
            mover.path = path;
            platform.SetActive(true);
            world.Run(5, Frame);

            // The player lands on it, then its animation runs the ratio from 0 to 1 over two seconds.
            nox.TeleportTo(new Vector2(-10f, 6f));
            // 40 frames (0.8 s) allow the drop from y 6 to settle. With the platform at y 4, the
            // player rests at 5.5, which is 1.5 above the platform's centre.
            world.Run(40, Frame);
            Assert.True(nox.IsTouchingGround());
            Assert.Equal(5.5f, nox.transform.position.y, 2);
            for (int i = 1; i <= 100; i++)
            {
                // The ratio is stepped by hand instead of by animation. Each frame, the platform
                // must sit at ratio × Length along the path, to three decimals, and 100 steps of
                // 0.02 s make up the two seconds.
                mover.ratio = i / 100f;
                world.Run(1, Frame);
                Vector2 expected = path.GetPositionAtLength(mover.ratio * path.Length);
                Assert.Equal(expected.x, platform.transform.position.x, 3);
                Assert.Equal(expected.y, platform.transform.position.y, 3);
            }
            // At ratio 1 the platform lands exactly on the last node.
            Assert.Equal(new Vector3(0f, 8f, 0f), platform.transform.position);
            world.Run(5, Frame);
            // The player was carried along: x went from -10 to 0 with the platform, and y keeps
            // the same 1.5 offset (8 + 1.5 = 9.5).
            Assert.True(nox.IsTouchingGround());
            Assert.Equal(0f, nox.transform.position.x, 1);
            Assert.Equal(9.5f, nox.transform.position.y, 1);
        }

        [Fact]
        public void AnActiveJumpPadLaunchesThePlayerOncePerCooldown()
        {
            using var world = new TestWorld();
            GameplayLevel.Enter(world, ELevel.A1L02, 0);
            NoxCharacterController nox = Singletons.noxController;
            GameObject go = new GameObject("JumpPad");
            go.SetActive(false);
            go.transform.position = new Vector3(-10f, 0f, 0f);
            JumpPad pad = go.AddComponent<JumpPad>();
            // A single force with no delay, so the launch comes on the first contact.
            pad.force = new[] { new JumpPad.DelayedForce { delay = 0f, force = 25f } };
            pad.cooldownTime = 3f;
            go.SetActive(true);
            world.Run(2, Frame);

            // Switched off, it does nothing.
            GameBoot.Contact(go, nox.cachedCollider);
            world.Run(2, Frame);
            Assert.True(nox.IsTouchingGround());

            pad.Activate();
            GameBoot.Contact(go, nox.cachedCollider);
            world.Run(2, Frame);
            Assert.False(nox.IsTouchingGround());
            // After two frames, a force of 25 should have given an upward speed above 20.
            Assert.True(nox.velocity.y > 20f);
            float apex = nox.transform.position.y;
            // Tracks the highest point for up to 300 frames, stopping on landing.
            for (int i = 0; i < 300 && !nox.IsTouchingGround(); i++)
            {
                world.Run(1, Frame);
                apex = Mathf.Max(apex, nox.transform.position.y);
            }
            Assert.True(apex > 8f);

            // Landed back on it within the cooldown: no second launch; after it, a launch again.
            GameBoot.Contact(go, nox.cachedCollider);
            world.Run(2, Frame);
            Assert.True(nox.IsTouchingGround());
            // 150 frames make 3 s, equal to cooldownTime, so the next contact is past the
            // cooldown.
            world.Run(150, Frame);
            GameBoot.Contact(go, nox.cachedCollider);
            world.Run(2, Frame);
            Assert.False(nox.IsTouchingGround());
        }

        [Fact]
        public void ARotatorOffCameraComesBackAtTheAngleItWouldHaveShown()
        {
            using var world = new TestWorld();
            GameplayLevel.Enter(world, ELevel.A1L02, 0);
            // One rotator always turns (no collider, so never skipped); the other, with two targets, is far off camera.
            Rotate shown = world.Add<Rotate>();
            shown.speed = 2f;
            GameObject go = new GameObject("Rotor");
            go.SetActive(false);
            // x = 300 puts this rotator far from the camera, and its BoxCollider2D supplies the
            // bounds that useBoundsSize reads.
            go.transform.position = new Vector3(300f, 0f, 0f);
            go.AddComponent<BoxCollider2D>();
            Rotate hidden = go.AddComponent<Rotate>();
            hidden.speed = 2f;
            hidden.useBoundsSize = true;
            hidden.toRotate = new[] { GameBoot.Child(go, "A").transform, GameBoot.Child(go, "B").transform };
            go.SetActive(true);
            world.Run(30, Frame);
            // After 30 frames (0.6 s) the hidden targets have not turned at all.
            Assert.Equal(0f, hidden.toRotate[1].rotation.eulerAngles.z);

            // Becoming visible catches the targets up, so the second target matches the reference
            // to three decimals.
            hidden.SetVisible(true);
            Assert.Equal(shown.transform.rotation.eulerAngles.z, hidden.toRotate[1].rotation.eulerAngles.z, 3);
        }

        [Fact]
        public void TheAnimusElevatorHoldsThePlayerUntilItsReleaseOrADeath()
        {
            using var world = new TestWorld();
            GameplayLevel.Enter(world, ELevel.A1L02, 0);
            NoxCharacterController nox = Singletons.noxController;
            GameObject lose = new GameObject("LoseControl");
            // The lose trigger sits where the player stands, so the contact is realistic.
            lose.transform.position = nox.transform.position;
            lose.AddComponent<BoxCollider2D>();
            GameObject restore = new GameObject("RestoreControl");
            restore.AddComponent<BoxCollider2D>();
            AnimusElevator elevator = world.Add<AnimusElevator>();
            elevator.loseControl = lose.AddComponent<CollisionProxy>();
            elevator.restoreControl = restore.AddComponent<CollisionProxy>();
            world.Run(2, Frame);

            GameBoot.Contact(lose, nox.cachedCollider);
            // Control is lost as soon as the player enters, with no frame run in between.
            Assert.False(nox.CanControl());
            GameBoot.Contact(restore, nox.cachedCollider);
            world.Run(5, Frame);
            Assert.True(nox.CanControl());

            // A death on the way gives control back too.
            GameBoot.Contact(lose, nox.cachedCollider);
            Singletons.noxState.Kill();
            // Same wait for respawn as above, capped at 300 frames.
            GameBoot.RunUntil(world, () => Singletons.noxState.isSpawned && !Singletons.noxState.isDead, 300, Frame);
            world.Run(5, Frame);
            // After the death and respawn, control is back without touching the restore trigger.
            Assert.True(nox.CanControl());
        }

        #endregion

        #region Helpers

        /// <summary>The player steps onto an input trigger and holds its button (RotoBlox) past the hold time.</summary>
        private static void Answer(TestWorld world, InputTrigger trigger)
        {
            GameBoot.Contact(trigger.gameObject, Singletons.noxController.cachedCollider);
            // Held for 25 frames (0.5 s), which must exceed the trigger's hold time; the 3 frames
            // after the release let the result settle.
            InputSource.Press("RotoBlox");
            world.Run(25, Frame);
            InputSource.ReleaseAll();
            world.Run(3, Frame);
        }

        #endregion
    }
}
