using System;
using System.Collections.Generic;
using System.Reflection;
using Rewired;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
    /// <summary>Enemies and bosses, in a level with the player (see GameplayLevel in GameBoot.cs).</summary>
    public class EnemyTests
    {
        private const float Frame = 0.02f;
        private const BindingFlags AnyInstance = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        #region Enemies

        [Fact]
        public void RhinoPatrolsThenChargesAndFiresWhenThePlayerEntersItsPen()
        {
            using var world = new TestWorld();
            GameplayLevel.Enter(world, ELevel.A1L02, 0);
            Transform left = new GameObject("Left").transform;
            left.position = new Vector3(2f, 1f, 0f);
            Transform right = new GameObject("Right").transform;
            right.position = new Vector3(12f, 1f, 0f);
            // No animator: each animated state hands on at once, so the machine runs on its timers alone.
            GameObject go = new GameObject("Rhino");
            go.SetActive(false);
            go.transform.position = new Vector3(4f, 1f, 0f);
            go.AddComponent<BoxCollider2D>().size = new Vector2(2f, 2f);
            Rhino rhino = go.AddComponent<Rhino>();
            GameBoot.SetField(rhino, "leftPatrolPoint", left);
            GameBoot.SetField(rhino, "rightPatrolPoint", right);
            GameObject shot = new GameObject("Projectile");
            shot.transform.SetParent(go.transform, false);
            shot.SetActive(false);
            ReusableProjectile horn = shot.AddComponent<ReusableProjectile>();
            GameBoot.SetField(rhino, "projectiles", new[] { horn });
            GameBoot.SetField(rhino, "aggroCooldown", 10f);
            go.SetActive(true);
            FlockOfBirds flock = world.Add<FlockOfBirds>();
            flock.transform.position = new Vector3(3f, 6f, 0f);
            world.Run(1, Frame);
            List<Rhino.RhinoState> states = RecordStates(rhino);

            // Idle for idleTime, then it walks to the far patrol point and idles again.
            world.Run(90, Frame);
            Assert.Empty(states);
            world.Run(15, Frame);
            Assert.Equal(new[] { Rhino.RhinoState.Patrolling }, states.ToArray());
            world.Run(100, Frame);
            Assert.Equal(new[] { Rhino.RhinoState.Patrolling, Rhino.RhinoState.Idle }, states.ToArray());
            Assert.InRange(rhino.transform.position.x, 11f, 12f);
            Assert.False(horn.IsActive());

            // The player steps into the pen: anticipation, a charge along the pen to its edge, then the volley.
            states.Clear();
            Singletons.noxController.TeleportTo(new Vector2(6f, 1f));
            world.Run(60, Frame);
            Assert.Equal(new[] { Rhino.RhinoState.Anticipating, Rhino.RhinoState.Charging, Rhino.RhinoState.Firing, Rhino.RhinoState.Idle }, states.ToArray());
            Assert.InRange(rhino.transform.position.x, 2f, 3f);
            Assert.True(horn.IsActive());

            // The aggro cooldown keeps it from charging again while the player stays in the pen...
            states.Clear();
            world.Run(50, Frame);
            Assert.DoesNotContain(Rhino.RhinoState.Charging, states);

            // ...but a death resets it, and the flock that flew off with it: back in the pen after the respawn, well
            // within the cooldown, it charges.
            flock.transform.position = new Vector3(9f, 8f, 0f);
            Singletons.noxState.Kill();
            for (int i = 0; i < 300 && Singletons.noxState.isDead; i++)
            {
                world.Run(1, Frame);
            }
            Assert.False(Singletons.noxState.isDead);
            Assert.Equal(new Vector3(3f, 6f, 0f), flock.transform.position);
            // The reset leaves it idle, and it patrols again after idleTime.
            states.Clear();
            world.Run(60, Frame);
            Assert.Equal(new[] { Rhino.RhinoState.Patrolling }, states.ToArray());
            states.Clear();
            Singletons.noxController.TeleportTo(new Vector2(6f, 1f));
            world.Run(5, Frame);
            Assert.Contains(Rhino.RhinoState.Charging, states);
        }

        [Fact]
        public void AnIdleDroneActsOnThePlayerWhoComesNear()
        {
            using var world = new TestWorld();
            GameplayLevel.Enter(world, ELevel.A1L02, 0);
            InteractibleToggle door = world.Add<InteractibleToggle>();
            Singletons.noxController.TeleportTo(new Vector2(-5f, 1f));
            GameObject go = new GameObject("Drone");
            go.SetActive(false);
            go.transform.position = new Vector3(-2f, 1f, 0f);
            PatrolDrone drone = go.AddComponent<PatrolDrone>();
            drone.idleDuration = 100f;
            GameBoot.SetField(drone, "interaction", PatrolDrone.EInteractionMode.ActivateInteractibleObject);
            GameBoot.SetField(drone, "activateParams", new PatrolDrone.ActivateObjectParams { objects = new AbstractActivable[] { door } });
            go.SetActive(true);
            world.Run(3, Frame);
            Assert.True(door.isInteracting);
        }

        [Fact]
        public void LaserIsCutShortByTheBlockAndKillsThePlayerItReaches()
        {
            using var world = new TestWorld();
            GameplayLevel.Enter(world, ELevel.A1L02, 0);
            NoxCharacterController nox = Singletons.noxController;
            Blox blox = Singletons.noxBlox.blox;

            // A platform spawned under the jumping player, left where it stopped.
            InputSource.Press("Jump");
            world.Run(12, Frame);
            InputSource.ReleaseAll();
            Assert.True(blox.ActivatePlatform());
            world.Run(60, Frame);
            Bounds block = blox.cachedCollider2D.bounds;
            Assert.True(block.center.y > 1f);

            // A 20-unit beam from the left, at the block's height, stops at the block (grown by 0.2).
            GameObject go = new GameObject("Laser");
            go.SetActive(false);
            go.transform.position = new Vector3(block.center.x - 8f, block.center.y, 0f);
            go.AddComponent<BoxCollider2D>().size = new Vector2(20f, 0.2f);
            Laser laser = go.AddComponent<Laser>();
            laser.fx = new GameObject("LaserFx");
            go.SetActive(true);
            List<Collider2D> contacts = new List<Collider2D>();
            laser.onContact += (l, c) => contacts.Add(c);
            world.Run(2, Frame);
            float edge = block.min.x - 0.1f;
            Assert.Equal((edge - go.transform.position.x) / 20f, go.transform.localScale.x, 3);
            Assert.Equal(edge, laser.fx.transform.position.x, 3);
            Assert.Same(blox.cachedCollider2D, contacts[contacts.Count - 1]);
            Assert.False(Singletons.noxState.isDead);

            // Without the block the beam runs its whole length, through the player.
            blox.UnSpawn();
            nox.TeleportTo(new Vector2(block.center.x, block.center.y));
            world.Run(2, Frame);
            Assert.True(Singletons.noxState.isDead);
            Assert.Same(nox.cachedCollider, contacts[contacts.Count - 1]);
        }

        #endregion

        #region Bosses

        [Fact]
        public void WarlordPhasesAdvanceAsTheirTargetsBreakAndTheLastOneEndsTheLevel()
        {
            using var world = new TestWorld();
            GameplayLevel.Enter(world, ELevel.A1L02, 0);
            EterniumPincerBug first = AddTarget("Bug0", new Vector3(-8f, 1f, 0f));
            EterniumPincerBug second = AddTarget("Bug1", new Vector3(-8f, 1f, 0f));
            GameObject end = new GameObject("LevelEnd");
            LoadLevelOnContact levelEnd = end.AddComponent<LoadLevelOnContact>();
            levelEnd.toLoad = ELevel.A1L03;
            GameObject go = new GameObject("Warlord");
            go.SetActive(false);
            EterniumWarlord warlord = go.AddComponent<EterniumWarlord>();
            warlord.numPhases = 2;
            warlord.levelEnd = levelEnd;
            warlord.attacks = new[] { Attack(first), Attack(second) };
            go.SetActive(true);
            world.Run(2, Frame);
            List<int> completed = new List<int>();
            EterniumWarlord.onComplete += w => completed.Add(w.phase);

            // The player walks in: phase 0, and after the delay between phases an attack sends out its target.
            GameBoot.Contact(go, Singletons.noxController.cachedCollider);
            Assert.True(warlord.isActive);
            Assert.Equal(0, warlord.phase);
            world.Run(110, Frame);
            EterniumPincerBug target = first.isActive ? first : second;
            Assert.True(target.isActive);

            // A target breaks after three spins of the block against it; the phase then advances.
            SpinInto(world, target.gameObject);
            SpinInto(world, target.gameObject);
            Assert.Equal(0, warlord.phase);
            SpinInto(world, target.gameObject);
            Assert.Equal(1, warlord.phase);
            Assert.Empty(completed);
            world.Run(110, Frame);
            EterniumPincerBug other = target == first ? second : first;
            Assert.True(other.isActive);

            // Breaking the last phase's target wins the fight and the level end fires.
            for (int i = 0; i < 3; i++)
            {
                SpinInto(world, other.gameObject);
            }
            Assert.Equal(new[] { 2 }, completed.ToArray());
            Assert.True(EterniumWarlord.wasCompleted);
            Assert.True(Singletons.levelManager.hasReachedTheEnd);
        }

        /// <summary>A pincer bug with the crystal that breaks on spin, inactive until an attack calls it.</summary>
        private static EterniumPincerBug AddTarget(string name, Vector3 position)
        {
            GameObject go = new GameObject(name);
            go.SetActive(false);
            go.transform.position = position;
            go.AddComponent<BoxCollider2D>().isTrigger = true;
            BreakOnSpin crystal = go.AddComponent<BreakOnSpin>();
            GameBoot.SetField(crystal, "breakableObjects", new GameObject[0]);
            EterniumPincerBug bug = go.AddComponent<EterniumPincerBug>();
            go.SetActive(true);
            return bug;
        }

        private static EterniumWarlord.AttackData Attack(EterniumPincerBug target)
        {
            return new EterniumWarlord.AttackData
            {
                attack = EterniumWarlord.EAttack.Sentries,
                pattern = new ActivationPattern(),
                targetsBehavior = new EterniumPincerBug.BehaviorParams { behavior = EterniumPincerBug.EBehaviorMode.Anim, animState = "Attack" },
                targets = new[] { target },
                platforms = new EterniumPlatformPattern[0],
            };
        }

        #endregion

        #region Helpers

        /// <summary>
        /// One clockwise roto spin of the block into the target, as the player throws it: the spin instance's
        /// animator enters its spin state (the animation's part, played here), then the spinning block touches the
        /// target (the contact, reported here); the spin runs to its end.
        /// </summary>
        private static void SpinInto(TestWorld world, GameObject target)
        {
            Blox blox = Singletons.noxBlox.blox;
            Assert.True(blox.Spin(true, false, true));
            world.Run(1, Frame);
            Collider2D spinCollider = (Collider2D)typeof(Blox).GetField("spinInstCollider", AnyInstance).GetValue(blox);
            Assert.True(spinCollider.gameObject.activeInHierarchy);
            Animator spinAnimator = spinCollider.GetComponent<Animator>();
            spinAnimator.Play(spinAnimator.GetLayerName(1) + ".Spin.NoxBlocSpinCW", 1);
            world.Run(2, Frame);
            GameBoot.Contact(target, spinCollider);
            for (int i = 0; i < 100 && blox.isSpinning; i++)
            {
                world.Run(1, Frame);
            }
            Assert.False(blox.isSpinning);
        }

        /// <summary>Every state the Rhino's state machine enters from now on, in order (nested changes included).</summary>
        private static List<Rhino.RhinoState> RecordStates(Rhino rhino)
        {
            List<Rhino.RhinoState> states = new List<Rhino.RhinoState>();
            StateMachine machine = (StateMachine)typeof(Rhino).GetField("stateMachine", AnyInstance).GetValue(rhino);
            Dictionary<Enum, StateMachine.StateCallbacks> registered = (Dictionary<Enum, StateMachine.StateCallbacks>)typeof(StateMachine).GetField("registeredStates", AnyInstance).GetValue(machine);
            foreach (KeyValuePair<Enum, StateMachine.StateCallbacks> entry in registered)
            {
                Rhino.RhinoState state = (Rhino.RhinoState)entry.Key;
                Action enter = entry.Value.onEnter;
                entry.Value.onEnter = () =>
                {
                    states.Add(state);
                    enter();
                };
            }
            return states;
        }

        #endregion
    }
}
