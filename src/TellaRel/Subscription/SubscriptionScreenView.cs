/*
 * Relays the subscription screen's three button clicks as events and lets the controller show or
 * hide the login-or-signup and game buttons. Start adds the listeners and OnDestroy removes them.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using valrovia.ViewSystem;

namespace TellaRel.Subscription
{
    public class SubscriptionScreenView : View
    {
        [SerializeField] private Button loginButton;
        [SerializeField] private Button loginOrSignupButton;
        [SerializeField] private Button gameButton;

        public event Action OnLoginClick;
        public event Action OnLoginOrSignupClick;
        public event Action OnGameClick;

        public override void Start()
        {
            base.Start();
            loginButton.onClick.AddListener(OnLoginClicked);
            loginOrSignupButton.onClick.AddListener(OnLoginOrSignupClicked);
            gameButton.onClick.AddListener(OnGameClicked);
            // Hidden until the controller has checked the user's access.
            gameButton.gameObject.SetActive(false);
        }

        public void ShowLoginOrSignupButton(bool show)
        {
            // Only the GameObject's active state changes; the click listener stays attached.
            loginOrSignupButton.gameObject.SetActive(show);
        }

        /// <summary>
        /// A call made before Start is undone, since Start hides the game button again.
        /// </summary>
        public void ShowGameButton(bool show)
        {
            gameButton.gameObject.SetActive(show);
        }

        private void OnLoginClicked()
        {
            OnLoginClick?.Invoke();
        }

        private void OnLoginOrSignupClicked()
        {
            OnLoginOrSignupClick?.Invoke();
        }

        private void OnGameClicked()
        {
            OnGameClick?.Invoke();
        }

        private void OnDestroy()
        {
            // Removes the same methods Start added, leaving the buttons with no handler from this
            // view.
            loginButton.onClick.RemoveListener(OnLoginClicked);
            loginOrSignupButton.onClick.RemoveListener(OnLoginOrSignupClicked);
            gameButton.onClick.RemoveListener(OnGameClicked);
        }
    }
}
