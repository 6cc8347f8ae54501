using TellaRel;
using Xunit;

namespace Security.Tests
{
    public class StartTests
    {
        [Fact]
        public void NewDeviceSignsInAGuestAndOpensTheSubscriptionMenu()
        {
            using var game = new Game();
            game.Start();

            game.Until(() => game.Button("LoginOrSignup") != null, "the subscription menu");
            Assert.True(game.SceneLoaded("TellaRelSubscriptionMenu"));
            Assert.True(game.Manager.LoginAccessController.LoggedIn);
            Assert.True(game.Manager.Session.Data.IsStubUser);
            Assert.Equal(SessionData.AccessType.None, game.Manager.Session.Data.accessType);
            Assert.Null(game.Button("Game"));
        }
    }
}
