using Xunit;

namespace AmazonSDKWrapper.Tests
{
    public class SmokeTests : MotoTest
    {
        [Fact]
        public void ConnectsAndListsAccount()
        {
            var wrapper = Connected();
            string account = "";
            Assert.True(wrapper.GetAccountId(ref account), wrapper.GetLastErrorString());
            Assert.Equal("123456789012", account);
        }
    }
}
