namespace VALROVIA.Backend.Browser
{
    /// <summary>
    /// A browser that can take over a Google sign-in done natively by the app.
    /// </summary>
    public interface IBrowserWithGoogleSignIn : IBrowser
    {
    }
}
