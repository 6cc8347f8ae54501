/*
 * Builds one button per profile at run time and raises OnProfileClick with that profile, or
 * OnLogoutClick from the fixed logout button. Start adds the logout listener and OnDestroy removes
 * it.
 */
using System;
using System.Collections.Generic;
using Ralvania.Profiles;
using UnityEngine;
using UnityEngine.UI;
using valrovia.ViewSystem;

namespace TellaRel.GameProfiles
{
    /// <summary>
    /// A button per profile, named after the profile, and a logout button.
    /// </summary>
    public class ProfileScreenView : View
    {
        [SerializeField] private Transform profileButtons;
        [SerializeField] private Button logoutButton;

        private readonly List<Button> buttons = new List<Button>();

        public event Action<IProfile> OnProfileClick;
        public event Action OnLogoutClick;

        public override void Start()
        {
            base.Start();
            logoutButton.onClick.AddListener(OnLogoutClicked);
        }

        public void SetProfiles(IEnumerable<IProfile> profiles)
        {
            // Old buttons are destroyed before the new ones are built, so each call replaces the
            // whole set; Destroy takes effect at the end of the frame.
            foreach (var button in buttons)
            {
                Destroy(button.gameObject);
            }

            buttons.Clear();
            foreach (var profile in profiles)
            {
                // A new profile has no name yet, only its id.
                var button = new GameObject(string.IsNullOrEmpty(profile.Name) ? profile.Id : profile.Name)
                    .AddComponent<Button>();
                button.transform.SetParent(profileButtons);
                // Each lambda captures that iteration's profile, so every button reports its own
                // profile.
                button.onClick.AddListener(() => OnProfileClick?.Invoke(profile));
                buttons.Add(button);
            }
        }

        private void OnLogoutClicked()
        {
            OnLogoutClick?.Invoke();
        }

        private void OnDestroy()
        {
            logoutButton.onClick.RemoveListener(OnLogoutClicked);
        }
    }
}
