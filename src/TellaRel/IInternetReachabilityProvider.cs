/*
 * A single read-only flag saying whether the internet is reachable.
 */
namespace TellaRel
{
    public interface IInternetReachabilityProvider
    {
        bool IsInternetReachable { get; }
    }
}
