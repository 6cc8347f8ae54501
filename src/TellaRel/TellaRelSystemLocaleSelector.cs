/*
 * Chooses the startup locale for Unity Localization from the device culture. It tries an exact
 * code match, then the language part before the hyphen, then any available locale with that
 * language prefix, and finally Application.systemLanguage. In the editor the .NET current culture
 * is used unless it is invariant. On devices the culture string comes from systemLanguage through
 * a fixed table.
 */
using System;
using System.Globalization;
using System.Linq;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.Localization.Settings;

namespace TellaRel
{
	[Serializable]
	public class TellaRelSystemLocaleSelector : IStartupLocaleSelector
	{
		[SerializeField, HideInInspector]
		private int dummyObject;
	        
		public Locale GetStartupLocale(ILocalesProvider availableLocales)
		{
			var cultureString = GetCurrentCulture();
			var systemLanguage = Application.systemLanguage;
			var locale = LocalizationSettings.AvailableLocales.GetLocale(cultureString);
			if (locale == null)
			{
				if (cultureString.Contains("-"))
				{
					// For example, "fr-CA" with no exact locale becomes "fr". If "fr" is also
					// missing, the prefix search below accepts a locale such as "fr-FR".
					cultureString = cultureString.Substring(0, cultureString.IndexOf("-"));
					locale = LocalizationSettings.AvailableLocales.GetLocale(cultureString);
				}

				if (locale == null)
				{
					locale = LocalizationSettings.AvailableLocales.Locales
						.FirstOrDefault(x => x.Identifier.Code.StartsWith(cultureString + "-"));
				}
			}

			// Reached only after every culture-based lookup has failed, and this lookup can itself
			// return null.
			if (locale == null && systemLanguage != SystemLanguage.Unknown)
			{
				Debug.Log("failed to retrieve locale for culture: " + cultureString + ", try with Language");
				return LocalizationSettings.AvailableLocales.GetLocale(systemLanguage);
			}
			return locale;
		}

		public static string GetCurrentCulture()
		{
			// Outside the editor the .NET culture is ignored and only systemLanguage is used.
			if (Application.isEditor)
			{
				var culture = CultureInfo.CurrentCulture;
				var cultureString = CultureInfo.CurrentCulture.ToString();
				if (culture == CultureInfo.InvariantCulture)
				{
					//CultureInfo.CurrentCulture is CultureInfo.InvariantCulture("Invariant Language (Invariant Country")when running in the editor, use Application.systemlanguage instead
					return GetCurrentCultureFromLanguage();
				}
				return cultureString;
			}
			else
			{
				return GetCurrentCultureFromLanguage();
			}
		}

		/// <summary>
		/// Any language not listed in the switch, including English and Unknown, maps to "en".
		/// </summary>
		public static string GetCurrentCultureFromLanguage()
		{
			var language = Application.systemLanguage;

			switch (language)
			{
				case SystemLanguage.French:
					return "fr";
				case SystemLanguage.Norwegian:
					return "nb";
				case SystemLanguage.Portuguese:
					return "pt-BR";
				case SystemLanguage.Spanish:
					return "es";
				case SystemLanguage.Italian:
					return "it";
				case SystemLanguage.German:
					return "de";
				case SystemLanguage.Dutch:
					return "nl";
				case SystemLanguage.Japanese:
					return "ja";
				case SystemLanguage.Turkish:
					return "tr";
				case SystemLanguage.Polish:
					return "pl";
				case SystemLanguage.Swedish:
					return "sv";
				case SystemLanguage.Ukrainian:
					return "uk";
				default:
					return "en";
			}
		}
	}
}
