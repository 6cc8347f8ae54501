/*
 * Provider for parent gate dialogs, which answer with a ParentsGateDialogResult.
 */
namespace TellaRel.UserDialogSystem
{
    public class ParentsGateDialogProvider : UserDialogProvider<ParentsGateDialogResult>
    {
    }
}
