using System;
using System.Collections;
using UniRx;
using UnityEngine;
using valrovia.ViewSystem;

namespace TellaRel
{
    /// <summary>
    /// One screen of a menu scene. Launch shows it at once; Complete hides it and hands the result
    /// to whoever launched it, also to those who subscribe after it completed.
    /// </summary>
    public abstract class ScreenController : MonoBehaviour
    {
        private AsyncSubject<object> completion;

        protected TellaRelManager Manager { get; private set; }

        public IObservable<object> Launch(TellaRelManager manager, ScreenLaunchData launchData = null)
        {
            Manager = manager;
            var launch = new AsyncSubject<object>();
            completion = launch;
            SetScreenVisible(true);
            StartCoroutine(LaunchAfterScreenStarted(launch, launchData));
            return launch;
        }

        /// <summary>
        /// A hidden screen runs its own Start only once it is shown, and that Start resets its
        /// buttons; so the screen is set up on the next frame, after its Start.
        /// </summary>
        private IEnumerator LaunchAfterScreenStarted(AsyncSubject<object> launch, ScreenLaunchData launchData)
        {
            yield return null;
            // Completed or launched again in the meantime.
            if (launch != completion)
            {
                yield break;
            }

            Launch(launchData);
        }

        protected virtual void Launch(ScreenLaunchData launchData)
        {
        }

        public void Complete(object result = null)
        {
            SetScreenVisible(false);
            var launch = completion;
            completion = null;
            if (launch == null)
            {
                return;
            }

            launch.OnNext(result);
            launch.OnCompleted();
        }

        protected abstract void SetScreenVisible(bool visible);
    }

    public abstract class ScreenController<T> : ScreenController where T : View
    {
        [SerializeField] private T screen;

        protected T Screen => screen;

        protected override void SetScreenVisible(bool visible)
        {
            screen.SetVisible(visible);
        }
    }
}
