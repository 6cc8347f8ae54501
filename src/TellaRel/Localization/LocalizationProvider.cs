/*
 * Picks the locale once at startup, then looks texts up in the TellaRel table. Initialize does its
 * work synchronously and returns a completed task.
 */
using Cysharp.Threading.Tasks;
using UnityEngine;
using UnityEngine.Localization.Settings;

namespace TellaRel.Localization
{
    /// <summary>
    /// Texts from the "TellaRel" string table, in the language the system locale selector picks.
    /// </summary>
    public class LocalizationProvider : ILocalizationProvider
    {
        private const string tableReference = "TellaRel";
        private const string fallbackLocaleCode = "en";

        public UniTask Initialize()
        {
            var locale = new TellaRelSystemLocaleSelector().GetStartupLocale(LocalizationSettings.AvailableLocales);
            // When the selector finds no match, the en locale is taken; it must be among the
            // available locales, since locale is used right after.
            if (locale == null)
            {
                Debug.Log("No locale matches the system language, using " + fallbackLocaleCode);
                locale = LocalizationSettings.AvailableLocales.GetLocale(fallbackLocaleCode);
            }

            LocalizationSettings.SelectedLocale = locale;
            Debug.Log("LocalizationProvider selected locale: " + locale.Identifier.Code);
            return UniTask.CompletedTask;
        }

        public string LocalizeText(string key, params object[] args)
        {
            // args fill the string's placeholders when it is formatted.
            return LocalizationSettings.StringDatabase.GetLocalizedString(tableReference, key, args);
        }
    }
}
