/*
 * Wraps a URL into the "url" parameter that BrowserDialog reads, then requests a
 * BrowserDialogResult dialog from the manager.
 */
using System;
using System.Collections.Generic;
using TellaRel.UserDialogSystem;

namespace TellaRel.BrowserDialog
{
    public static class BrowserDialogExtension
    {
        public static IObservable<BrowserDialogResult> RequestBrowserDialog(this IUserDialogManager manager, string url)
        {
            return manager.Request<BrowserDialogResult>(new Dictionary<string, object>()
            {
                {"url", url}
            });
        }

    }
}
