namespace TellaRel
{
    /// <summary>
    /// Held by the manager; nothing in this layer sends a message.
    /// </summary>
    public class SlackMessageSender
    {
    }
}
