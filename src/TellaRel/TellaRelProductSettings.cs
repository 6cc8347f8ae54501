using System;
using System.Collections.Generic;
using TellaRel.Backend;
using UnityEngine;

namespace TellaRel
{
    public enum FreeplayType
    {
        none,
        freeplayWithoutIntroFlow
    }

    [Serializable]
    public class OrientationSettings
    {
        [SerializeField] private bool forceOrientationOnIntroFlowComplete;
        [SerializeField] private bool allowPortraitOrientation;

        /// <summary>
        /// Whether the game's orientation is set when the game starts.
        /// </summary>
        public bool ForceOrientationOnIntroFlowComplete => forceOrientationOnIntroFlowComplete;

        public void Apply()
        {
            if (allowPortraitOrientation)
            {
                TellaRelManager.AllowPortraitOrientation();
            }
            else
            {
                TellaRelManager.DisablePortraitOrientation();
            }
        }
    }

    /// <summary>
    /// The product's settings asset, loaded from Resources/TellaRelProductSettings.
    /// </summary>
    [CreateAssetMenu(fileName = "TellaRelProductSettings", menuName = "Studio Tools/TellaRelProductSettings", order = 0)]
    public class TellaRelProductSettings : ScriptableObject
    {
        [SerializeField] private BackendSettings backendSettings;
        [SerializeField] private string ralvaniaAppName;
        [SerializeField] private OrientationSettings orientationSettings = new OrientationSettings();
        [SerializeField] private bool showAppsHubAtStart;
        [SerializeField] private int sessionsBeforeShowingAppsHub;
        [SerializeField] private List<string> quickMenuLauncherUnaffectedScenes = new List<string>();
        [SerializeField] private bool quickGameProfileOnFocusEnabled;
        [SerializeField] private string featureName;
        [SerializeField] private FreeplayType freeplayType;
        [SerializeField] private string oauthClientIdMobile;

        public BackendSettings BackendSettings
        {
            get => backendSettings;
            set => backendSettings = value;
        }

        public string RalvaniaAppName => ralvaniaAppName;
        public OrientationSettings OrientationSettings => orientationSettings;
        public bool ShowAppsHubAtStart => showAppsHubAtStart;

        /// <summary>
        /// The apps hub opens from the session after this many.
        /// </summary>
        public int SessionsBeforeShowingAppsHub => sessionsBeforeShowingAppsHub;

        /// <summary>
        /// Scenes, besides the family's own, in which the quick profile menu does not open on
        /// resume.
        /// </summary>
        public List<string> QuickMenuLauncherUnaffectedScenes => quickMenuLauncherUnaffectedScenes;

        public bool QuickGameProfileOnFocusEnabled => quickGameProfileOnFocusEnabled;

        /// <summary>
        /// The backend feature that gives access to this product's game.
        /// </summary>
        public string FeatureName => featureName;

        public FreeplayType FreeplayType => freeplayType;

        /// <summary>
        /// The client id that signs in with accounts shared by the family's mobile apps.
        /// </summary>
        public string OauthClientIdMobile => oauthClientIdMobile;
    }
}
