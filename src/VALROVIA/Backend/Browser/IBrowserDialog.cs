/*
 * A browser shown as a dialog, which opens a page and closes it.
 */
namespace VALROVIA.Backend.Browser
{
    public interface IBrowserDialog
    {
        void OpenURL(string url);
        void Dismiss();
    }
}
