/*
 * Shows which account is already signed in and lets the user continue with it or decline,
 * reporting the choice through OnContinueClick and OnDontUseAccountClick. Except for the spinner,
 * every element starts hidden until SetUser fills in the name and shows the label, name and both
 * buttons. ShowSpinnerAndDisableButtons and HideSpinnerAndEnableButtons swap between spinner and
 * buttons, and every visibility animation first deactivates the spinner object.
 */
using System;
using System.Collections;
using UnityEngine;
using UnityEngine.UI;
using valrovia.ViewSystem;

namespace TellaRel.Login
{
    public class SharedLoginScreenView : View
    {
        [SerializeField] Button continueButton;
        [SerializeField] Button dontUseAccountButton;
        [SerializeField] Text loggedInLabel;
        [SerializeField] Text username;
        [SerializeField] View spinner;


        public event Action OnContinueClick;
        public event Action OnDontUseAccountClick;

        public override void Start()
        {
            base.Start();
            dontUseAccountButton.onClick.AddListener(OnDontUseAccountClicked);
            continueButton.onClick.AddListener(OnContinueClicked);

            continueButton.gameObject.SetActive(false);
            dontUseAccountButton.gameObject.SetActive(false);
            username.gameObject.SetActive(false);
            loggedInLabel.gameObject.SetActive(false);
        }

        /// <summary>
        /// Hiding the spinner first removes a spinner that was shown while the user was being
        /// loaded, before the name appears.
        /// </summary>
        public void SetUser(string userName)
        {
            HideSpinnerAndEnableButtons();
            username.text = userName;
            continueButton.gameObject.SetActive(true);
            dontUseAccountButton.gameObject.SetActive(true);
            username.gameObject.SetActive(true);
            loggedInLabel.gameObject.SetActive(true);
        }

        public void ShowSpinnerAndDisableButtons()
        {
            spinner.SetVisible(true);
            ToggleButtons(false);
        }

        public void HideSpinnerAndEnableButtons()
        {
            spinner.SetVisible(false);
            ToggleButtons(true);
        }

        /// <summary>
        /// The buttons are hidden by deactivating their GameObjects, so they disappear rather than
        /// appearing greyed out.
        /// </summary>
        public void ToggleButtons(bool active)
        {
            continueButton.gameObject.SetActive(active);
            dontUseAccountButton.gameObject.SetActive(active);
        }

        void OnDontUseAccountClicked()
        {
            OnDontUseAccountClick?.Invoke();
        }

        void OnContinueClicked()
        {
            OnContinueClick?.Invoke();
        }

        void OnDestroy()
        {
            dontUseAccountButton.onClick.RemoveListener(OnDontUseAccountClicked);
            continueButton.onClick.RemoveListener(OnContinueClicked);
        }

        /// <summary>
        /// The spinner's GameObject is deactivated directly rather than through SetVisible, so it
        /// vanishes at once before the base animation runs, both when showing and when hiding.
        /// </summary>
        public override IEnumerator SetVisibleAnimation(bool visible)
        {
            spinner.gameObject.SetActive(false);
            return base.SetVisibleAnimation(visible);
        }
    }
}
