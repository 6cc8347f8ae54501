namespace TellaRel
{
    /// <summary>
    /// What a screen needs to know when it is launched; each screen defines its own kind.
    /// </summary>
    public abstract class ScreenLaunchData
    {
    }
}
