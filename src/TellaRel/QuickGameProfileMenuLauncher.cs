/*
 * When the app returns from the background, sends the player to the quick game-profile menu,
 * unless the feature is off in settings, any loaded scene is exempt, or fewer than two profiles
 * exist. The exempt list merges scene names from a QuickMenuLauncherUnaffectedScenes asset, names
 * from the manager's settings, and six fixed TellaRel scene names. The pause subscription is made
 * in Start and disposed with this component through AddTo.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UniRx;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace TellaRel
{
    [RequireComponent(typeof(TellaRelManager))]
    public class QuickGameProfileMenuLauncher : MonoBehaviour
    {
        private TellaRelManager tellaRelManager;
        
        [SerializeField]
        private QuickMenuLauncherUnaffectedScenes tellaRelUnaffectedScenes;

        /// <summary>
        /// Filled once in Start; duplicate names are harmless because only membership is tested.
        /// </summary>
        private List<string> allUnaffectedScenes = new List<string>();

        private IEnumerable<string> allUnaffectedTellaRelScenes
        {
            get
            {
                yield return "TellaRelIntro";
                yield return "TellaRelGameMenu";
                yield return "TellaRelQuickGameMenu";
                yield return "TellaRelAppsHub";
                yield return "TellaRelSubscriptionMenu";
                yield return "TellaRelLoginMenu";
            }
        }
        
        [SerializeField]
        private bool test = false;

        void Start()
        {
            tellaRelManager = GetComponent<TellaRelManager>();
            allUnaffectedScenes.AddRange(tellaRelUnaffectedScenes.scenes);
            allUnaffectedScenes.AddRange(tellaRelManager.Settings.QuickMenuLauncherUnaffectedScenes);
            Observable.EveryApplicationPause().Subscribe(OnApplicationPaused).AddTo(this);
        }

        private void OnApplicationPaused(bool applicationPaused)
        {
            //Keep unscoped access to manager because it is destroyed at scene transition,
            //and we get an error
            if (tellaRelManager == null || !tellaRelManager.Settings.QuickGameProfileOnFocusEnabled)
            {
                return;
            }
            
            // Only a resume, a false value, goes on to the checks below.
            if (applicationPaused)
            {
                return;
            }

            if (IsCurrentSceneUnaffected())
            {
                return;
            }

            // With zero or one profile the menu is not opened.
            if (tellaRelManager.ProfileManager.Count < 2)
            {
                return;
            }
            
            tellaRelManager.GoToQuickGameMenu();
        }

        private bool IsCurrentSceneUnaffected()
        {
            // Checks every loaded scene, not only the active one, so one exempt scene loaded
            // beside the game is enough to block the menu.
            return SceneManager.GetAllScenes().Any(currentScene =>
                allUnaffectedScenes.Any(unaffectedSceneName => unaffectedSceneName == currentScene.name) ||
                allUnaffectedTellaRelScenes.Any(unaffectedSceneName => unaffectedSceneName == currentScene.name));
        }

        /// <summary>
        /// Editor aid: ticking test in the inspector simulates one resume and clears the flag
        /// again.
        /// </summary>
        private void OnValidate()
        {
            if (Application.isEditor && test)
            {
                test = false;
                OnApplicationPaused(false);
            }
        }
    }
}
