/*
 * Asset listing scene names that QuickGameProfileMenuLauncher treats as exempt from opening the
 * quick menu on resume.
 */
using System.Collections.Generic;
using UnityEngine;

namespace TellaRel
{
    [CreateAssetMenu(fileName = "QuickMenuLauncherUnaffectedScenes", menuName = "Ralvania/QuickMenuLauncherUnaffectedScenes")]
    public class QuickMenuLauncherUnaffectedScenes : ScriptableObject
    {
        [SerializeField]
        public List<string> scenes;
    }
}
