/*
 * How a parent gate request ended: passed, or closed while its close button showed.
 */
namespace TellaRel.UserDialogSystem
{
    public enum ParentsGateDialogResult
    {
        Success,
        Closed
    }
}
