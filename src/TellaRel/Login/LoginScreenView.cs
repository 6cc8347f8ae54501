/*
 * Drives the login screen's spinner, cancel and retry buttons and error text, and turns button
 * clicks into events. AttemptLogin and AttemptSignUp first hide everything. They then show the
 * spinner when the full-screen browser is in use, or otherwise schedule ShowCancelAndRetryButton
 * after four seconds. ShowError, a successful authentication and a cancel click each call off that
 * scheduled call. The cancel and retry handlers reset the screen before raising OnCancelLoginClick
 * or OnRetryLoginClick.
 */
using System;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using VALROVIA.Backend.OAuth;
using valrovia.ViewSystem;

namespace TellaRel.Login
{
    public class LoginScreenView : View
    {
        [SerializeField] Button retryButton;
        [SerializeField] Button cancelButton;
        [SerializeField] Text message;
        [SerializeField] View spinner;

        /// <summary>
        /// This flag can only be set from outside, through UseFullscreenBrowser. It defaults to
        /// false, so the delayed cancel-button path runs unless a caller sets it to true.
        /// </summary>
        bool useFullscreenBrowser = false;

        public event Action OnAttemptSignUpClick;
        public event Action OnAttemptLoginClick ;
        public event Action OnCancelLoginClick;
        public event Action OnRetryLoginClick;
        
        public bool UseFullscreenBrowser {
            set { useFullscreenBrowser = value; }
        }

        public override void Start()
        {
            base.Start();
            cancelButton.onClick.AddListener(OnCancelClicked);
            // The cancel button, retry button and message all start hidden. Only ShowError shows
            // retry and the message, and only ShowCancelAndRetryButton shows cancel.
            cancelButton.gameObject.SetActive(false);
            retryButton.onClick.AddListener(OnRetryClicked);
            retryButton.gameObject.SetActive(false);
            message.gameObject.SetActive(false);
        }

        public void ShowError(string error) {
            // Cancelling the pending call stops a cancel button from appearing after the error. It
            // does not hide a cancel button that is already showing.
            CancelInvoke("ShowCancelAndRetryButton");
            spinner.SetVisible(false);
            message.text = error;
            message.gameObject.SetActive(true);            
            retryButton.gameObject.SetActive(true);            
        }

        void OnLoginClicked()
        {
            OnAttemptLoginClick?.Invoke();
        }

        void OnSignUpClicked()
        {
            OnAttemptSignUpClick?.Invoke();
        }

        /// <summary>
        /// Each call within four seconds of another schedules a further ShowCancelAndRetryButton,
        /// because nothing cancels the previous one first.
        /// </summary>
        public void AttemptSignUp()
        {
            message.gameObject.SetActive(false);
            cancelButton.gameObject.SetActive(false);
            retryButton.gameObject.SetActive(false);
            
            if(useFullscreenBrowser)
            {
                spinner.SetVisible(true);
            }
            else {
                //  show cancel button after a delay (with iOSBrowserDialog)
                Invoke("ShowCancelAndRetryButton", 4); 
            }
            
        }

        public void AttemptLogin()
        {
            message.gameObject.SetActive(false);
            cancelButton.gameObject.SetActive(false);
            retryButton.gameObject.SetActive(false);
            
            if(useFullscreenBrowser)
            {
                spinner.SetVisible(true);
            }
            else {
                //  show cancel button after a delay (with iOSBrowserDialog)
                Invoke("ShowCancelAndRetryButton", 4); 
            }            
        }


        /// <summary>
        /// Invoke and CancelInvoke find this method by its name string, so renaming it requires
        /// changing every one of those strings. Only the cancel button is revealed here; retry
        /// stays hidden.
        /// </summary>
        void ShowCancelAndRetryButton()
        {
            cancelButton.gameObject.SetActive(true);
            spinner.SetVisible(false);
        }

        /// <summary>
        /// Resets the screen to fully hidden and cancels any delayed cancel button, so a late timer
        /// cannot reveal cancel after success.
        /// </summary>
        public void OnSuccessfulAuthentication()
        {
            CancelInvoke("ShowCancelAndRetryButton");
            cancelButton.gameObject.SetActive(false);
            retryButton.gameObject.SetActive(false);
            spinner.SetVisible(false);
            message.gameObject.SetActive(false);
        }

        void OnCancelClicked()
        {
            CancelInvoke("ShowCancelAndRetryButton");
            cancelButton.gameObject.SetActive(false);
            retryButton.gameObject.SetActive(false);
            spinner.SetVisible(false);
            message.gameObject.SetActive(false);
            OnCancelLoginClick?.Invoke();
        }

        void OnRetryClicked(){
            cancelButton.gameObject.SetActive(false);
            retryButton.gameObject.SetActive(false);
            spinner.SetVisible(false);
            message.gameObject.SetActive(false);
            OnRetryLoginClick?.Invoke();
        }

        void OnDestroy()
        {
            cancelButton.onClick.RemoveListener(OnCancelClicked);
            retryButton.onClick.RemoveListener(OnRetryClicked);
        }

    }
}
