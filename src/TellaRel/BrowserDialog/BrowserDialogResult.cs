/*
 * Browser dialog outcomes; ClosedByUser is the only value.
 */
namespace TellaRel.BrowserDialog
{
    public enum BrowserDialogResult
    {
        ClosedByUser
    }
}
