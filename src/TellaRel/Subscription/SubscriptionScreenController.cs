namespace TellaRel.Subscription
{
    public class SubscriptionScreenCompletion
    {
        public enum Destinations
        {
            Login,
            LoginOrSignup,
            Game
        }

        public Destinations Destination { get; }

        public SubscriptionScreenCompletion(Destinations destination)
        {
            Destination = destination;
        }
    }

    /// <summary>
    /// Sends the user on to log in or sign up; only a user who already has access may go to the
    /// game from here.
    /// </summary>
    public class SubscriptionScreenController : ScreenController<SubscriptionScreenView>
    {
        protected override void Launch(ScreenLaunchData launchData)
        {
            RemoveEventListeners();
            Screen.OnLoginClick += OnLogin;
            Screen.OnLoginOrSignupClick += OnLoginOrSignup;
            Screen.OnGameClick += OnGame;
            // Signed in with a real account, the user has nothing to sign up for, and
            // TellaRelSubscriptionController sends LoginOrSignup on to the game: offered only with access.
            Screen.ShowLoginOrSignupButton(!(Manager.IsUserLoggedIn && !Manager.Session.Data.IsStubUser)
                                           || Manager.AccessService.HasAccessToGame);
            Screen.ShowGameButton(Manager.AccessService.HasAccessToGame);
        }

        private void OnLogin()
        {
            Finish(SubscriptionScreenCompletion.Destinations.Login);
        }

        private void OnLoginOrSignup()
        {
            Finish(SubscriptionScreenCompletion.Destinations.LoginOrSignup);
        }

        private void OnGame()
        {
            Finish(SubscriptionScreenCompletion.Destinations.Game);
        }

        private void Finish(SubscriptionScreenCompletion.Destinations destination)
        {
            RemoveEventListeners();
            Complete(new SubscriptionScreenCompletion(destination));
        }

        private void RemoveEventListeners()
        {
            Screen.OnLoginClick -= OnLogin;
            Screen.OnLoginOrSignupClick -= OnLoginOrSignup;
            Screen.OnGameClick -= OnGame;
        }
    }
}
