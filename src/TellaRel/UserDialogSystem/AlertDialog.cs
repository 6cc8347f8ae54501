/*
 * Fills the dialog's texts and buttons from the request's parameters when the provider opens it,
 * then answers that request once, through the observer it was given, when ok or cancel is pressed.
 * The listeners added on opening come off when it answers, or on disposal if the requester leaves
 * before an answer.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace TellaRel.UserDialogSystem
{
    /// <summary>
    /// Alert or choice: a message with an ok button and, when the request names one, a cancel
    /// button. Answers true for ok and false for cancel.
    /// </summary>
    public class AlertDialog : UserDialog<bool>
    {
        [SerializeField] private Text title;
        [SerializeField] private Text message;
        [SerializeField] private Button okButton;
        [SerializeField] private Text okLabel;
        [SerializeField] private Button cancelButton;
        [SerializeField] private Text cancelLabel;

        /// <summary>
        /// Kept from opening so the click handlers can answer. It is the provider's per-request
        /// wrapper, which ignores calls once the request is done.
        /// </summary>
        private IObserver<bool> observer;

        protected override void OnRequestSubscribed(IObserver<bool> observer, Dictionary<string, object> parameters)
        {
            this.observer = observer;
            var titleText = GetText(parameters, "title");
            var cancelText = GetText(parameters, "cancel");
            title.text = titleText;
            // The title row hides when the title is missing or empty. RequestAlert(message, ok)
            // passes a null title, so those alerts show no title row.
            title.gameObject.SetActive(!string.IsNullOrEmpty(titleText));
            message.text = GetText(parameters, "message");
            okLabel.text = GetText(parameters, "ok");
            cancelLabel.text = cancelText;
            // The cancel button follows the same rule. RequestAlert sends no "cancel" key, so
            // GetText yields null and only ok is shown.
            cancelButton.gameObject.SetActive(!string.IsNullOrEmpty(cancelText));

            okButton.onClick.AddListener(OnOkClicked);
            cancelButton.onClick.AddListener(OnCancelClicked);
        }

        protected override void OnRequestDisposed()
        {
            ClearListeners();
        }

        private static string GetText(Dictionary<string, object> parameters, string key)
        {
            // A missing key reads as null. A present value must be a string or null, or the cast
            // throws.
            return parameters.TryGetValue(key, out var value) ? (string)value : null;
        }

        private void OnOkClicked()
        {
            Answer(true);
        }

        private void OnCancelClicked()
        {
            Answer(false);
        }

        /// <summary>
        /// Listeners go first, so a second press cannot answer twice.
        /// </summary>
        private void Answer(bool result)
        {
            ClearListeners();
            observer.OnNext(result);
            observer.OnCompleted();
        }

        private void ClearListeners()
        {
            okButton.onClick.RemoveListener(OnOkClicked);
            cancelButton.onClick.RemoveListener(OnCancelClicked);
        }
    }
}
