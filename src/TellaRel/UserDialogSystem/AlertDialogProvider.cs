/*
 * Provider for alert and choice dialogs, which answer with a bool.
 */
namespace TellaRel.UserDialogSystem
{
    public class AlertDialogProvider : UserDialogProvider<bool>
    {
    }
}
