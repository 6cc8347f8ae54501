using System;

namespace TellaRel.Login
{
    /// <summary>
    /// Kept in the shared-login entry so other apps read the same shape; this app sets no avatar.
    /// </summary>
    [Serializable]
    public class UserAvatar
    {
    }
}
