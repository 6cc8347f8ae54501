/*
 * Localization helpers: one finds a currency symbol from an ISO currency code, and the others
 * return the selected Unity Localization locale code, either raw or mapped to an iTunes-style
 * code.
 */
using System;
using System.Globalization;
using System.Linq;
using UnityEngine;
using UnityEngine.Localization.Settings;


namespace TellaRel
{
	public class LocalizationUtility
	{
		public static string GetCurrencySymbol(string ISOCurrencySymbol)
		{
			// Scans each specific culture, builds its RegionInfo, and returns the symbol of the
			// first region whose ISO currency code matches the argument.
			var value = CultureInfo
				.GetCultures(CultureTypes.AllCultures)
				.Where(c => !c.IsNeutralCulture && c.Name.Length > 0)
				.Select(culture =>
				{
					try
					{
						// RegionInfo can throw for some culture names, so those become null and
						// are filtered out.
						return new RegionInfo(culture.Name);
					}
					catch
					{
						return null;
					}
				})
				.Where(ri => ri != null && ri.ISOCurrencySymbol == ISOCurrencySymbol)
				.Select(ri => ri.CurrencySymbol)
				.FirstOrDefault();
			// When no region matches, an exception is logged and an empty string is returned
			// instead of null.
			if (value == null)
			{
				Debug.LogException(new Exception("SubscriptionButton.GetCurrencySymbol can't find regionInfo for ISOCurrencySymbol:" + ISOCurrencySymbol));
				value = "";
			}

			return value;
		}

		public static string GetApplicationLanguageCode()
		{
			return LocalizationSettings.SelectedLocale.Identifier.Code;
		}
		
		public static string GetItunesLanguageCodeForSelectedLocale()
		{
			var mapping = new System.Collections.Generic.Dictionary<string, string>()
			{
				{"en", "en-us"},
				{"fr", "fr-fr"},
				{"de", "de-de"},
				{"it", "it-it"},
				{"ja", "ja-jp"},
				{"nb", "no-no"},
				{"pl", "pl-pl"},
				{"pt-BR", "pt-br"},
				{"es", "es-es"},
				{"tr", "tr-tr"},
				{"nl", "nl-nl"},
			};
			
			// The lookup uses the exact locale code, so "fr-CA" is not in the table and falls back
			// to "en-us".
			if (mapping.ContainsKey(LocalizationSettings.SelectedLocale.Identifier.Code))
			{
				return mapping[LocalizationSettings.SelectedLocale.Identifier.Code];
			}
			return "en-us";
		}
	}
}
