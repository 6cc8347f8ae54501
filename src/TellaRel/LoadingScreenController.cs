using valrovia.ViewSystem;

namespace TellaRel
{
    /// <summary>
    /// A spinner shown while a menu works; it stays until the menu completes it.
    /// </summary>
    public class LoadingScreenController : ScreenController<View>
    {
    }
}
