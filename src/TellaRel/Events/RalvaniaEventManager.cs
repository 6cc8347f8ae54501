namespace TellaRel.Events
{
    /// <summary>
    /// Held by the manager; nothing in this layer raises an event through it.
    /// </summary>
    public class RalvaniaEventManager
    {
    }
}
