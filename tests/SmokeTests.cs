using Xunit;

namespace Tests
{
    public class SmokeTests
    {
        [Fact]
        public void GetMetaNamesTheCode()
        {
            Assert.Equal("code:200", Utils.Helpers.GetMeta(200));
        }
    }
}
