/*
 * Opens a URL in a native browser when a dialog request arrives and reports back when the user
 * closes it. OnRequestSubscribed stores the request's observer, hooks the close button, logs an
 * analytics event and opens the "url" parameter through an IOSBrowserDialog. HandleClose dismisses
 * that browser outside the editor, sends ClosedByUser, completes the observer and unhooks the
 * button.
 */
using System;
using System.Collections.Generic;
using TalreLin.Analytics;
using TellaRel.UserDialogSystem;
using UnityEngine;
using UnityEngine.UI;
using VALROVIA.Backend.Browser;
using valrovia.ViewSystem;

namespace TellaRel.BrowserDialog
{
    public class BrowserDialog : UserDialog<BrowserDialogResult>
    {
        [SerializeField] private Button closeButton;
        [SerializeField] private View spinnerScreen;
        
        private IObserver<BrowserDialogResult> observer;
        private IBrowserDialog browserDialog;
        private IAnalytics analytics;
        
        public override void Start()
        {
            base.Start();
            analytics = TellaRelManager.Instance?.Analytics;
        }

        protected override void OnRequestSubscribed(IObserver<BrowserDialogResult> observer,  Dictionary<string, object> parameters)
        {
            this.observer = observer;
            closeButton.onClick.AddListener(HandleClose);
            // The first request comes before Start, when the dialog is just shown.
            analytics ??= TellaRelManager.Instance?.Analytics;
            analytics?.LogEvent("Browser Dialog Shown");
            browserDialog = new IOSBrowserDialog();
            // The parameters must hold a string under "url". A missing key throws
            // KeyNotFoundException, and a value of another type throws InvalidCastException.
            browserDialog.OpenURL((string) parameters["url"]);
        }

        protected override void OnRequestDisposed()
        {
            ClearListeners();
        }

        protected override void OnRequestEscaped()
        {
        }

        private void ClearListeners()
        {
            closeButton.onClick.RemoveAllListeners();
        }

        private void HandleClose()
        {

            if(!Application.isEditor){
                // Outside the editor, dismissing needs the browserDialog created in
                // OnRequestSubscribed, so HandleClose relies on a request having been subscribed
                // first.
                browserDialog.Dismiss();
            }
            analytics?.LogEvent("Browser Dialog Closed");
            observer.OnNext(BrowserDialogResult.ClosedByUser);
            observer.OnCompleted();
            ClearListeners();
        }
    }
}
