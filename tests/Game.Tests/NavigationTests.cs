/*
 * Runs the character navigation controller against a polygon level collider in a stepped test
 * world. The core singletons, a 60 by 40 navigation grid and a ground collider marked as a dynamic
 * navigation area are set up first. The body then falls under the controller's fixed-update moves,
 * lands, and is driven right into the wall face, and the assertions check grounding, resting
 * height, the wall hit and the stopped velocity.
 */
using TelmeTra.CharacterNavigation;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
    /// <summary>The navigation and collision engine.</summary>
    public class NavigationTests
    {
        [Fact]
        public void BodyFallsLandsOnTheFloorAndStopsAtTheWall()
        {
            using var world = new TestWorld();
            GameObject core = new GameObject("Core");
            Singletons.gameUpdate = core.AddComponent<GameUpdate>();
            Singletons.levelManager = core.AddComponent<LevelManager>();

            NavData nav = new GameObject("NavigationData").AddComponent<NavData>();
            nav.worldOrigin = new Vector2(-30f, -20f);
            nav.cellCountX = 60;
            nav.cellCountY = 40;
            nav.Init();

            // A floor at y = 0 with a wall face at x = 6, as a level's polygon collider gives it.
            GameObject ground = new GameObject("Ground");
            ground.AddComponent<PolygonCollider2D>().points = new[]
            {
                new Vector2(-10f, -2f), new Vector2(10f, -2f), new Vector2(10f, 6f),
                new Vector2(6f, 6f), new Vector2(6f, 0f), new Vector2(-10f, 0f),
            };
            ground.AddComponent<DynamicNavigationArea>().activateOnStart = true;

            GameObject body = new GameObject("Body");
            // The body stays inactive while its components are added, so the controller's config
            // is assigned before Unity runs its Awake and OnEnable on activation.
            body.SetActive(false);
            body.transform.position = new Vector3(0f, 4f, 0f);
            BoxCollider2D box = body.AddComponent<BoxCollider2D>();
            box.size = new Vector2(1f, 2f);
            CharacterNavigationController controller = body.AddComponent<CharacterNavigationController>();
            controller.config = new AreaNavigator.Config();
            body.SetActive(true);

            bool hitWall = false;
            // The |= keeps the flag set once any wall hit has been seen, even if later hits are of
            // other types.
            controller.onHit += hit => hitWall |= hit.type == AreaNavigator.EHitType.Wall;
            CharacterNavigationController.EDirection direction = CharacterNavigationController.EDirection.None;
            // The handler reads the local direction on each fixed step, so reassigning it later
            // steers the body without subscribing again.
            Singletons.gameUpdate.onFixedUpdate += dt => controller.Move(direction, dt);

            world.Run(100, 0.02f);
            Assert.True(controller.IsTouchingGround());
            // The box starts with its bottom at y 3 (centre 4, height 2) and must come to rest on
            // the floor top at y 0, to two decimal places.
            Assert.Equal(0f, box.bounds.min.y, 2);

            direction = CharacterNavigationController.EDirection.Right;
            world.Run(150, 0.02f);
            Assert.True(hitWall);
            // The wall face is at x 6, so the 1-wide box stops with its right edge there and its
            // centre at 5.5.
            Assert.Equal(6f, box.bounds.max.x, 2);
            Assert.Equal(Vector2.zero, controller.velocity);
        }
    }
}
