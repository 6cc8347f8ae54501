/*
 * An in-app browser that opens a page, closes it and clears its browsing data.
 */
namespace VALROVIA.Backend.Browser
{
    public interface IBrowser
    {
        void OpenURL(string url, bool autoClose, bool fullscreen);
        void Dismiss();
        void ClearBrowsingData();
    }
}
