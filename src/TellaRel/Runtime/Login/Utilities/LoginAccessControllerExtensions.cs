/*
 * Provides localized labels and the dialog flows around logging out. Each string property looks up
 * its key in one localization table every time it is read. LogoutWithSpinner wraps a logout in the
 * spinner. LogoutWithUserDialog chains a confirm dialog, the logout, retry prompts built by
 * DisplayLoginAccessErrorMessage and an optional force-logout prompt. Dialog results arrive as
 * UniTask's (IsCanceled, Result) pairs, and either a cancelled dialog or a false result counts as
 * the user declining.
 */
using System;
using System.Threading;
using Cysharp.Threading.Tasks;
using DragonBox.Views.Spinners;
using TellaRel;
using TellaRel.Login;
using TellaRel.UserDialogSystem;
using TellaRel.Service;
using Ralvania.CloudStorage.Models;
using UnityEngine;
using UnityEngine.Localization.Settings;
using UnityEngine.Networking;
using static TellaRel.TellaRelManager;

namespace TellaRel.Runtime.Login.Utilities
{
    public static class LoginAccessControllerExtensions
    {
        private const string TableReference = "TellaRel";

        public static string Localize(string key)
        {
            return LocalizationSettings.StringDatabase.GetLocalizedString(TableReference, key);
        }

        public static string Localize(string key, params object[] args)
        {
            var table = LocalizationSettings.StringDatabase.GetTable(TableReference);
            var stringTableEntry = table.GetEntry(key);
            // Returns null when the key has no entry in the table. The args fill the entry's
            // format placeholders.
            return stringTableEntry?.GetLocalizedString(args);
        }

        /// <summary>
        /// The localized string is fetched again on every read, so it follows the locale selected
        /// at that moment.
        /// </summary>
        public static string Cancel => Localize("cancel");
        public static string TryAgain => Localize("retry");
        public static string LogIn => Localize("login");
        public static string LogOutDialogMessage(string userName) => Localize("logout_dialog_message", userName);

        public static string LogOut => Localize("logout");
        public static string NoConnexion_Message => Localize("not_connected_to_internet");
        public static string SomethingWrong_Message => Localize("generic_error_unexpected_message");
        public static string Ok => Localize("ok");

        public static string ForceLogoutTitle => Localize("force_logout_title");
        public static string ForceLogoutWarning => Localize("force_logout_warning");
        public static string LogoutAnyways => Localize("logout_anyways");
        public static string LoggingOut => Localize("logging_out");

        private static UniTask<(bool, bool)> DisplayLoginAccessErrorMessage(this IUserDialogManager userDialog
            , string title
            , Exception e
            , bool allowTryAgain = false
            , CancellationToken cancellationToken = default
        )
        {
            // With retry allowed, the dialog offers Try again and Cancel. Otherwise it offers only
            // Ok, since the cancel label is null.
            var okButtonLabel = allowTryAgain ? TryAgain : Ok;
            var cancelButtonLabel = allowTryAgain ? Cancel : null;
            // Only a LoginAccessException wrapping a connection-error web request or a cloud
            // storage network error gets the no-connection text. Anything else is logged and shown
            // as the generic error.
            if (e is LoginAccessException)
            {
                if (e.InnerException is UnityWebRequestException { Result: UnityWebRequest.Result.ConnectionError }
                    || e.InnerException is CloudStorageNetworkException)
                {
                    // SuppressCancellationThrow turns a cancelled dialog into IsCanceled true
                    // instead of an exception.
                    return userDialog.RequestChoice(title, NoConnexion_Message, okButtonLabel, cancelButtonLabel)
                        .ToUniTask(useFirstValue: false, cancellationToken)
                        .SuppressCancellationThrow();
                }
            }

            Debug.LogException(
                new Exception($"Something went wrong during logging. {e.GetType()}: {e.Message}"
                    , e
                ));

            return userDialog.RequestChoice(title, SomethingWrong_Message, okButtonLabel, cancelButtonLabel)
                .ToUniTask(useFirstValue: false, cancellationToken)
                .SuppressCancellationThrow();
        }
        
        /// <summary>
        /// The spinner is hidden in the finally block, so it also goes away when Logout throws or
        /// is cancelled. The return value is Logout's own result.
        /// </summary>
        public static async UniTask<string> LogoutWithSpinner(this ILoginAccessController controller
            , SpinnerView spinner
            , CancellationToken cancellationToken = default
            , bool forceLogout = false
        )
        {
            try
            {
                spinner.SetVisible(true,controller);
                return await controller.Logout(cancellationToken,forceLogout);
            }
            finally
            {
                spinner.SetVisible(false,controller);
            }
        }
        
        /// <summary>
        /// Confirms with the user, then logs out. A LoginAccessException leads to up to
        /// allowedRetries retry prompts and, when allowForceQuit is set, a final force-logout
        /// prompt. Declining any prompt throws OperationCanceledException; without force logout,
        /// the LoginAccessException is thrown once the retries are used up. The return value is
        /// always null.
        /// </summary>
        public static async UniTask<string> LogoutWithUserDialog(this ILoginAccessController controller
            , IUserDialogManager userDialog
            , string email
            , int allowedRetries = 1
            , bool allowForceQuit = false
            , CancellationToken cancellationToken = default

        )
        {
            // The spinner comes from the manager singleton, so the manager must exist before this
            // is called.
            var spinner = TellaRelManager.Instance.Spinner;
            
            try
            {
                (bool, bool) userWantsToContinue = await userDialog.RequestChoice(
                        LogOut,
                        LogOutDialogMessage(email)
                        , LogOut,
                        Cancel
                        , false
                    )
                    .ToUniTask(
                        useFirstValue: false
                        , cancellationToken
                    ).SuppressCancellationThrow();

                // A cancelled token and a false choice both end here as
                // OperationCanceledException, before any logout call is made.
                if (userWantsToContinue.Item1 || !userWantsToContinue.Item2)
                {
                    throw new OperationCanceledException("The user cancelled the logout process");
                }

                try
                {
                    spinner.SetVisible(true,controller);
                    await controller.Logout(cancellationToken);
                }
                catch (LoginAccessException e)
                {
                    spinner.SetVisible(false,controller);
                    // With no retries, the error is shown once. The loop is then skipped, so the
                    // flow goes straight to the force-logout prompt or rethrows.
                    if (allowedRetries == 0)
                    {
                        await userDialog.DisplayLoginAccessErrorMessage(LogOut, e
                            , cancellationToken: cancellationToken);
                    }

                    // Each pass asks whether to retry, and a successful logout returns at once.
                    // Example with allowedRetries 1 and no force quit: the retry fails, the count
                    // reaches 0, the last error is shown, the loop ends and the first
                    // LoginAccessException is rethrown.
                    while (allowedRetries > 0)
                    {
                        spinner.SetVisible(false,controller);
                        (bool, bool) response = await userDialog.DisplayLoginAccessErrorMessage(LogOut
                            , e
                            , allowTryAgain: true
                            , cancellationToken: cancellationToken);

                        if (response.Item1 || !response.Item2)
                        {
                            throw new OperationCanceledException("The user cancelled the logout process");
                        }

                        try
                        {
                            spinner.SetVisible(true,controller);
                            await controller.Logout(cancellationToken);
                            return null;
                        }
                        catch (Exception logoutError)
                        {
                            // Any exception from a retry counts against the limit, not only a
                            // LoginAccessException.
                            allowedRetries--;
                            // The last error is shown here only when no force-logout prompt
                            // follows.
                            if (allowedRetries == 0 && !allowForceQuit)
                            {
                                await userDialog.DisplayLoginAccessErrorMessage(LogOut, logoutError,
                                    cancellationToken: cancellationToken);
                            }
                        }
                        finally
                        {
                            spinner.SetVisible(false,controller);
                        }
                    }

                    if (allowForceQuit)
                    {
                        // Waits 200 ms of Update ticks before opening the force-logout dialog.
                        await UniTask.Delay(200, delayTiming: PlayerLoopTiming.Update,
                            cancellationToken: cancellationToken);
                        (bool, bool) userWantsToForce = await userDialog.RequestChoice(ForceLogoutTitle
                                , ForceLogoutWarning
                                , LogoutAnyways
                                , Cancel
                            )
                            .ToUniTask(useFirstValue: false, cancellationToken)
                            .SuppressCancellationThrow();

                        if (userWantsToForce.Item1 || !userWantsToForce.Item2)
                        {
                            throw new OperationCanceledException("The user cancelled the logout process");
                        }

                        // Called without the caller's cancellation token and with no spinner
                        // shown.
                        await controller.Logout(forceLogout: true);
                    }
                    else
                    {
                        // Rethrows the first LoginAccessException, not the error from the last
                        // retry.
                        throw;
                    }
                }
                finally
                {
                    // The spinner is hidden again in each nested finally block, so it ends up
                    // hidden on every exit path.
                    spinner.SetVisible(false,controller);
                }
            }
            finally
            {
                spinner.SetVisible(false,controller);
            }

            return null;
        }
    }
}
