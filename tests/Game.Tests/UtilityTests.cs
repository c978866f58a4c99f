/*
 * xUnit checks for shared helpers: byte-size conversions, angle wrapping, int-to-byte round trips,
 * Bezier path sampling by length, radial gradients and shared strings. Only the Bezier test builds
 * a TestWorld, because it needs a live component.
 */
using UnityEngine;
using Xunit;

namespace Game.Tests
{
    /// <summary>The shared utility library.</summary>
    public class UtilityTests
    {
        [Fact]
        public void StorageSizesTruncateEachStep()
        {
            // 1572864 bytes is 1.5 × 1048576, so the megabyte result truncates to 1, while 1572864
            // / 1024 gives exactly 1536.
            Assert.Equal(1UL, StorageSizeUtilities.BytesToMegaBytes(1572864));
            Assert.Equal(1536UL, StorageSizeUtilities.BytesToKiloBytes(1572864));
            Assert.Equal(2097152UL, StorageSizeUtilities.MegaBytesToBytes(2));
        }

        [Fact]
        public void AnglesClampIntoTheirRangeAndIntsRoundTripThroughBytes()
        {
            // 270 wraps down by 360 to -90, 180 stays as the inclusive top of the range, and -370
            // becomes -10; ClampAngle instead maps -370 to 350.
            Assert.Equal(-90f, LightfallUtilities.ClampAngle180(270f));
            Assert.Equal(180f, LightfallUtilities.ClampAngle180(180f));
            Assert.Equal(-10f, LightfallUtilities.ClampAngle180(-370f));
            Assert.Equal(350f, LightfallUtilities.ClampAngle(-370f));

            foreach (int value in new[] { 0, 1, -1, 123456789, int.MinValue })
            {
                Assert.Equal(value, LightfallUtilities.BytesToInt(LightfallUtilities.IntToBytes(value)));
            }
            byte[] buffer = new byte[8];
            // A caller-supplied buffer, even one longer than four bytes, is filled and returned as
            // the same array.
            Assert.Same(buffer, LightfallUtilities.IntToBytes(42, buffer));
            // An array too short to hold an int reads as 0 rather than throwing.
            Assert.Equal(0, LightfallUtilities.BytesToInt(new byte[3]));
        }

        [Fact]
        public void BezierPathClampsWhenOpenAndWrapsWhenClosed()
        {
            using var world = new TestWorld();
            // A new path runs from its object's position to one unit to the right.
            BezierPath2D path = world.Add<BezierPath2D>();
            float length = path.Length;

            Assert.True(length > 1f);
            // On an open path, lengths below zero or past the end stick to the end points.
            AssertNear(Vector2.zero, path.GetPositionAtLength(-2f));
            AssertNear(Vector2.right, path.GetPositionAtLength(length + 2f));

            path.isClosed = true;
            path.InvalidateCache();
            float loop = path.Length;

            Assert.True(loop > length);
            // Once closed, lengths wrap by the loop length in both directions.
            AssertNear(path.GetPositionAtLength(0.3f), path.GetPositionAtLength(loop + 0.3f));
            AssertNear(path.GetPositionAtLength(loop - 0.3f), path.GetPositionAtLength(-0.3f));
        }

        [Fact]
        public void RadialGradientsFillEveryRowAndSharedStringsKeepTheirAppendedText()
        {
            // A 3x3 image: the centre takes the inner colour, the corners the outer one.
            Color[] image = LightfallUtilities.RadialGradient(1, 1, 1, 0, 3, 3, Color.black, Color.white);
            Assert.Equal(9, image.Length);
            // In row-major order, index 4 is the centre pixel and index 8 the bottom-right corner.
            Assert.Equal(Color.white, image[4]);
            Assert.Equal(Color.black, image[8]);

            // An empty part appended after real text leaves that text in place.
            Assert.Equal("Base.", (TelmeTra.BishopStringUtilities.GetGameThreadSharedString("Base") + "." + "").ToString());
        }

        private static void AssertNear(Vector2 expected, Vector2 actual)
        {
            // Compares by distance, within 0.001, and prints both vectors on failure.
            Assert.True((expected - actual).magnitude < 0.001f, "expected " + expected + ", got " + actual);
        }
    }
}
