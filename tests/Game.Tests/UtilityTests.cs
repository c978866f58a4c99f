using Xunit;

namespace Game.Tests
{
    /// <summary>J4: the shared utility library.</summary>
    public class UtilityTests
    {
        [Fact]
        public void StorageSizesTruncateEachStep()
        {
            Assert.Equal(1UL, StorageSizeUtilities.BytesToMegaBytes(1572864));
            Assert.Equal(1536UL, StorageSizeUtilities.BytesToKiloBytes(1572864));
            Assert.Equal(2097152UL, StorageSizeUtilities.MegaBytesToBytes(2));
        }
    }
}
