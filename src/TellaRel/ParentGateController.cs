/*
 * Shows the parent gate screen. It completes once the screen reports the instruction achieved, or
 * returns to the game on close. The launch data decides whether a close button is shown.
 */
using UnityEngine;
namespace TellaRel
{
    public class ParentGateScreenLaunchData: ScreenLaunchData
    {
        private bool showCloseButton;

        public bool ShowCloseButton {
            get{ return showCloseButton; }
        }

        public ParentGateScreenLaunchData(bool showCloseButton)
        {
            this.showCloseButton = showCloseButton;
        }
    }

    public class ParentGateController : ScreenController<ParentGateView>
    {
        protected override void Launch(ScreenLaunchData screenLaunchData)
        {
            // Removing the handlers first keeps a relaunch from subscribing them twice.
            RemoveEventListeners();
            AddEventListeners();

            // Launch data must be a ParentGateScreenLaunchData. Any other type throws
            // InvalidCastException, and null throws on the property access.
            var parentGateScreenLaunchData = (ParentGateScreenLaunchData)screenLaunchData;
            Screen.ToggleCloseButton(parentGateScreenLaunchData.ShowCloseButton);
        }


        private void OnClose()
        {
            Manager.GoToGame();
        }

        private void OnInstructionAchieved()
        {
            // Handlers are dropped before completing, so later events from the screen no longer
            // reach this controller.
            RemoveEventListeners();

            Complete(null);
        }

        private void AddEventListeners()
        {
            Screen.OnInstructionAchieved += OnInstructionAchieved;

            Screen.OnClose -= OnClose;
            Screen.OnClose += OnClose;
        }

        private void RemoveEventListeners()
        {
            Screen.OnInstructionAchieved -= OnInstructionAchieved;
            Screen.OnClose -= OnClose;
        }

        private void OnDestroy()
        {
            RemoveEventListeners();
        }
    }
}
