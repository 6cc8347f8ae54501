/*
 * Queues requests for one dialog and gives it to them one at a time. Enqueue adds a request and
 * tries to show it. The dialog answers through a Request wrapper, and its completion or error
 * tells the provider to hide the dialog and, once hidden, show the next request. Disposing a
 * subscription early drops a waiting request, or dismisses the dialog if that request is the one
 * shown. current, waiting and hiding together decide whether ShowNext may open the dialog.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UniRx;
using UnityEngine;

namespace TellaRel.UserDialogSystem
{
    /// <summary>
    /// Shows its dialog for one request at a time; the others wait their turn in order.
    /// </summary>
    public abstract class UserDialogProvider<T> : MonoBehaviour
    {
        [SerializeField] private UserDialog<T> dialog;

        private readonly List<Request> waiting = new List<Request>();
        private Request current;
        private bool hiding;

        /// <summary>
        /// With A showing, Enqueue for B adds B to waiting and ShowNext returns. B opens once A is
        /// answered or disposed and the dialog has finished hiding.
        /// </summary>
        internal IDisposable Enqueue(IObserver<T> observer, Dictionary<string, object> parameters)
        {
            var request = new Request(this, observer, parameters);
            waiting.Add(request);
            ShowNext();
            return Disposable.Create(() => Dispose(request));
        }

        private void ShowNext()
        {
            // Nothing opens while a request is shown or the dialog is still hiding, so two
            // requests never share the dialog.
            if (current != null || hiding || waiting.Count == 0)
            {
                return;
            }

            current = waiting[0];
            waiting.RemoveAt(0);
            dialog.SetVisible(true);
            dialog.Open(current, current.Parameters);
        }

        /// <summary>
        /// Done is set first, so a later disposal, or a late call on the wrapper, does nothing.
        /// </summary>
        private void Finish(Request request)
        {
            request.Done = true;
            if (request == current)
            {
                current = null;
                StartCoroutine(HideAndShowNext());
            }
            else
            {
                waiting.Remove(request);
            }
        }

        private void Dispose(Request request)
        {
            if (request.Done)
            {
                return;
            }

            // Only the shown request has to tell the dialog; Finish simply removes a waiting one
            // from the list.
            if (request == current)
            {
                dialog.Dismiss();
            }

            Finish(request);
        }

        /// <summary>
        /// The next request gets the dialog a frame after it is hidden: the dialog clears its
        /// listeners right after answering, which must not hit the next request's listeners.
        /// </summary>
        private IEnumerator HideAndShowNext()
        {
            hiding = true;
            dialog.SetVisible(false);
            yield return null;
            // Waits at least one frame, then for as long as the dialog's object stays active.
            while (dialog.gameObject.activeSelf)
            {
                yield return null;
            }

            hiding = false;
            ShowNext();
        }

        /// <summary>
        /// Stands between the dialog and the requester's observer, and forwards calls only while
        /// the request is not done.
        /// </summary>
        private class Request : IObserver<T>
        {
            private readonly UserDialogProvider<T> provider;
            private readonly IObserver<T> observer;

            public Dictionary<string, object> Parameters { get; }
            public bool Done { get; set; }

            public Request(UserDialogProvider<T> provider, IObserver<T> observer, Dictionary<string, object> parameters)
            {
                this.provider = provider;
                this.observer = observer;
                Parameters = parameters;
            }

            public void OnNext(T value)
            {
                if (!Done)
                {
                    observer.OnNext(value);
                }
            }

            public void OnError(Exception error)
            {
                if (Done)
                {
                    return;
                }

                provider.Finish(this);
                observer.OnError(error);
            }

            public void OnCompleted()
            {
                if (Done)
                {
                    return;
                }

                // Finish runs before forwarding. When the requester's completion then disposes the
                // subscription, Dispose finds Done and neither dismisses nor finishes a second
                // time.
                provider.Finish(this);
                observer.OnCompleted();
            }
        }
    }
}
