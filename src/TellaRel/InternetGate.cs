/*
 * Holds progress behind a retry alert while the device reports no connection.
 * EnsureInternetReachable runs the callback at once when online; otherwise it opens the alert.
 * Each answer to the alert re-checks reachability and reopens the alert until the check passes,
 * then runs the callback. The live alert subscription sits in one shared container, which Dispose
 * closes.
 */
using System;
using DragonBox.Analytics;
using TellaRel.UserDialogSystem;
using Ralvania.Profiles.Session;
using Ralvania.Profiles.Synchronization;
using Ralvania.Synchronization;
using UniRx;
using UnityEngine;

namespace TellaRel
{
    public class InternetGate : IDisposable
    {
        private TellaRelManager manager;
        /// <summary>
        /// Holds only the latest popup subscription. Assigning a new one leaves the previous one
        /// undisposed, and after Dispose any newly assigned subscription is disposed immediately.
        /// </summary>
        private MultipleAssignmentDisposable chainRequest = new MultipleAssignmentDisposable();

        public InternetGate(TellaRelManager manager)
        {
            this.manager = manager;
        }

        private IObservable<bool> OpenPopup()
        {
            return manager.UserDialogManager.RequestAlert(
                manager.LocalizeText("not_connected_to_internet"),
                manager.LocalizeText("retry"));
        }

        public void EnsureInternetReachable(Action onInternetReachable = null)
        {
            if (manager.IsInternetReachable)
            {
                onInternetReachable?.Invoke();
                return;
            }

            // Goes through the manager's gate instance and binds the returned handle to the
            // manager component, so the retry chain ends when that object is destroyed.
            var disposable = manager.InternetGate.ShowNoConnectionPopup(onInternetReachable);
            disposable.AddTo(manager);
        }

        public IDisposable ShowNoConnectionPopup(Action onReconnected = null)
        {
            Debug.Log("ShowNoConnectionPopup");
            chainRequest.Disposable =
                OpenPopup().Subscribe((popupResult) => RetryConnecting(popupResult, onReconnected));
            // The caller's handle ends the popup chain now tracked; the container stays usable
            // for later popups.
            return Disposable.Create(() => chainRequest.Disposable?.Dispose());
        }

        /// <summary>
        /// The popup's answer is ignored and only reachability decides. Tapping retry while still
        /// offline opens a fresh popup, and this repeats until the device is online.
        /// </summary>
        private void RetryConnecting(bool result, Action onReconnected)
        {
            Debug.Log("RetryConnecting");
            if (!manager.IsInternetReachable)
            {
                ShowNoConnectionPopup(onReconnected);
                return;
            }

            if (onReconnected != null) onReconnected.Invoke();
        }

        public void Dispose()
        {
            chainRequest.Dispose();
        }
    }
}
