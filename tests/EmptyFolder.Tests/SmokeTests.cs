using Xunit;
namespace EmptyFolder.Tests
{
    public class SmokeTests
    {
        [Fact]
        public void Clean() { Assert.Equal("/tmp", Scanner.Clean("/tmp/")); }
    }
}
