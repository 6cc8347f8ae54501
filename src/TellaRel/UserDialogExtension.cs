using System;
using System.Collections.Generic;
using TellaRel.UserDialogSystem;
using UnityEngine.Localization.Settings;

namespace TellaRel
{
    /// <summary>
    /// In TellaRel rather than TellaRel.UserDialogSystem: the app's screens ask for alerts without
    /// naming the dialog system.
    /// </summary>
    public static class UserDialogExtension
    {
        private const string TableReference = "TellaRel";

        /// <summary>
        /// Answers true once the user presses ok; there is nothing else to press.
        /// </summary>
        public static IObservable<bool> RequestAlert(this IUserDialogManager manager, string title, string message, string ok)
        {
            return manager.Request<bool>(new Dictionary<string, object>()
            {
                {"title", title},
                {"message", message},
                {"ok", ok}
            });
        }

        public static IObservable<bool> RequestAlert(this IUserDialogManager manager, string message, string ok)
        {
            return manager.RequestAlert(null, message, ok);
        }

        /// <summary>
        /// True for ok, false when the user dismisses the alert.
        /// </summary>
        public static IObservable<bool> RequestCancellableAlert(this IUserDialogManager manager, string message, string ok)
        {
            return manager.RequestChoice(null, message, ok,
                LocalizationSettings.StringDatabase.GetLocalizedString(TableReference, "cancel"));
        }

        /// <summary>
        /// True for ok, false for cancel. A null cancel leaves only ok to press.
        /// </summary>
        public static IObservable<bool> RequestChoice(this IUserDialogManager manager, string title, string message,
            string ok, string cancel, bool escapable = true)
        {
            return manager.Request<bool>(new Dictionary<string, object>()
            {
                {"title", title},
                {"message", message},
                {"ok", ok},
                {"cancel", cancel}
            });
        }

        public static IObservable<ParentsGateDialogResult> RequestParentsGateDialog(this IUserDialogManager manager)
        {
            return manager.Request<ParentsGateDialogResult>(new Dictionary<string, object>()
            {
                {"cancellable", false}
            });
        }

        /// <summary>
        /// The gate shows a close button, which answers Closed.
        /// </summary>
        public static IObservable<ParentsGateDialogResult> RequestCancellableParentsGateDialog(this IUserDialogManager manager)
        {
            return manager.Request<ParentsGateDialogResult>(new Dictionary<string, object>()
            {
                {"cancellable", true}
            });
        }
    }
}
