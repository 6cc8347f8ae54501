/*
 * Shows the game-profile screen on start and remembers which profile was current at that moment.
 * When the screen completes with the same profile still current, the menu unloads its own scene to
 * return to the running game; if the profile changed, it calls GoToGame instead. The back button
 * unloads the scene the same way.
 */
using TellaRel.GameProfiles;
using Ralvania.Profiles;
using UniRx;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace TellaRel
{
    public class TellaRelQuickGameMenuController : MonoBehaviour
    {
        [SerializeField]
        private ScreenController gameProfileScreen;

        [SerializeField] private Button goBackButton;
        
        private TellaRelManager manager;

        private IProfile current;
        
        private void Start()
        {
            manager = TellaRelManager.Instance;
            current = manager.ProfileManager.Current;

            goBackButton.onClick.AddListener(GoBackToGame);
            
            GoToGameProfile();
        }

        private void GoToGameProfile()
        {
            gameProfileScreen.Launch(manager).Subscribe(_ =>
            {
                // Compares references, so only a different profile object counts as a change.
                if (current == manager.ProfileManager.Current)
                {
                    GoBackToGame();
                }
                else
                {
                    manager.GoToGame();
                }
            }).AddTo(this);
        }

        private void GoBackToGame()
        {
            SceneManager.UnloadSceneAsync("TellaRelQuickGameMenu");
        }
    }
}
