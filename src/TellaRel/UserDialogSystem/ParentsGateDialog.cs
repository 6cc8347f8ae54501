/*
 * Wraps a ParentGateView as a dialog. On opening it shows or hides the close button from the
 * request's "cancellable" flag, listens for the gate's two events and shows the gate. The first
 * event to fire answers the request and removes both listeners. Disposal before an answer removes
 * them too.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace TellaRel.UserDialogSystem
{
    /// <summary>
    /// Shows the parent gate; answers Success when its instruction is achieved and Closed when
    /// a cancellable gate is closed.
    /// </summary>
    public class ParentsGateDialog : UserDialog<ParentsGateDialogResult>
    {
        [SerializeField] private ParentGateView parentGate;

        private IObserver<ParentsGateDialogResult> observer;

        protected override void OnRequestSubscribed(IObserver<ParentsGateDialogResult> observer,
            Dictionary<string, object> parameters)
        {
            this.observer = observer;
            // The key must be present and hold a bool; both extension methods that request this
            // dialog send it, and a missing key throws here.
            var cancellable = (bool)parameters["cancellable"];
            parentGate.ToggleCloseButton(cancellable);
            parentGate.OnInstructionAchieved += OnInstructionAchieved;
            parentGate.OnClose += OnClose;
            // Showing the gate again gives it a new instruction.
            parentGate.SetVisible(true);
        }

        protected override void OnRequestDisposed()
        {
            RemoveListeners();
        }

        private void OnInstructionAchieved()
        {
            Answer(ParentsGateDialogResult.Success);
        }

        private void OnClose()
        {
            Answer(ParentsGateDialogResult.Closed);
        }

        /// <summary>
        /// Listeners come off before answering, so the other event, or a repeat of the same one,
        /// cannot answer a second time.
        /// </summary>
        private void Answer(ParentsGateDialogResult result)
        {
            RemoveListeners();
            observer.OnNext(result);
            observer.OnCompleted();
        }

        private void RemoveListeners()
        {
            parentGate.OnInstructionAchieved -= OnInstructionAchieved;
            parentGate.OnClose -= OnClose;
        }
    }
}
