/*
 * Ignore is an empty static method, so calling it has no effect.
 */
namespace TellaRel.Audio
{
    public class IOSMuteSwitch
    {
        public static void Ignore() { }
    }
}
