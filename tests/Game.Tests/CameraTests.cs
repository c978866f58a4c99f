/*
 * Builds small gameplay scenes from GameplayStage helpers inside a TestWorld, steps a set number
 * of frames, and checks the 2D camera's position, orthographic size and pixels-per-meter. The
 * numbers assume 1080 vertical pixels and 1/60 s frames. At 36 pixels per meter the view is 30 m
 * tall with an orthographic size of 15, and a speed of 50 covers 25 m in 30 frames. Each test
 * disposes its own world, and Dispose calls GameplayStage.Cleanup afterwards. Near accepts
 * positions within 0.01 m.
 */
using System;
using Camera2D;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
    /// <summary>The 2D camera.</summary>
    public class CameraTests : IDisposable
    {
        public void Dispose()
        {
            GameplayStage.Cleanup();
        }

        [Fact]
        public void ViewportComesFromPixelsPerMeterAndTeleportPlacesTheCamera()
        {
            using var world = new TestWorld();
            GameplayStage.Core();
            SimpleCamera2D camera = GameplayStage.Camera(36f);
            // The CameraResolution is placed with a Unity Camera on the same object, which its
            // GetComponent check below relies on.
            CameraResolution resolution = GameplayStage.Placed<CameraResolution>("ChildCamera", r => { r.pixelsPerMeter = 36f; r.resolution = new Vector2(1920f, 1080f); }, typeof(UnityEngine.Camera));
            world.Run(1);

            // 1080 pixels at 36 pixels per meter gives 30 m of view height; the orthographic size
            // is half of it, 15.
            Assert.Equal(30f, camera.GetViewportSizeForPPM(36f).y, 3);
            Assert.Equal(15f, camera.cam.orthographicSize, 3);
            Assert.Equal(30f, resolution.GetViewportSizeForPPM(36f).y, 3);
            Assert.Equal(15f, resolution.GetComponent<UnityEngine.Camera>().orthographicSize, 3);
            // The view width is the height scaled by the camera's aspect.
            Assert.Equal(camera.cam.aspect * 30f, camera.GetViewportSizeForPPM(36f).x, 3);

            camera.TeleportTo(new Vector2(12f, -3f));
            Assert.Equal(new Vector3(12f, -3f, 0f), camera.transform.position);

            // With a main actor, the teleport frames it with the actor's offset.
            Actor actor = new GameObject("Nox").AddComponent<Actor>();
            actor.cameraOffset = new Vector2(2f, 1f);
            camera.SetMainActor(actor);
            camera.TeleportTo(new Vector2(12f, -3f));
            // The actor's offset is added to the teleport target: (12 + 2, −3 + 1) gives (14, −2).
            Assert.Equal(new Vector3(14f, -2f, 0f), camera.transform.position);
            // Following then smoothly brings it to the actor (at the origin) and its offset.
            world.Run(180);
            Near(new Vector3(2f, 1f, 0f), camera.transform.position);
        }

        [Fact]
        public void CameraFollowsItsActorAndStopsAtAFloorBlocker()
        {
            using var world = new TestWorld();
            GameplayStage.Core();
            SimpleCamera2D camera = GameplayStage.Camera(36f);
            camera.movementMethod = SimpleCamera2D.EMovement.Linear;
            camera.linearSpeed = 50f;
            Actor actor = new GameObject("Nox").AddComponent<Actor>();
            actor.transform.position = new Vector3(0f, 40f, 0f);
            camera.SetMainActor(actor);
            SimpleCameraBlocker floor = GameplayStage.Floor(0f);
            world.Run(1);
            // The camera starts on the actor, so only the moves below are measured.
            camera.TeleportTo(actor.transform.position);

            // The camera moves towards the actor at its linear speed, then sits on it.
            actor.transform.position = new Vector3(40f, 40f, 0f);
            world.Run(30);
            // Linear speed of 50 over 30 frames (0.5 s) covers 25 of the 40 m.
            Assert.Equal(25f, camera.transform.position.x, 1);
            world.Run(30);
            // The next 30 frames could cover 25 more, but the camera stops on the target at 40.
            Near(new Vector3(40f, 40f, 0f), camera.transform.position);

            // Below the floor line it stops with the bottom of the view on the floor (half of 30 above it).
            actor.transform.position = new Vector3(40f, 2f, 0f);
            world.Run(120);
            // The floor is at y = 0 and half the 30 m view is 15, so the camera cannot go lower
            // than y = 15.
            Assert.Equal(15f, camera.transform.position.y, 2);
            Assert.Equal(40f, camera.transform.position.x, 2);

            // A blocker switched off no longer holds the camera.
            floor.DisableBlocker();
            world.Run(60);
            Assert.Equal(2f, camera.transform.position.y, 2);

            // Movement blockers stop the follow until each is released.
            camera.allowMovement = false;
            camera.allowMovement = false;
            actor.transform.position = new Vector3(0f, 2f, 0f);
            world.Run(30);
            camera.allowMovement = true;
            world.Run(30);
            Assert.Equal(40f, camera.transform.position.x, 2);
            camera.allowMovement = true;
            // After the second release, 60 frames at 50 m/s cover the 40 m back to x = 0.
            world.Run(60);
            Assert.Equal(0f, camera.transform.position.x, 2);
        }

        [Fact]
        public void ZoomOnContactChangesTheViewOverTime()
        {
            using var world = new TestWorld();
            GameplayStage.Core();
            GameplayStage.Refresher();
            SimpleCamera2D camera = GameplayStage.Camera(36f);
            CameraZoom zoom = GameplayStage.Placed<CameraZoom>("ZoomZone", z => { z.zoomToPixelsPerMeter = 54f; z.zoomTime = 1f; z.easing = ETweenFunctions.Linear; });
            ScaleWithCameraResolution ui = new GameObject("Overlay").AddComponent<ScaleWithCameraResolution>();
            int zoomed = 0;
            System.Action<SimpleCamera2D> onZoomed = c => zoomed++;
            SimpleCamera2D.onCameraZoomed += onZoomed;
            try
            {
                world.Run(2);
                // Setup frames may already raise the zoom event, so the count is reset before the
                // contacts.
                zoomed = 0;

                // A body that is not tagged Player must not start the zoom.
                GameplayStage.Contact(zoom.gameObject, GameplayStage.Body("Rock", "Untagged"), true);
                world.Run(10);
                Assert.Equal(36f, camera.pixelsPerMeter);

                GameplayStage.Contact(zoom.gameObject, GameplayStage.Body("Player", "Player"), true);
                world.Run(30);
                // Halfway through the 1 s linear zoom (30 frames), pixels per meter should be near
                // 45, between 36 and 54.
                Assert.InRange(camera.pixelsPerMeter, 40f, 50f);
                world.Run(40);
                Assert.Equal(54f, camera.pixelsPerMeter, 3);
                // 1080 / 54 gives a 20 m view and an orthographic size of 10.
                Assert.Equal(10f, camera.cam.orthographicSize, 3);
                Assert.Equal(20f, camera.GetViewportSizeForPPM(camera.pixelsPerMeter).y, 3);
                // More than one event means the zoom is reported at each step, not only once at
                // its end.
                Assert.True(zoomed > 1);
                // Objects scaled with the camera shrink by the zoom ratio.
                Assert.Equal(36f / 54f, ui.transform.localScale.x, 3);
            }
            finally
            {
                // The event is static, so the handler is removed even if an assertion fails.
                SimpleCamera2D.onCameraZoomed -= onZoomed;
            }
        }

        [Fact]
        public void FocusPointOfInterestPullsTheCameraByItsWeight()
        {
            using var world = new TestWorld();
            GameplayStage.Core();
            // Provides the player state whose death teleport is raised at the end.
            GameplayStage.PlayerState();
            SimpleCamera2D camera = GameplayStage.Camera(36f);
            camera.movementMethod = SimpleCamera2D.EMovement.Linear;
            camera.linearSpeed = 100f;
            Actor actor = new GameObject("Nox").AddComponent<Actor>();
            camera.SetMainActor(actor);
            CameraPOIMetaData heavy = ScriptableObject.CreateInstance<CameraPOIMetaData>();
            heavy.weight = 3f;
            PointOfInterest statue = GameplayStage.Placed<PointOfInterest>("Statue", p => { p.type = EPointOfInterestType.CameraFocus; p.metaData = heavy; }, typeof(Actor));
            statue.transform.position = new Vector3(10f, 0f, 0f);
            world.Run(1);

            statue.Activate();
            world.Run(30);
            // 7.5 is 10 × 3 / (3 + 1), the point the weight of 3 pulls the camera to, with the
            // actor at the origin; 30 frames at 100 m/s are ample to get there.
            Assert.Equal(7.5f, camera.transform.position.x, 2);

            // A second Activate switches the focus off, and the camera returns to the actor.
            statue.Activate();
            world.Run(30);
            Assert.Equal(0f, camera.transform.position.x, 2);

            // A focus point the player's death resets to inactive stops pulling.
            statue.Activate();
            world.Run(30);
            // The death teleport resets the active focus point, so the camera returns to the
            // actor.
            Singletons.noxState.onDeathTeleport();
            world.Run(30);
            Assert.Equal(0f, camera.transform.position.x, 2);
        }

        [Fact]
        public void LockerHoldsTheCameraOnItsAnchorUntilReleased()
        {
            using var world = new TestWorld();
            GameplayStage.Core();
            GameplayStage.Refresher();
            SimpleCamera2D camera = GameplayStage.Camera(36f);
            camera.movementMethod = SimpleCamera2D.EMovement.Linear;
            camera.linearSpeed = 100f;
            Actor actor = new GameObject("Nox").AddComponent<Actor>();
            camera.SetMainActor(actor);
            RandomPointInSquare anchor = new GameObject("Anchor").AddComponent<RandomPointInSquare>();
            anchor.transform.position = new Vector3(20f, 5f, 0f);
            CameraLocker locker = GameplayStage.Placed<CameraLocker>("Locker", l =>
            {
                l.anchor = anchor;
                l.moveToCenterTime = 1f;
                l.wobbleDistance = 0f;
                l.leftWall = GameplayStage.Child(l.gameObject, "LeftWall").transform;
            });
            world.Run(1);
            // The wall is off until the locker engages.
            Assert.False(locker.leftWall.gameObject.activeSelf);

            locker.Activate();
            // Locking takes the camera's movement permission at once, not on the next frame.
            Assert.False(camera.allowMovement);
            Assert.True(locker.leftWall.gameObject.activeSelf);
            // 70 frames exceed the 1 s move-to-centre time.
            world.Run(70);
            Near(new Vector3(20f, 5f, 0f), camera.transform.position);
            // It wobbles around the anchor (here by zero) for as long as it is locked.
            world.Run(120);
            Near(new Vector3(20f, 5f, 0f), camera.transform.position);

            // A second Activate releases the lock, restores movement and hides the wall.
            locker.Activate();
            Assert.True(camera.allowMovement);
            Assert.False(locker.leftWall.gameObject.activeSelf);
            world.Run(30);
            // 30 frames at 100 m/s cover the roughly 21 m back to the actor at the origin.
            Near(Vector3.zero, camera.transform.position);
        }

        private static void Near(Vector3 expected, Vector3 actual)
        {
            // Compares the distance, not each axis, and prints both vectors when it fails.
            Assert.True((expected - actual).magnitude < 0.01f, "expected " + expected + ", was " + actual);
        }
    }
}
