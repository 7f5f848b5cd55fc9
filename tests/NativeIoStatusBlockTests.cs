/*
 * Checks that a status with the high bit set, here 0xC0000022, comes back unchanged.
 */
namespace Tests
{
    using SystemApiWrapper;
    using Xunit;

    public class NativeIoStatusBlockTests
    {
        [Fact]
        public void KeepsAStatusWithTheHighBitSet()
        {
            Assert.Equal(NtStatusEnum.AccessDenied, new NativeIoStatusBlock(NtStatusEnum.AccessDenied).Status);
        }
    }
}
