// Stand-in for Unity's Localization package (UnityEngine.Localization) (the package can't be had here): string tables from Resources/Localization/<Table>_<code>.json, locales from the codes found there.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine.Localization.Tables;

namespace UnityEngine.Localization
{
    public struct LocaleIdentifier(string code)
    {
        private static readonly Dictionary<SystemLanguage, string> languageCodes = new()
        {
            { SystemLanguage.Dutch, "nl" }, { SystemLanguage.English, "en" }, { SystemLanguage.French, "fr" },
            { SystemLanguage.German, "de" }, { SystemLanguage.Italian, "it" }, { SystemLanguage.Japanese, "ja" },
            { SystemLanguage.Norwegian, "no" }, { SystemLanguage.Polish, "pl" }, { SystemLanguage.Portuguese, "pt" },
            { SystemLanguage.Spanish, "es" }, { SystemLanguage.Swedish, "sv" }, { SystemLanguage.Turkish, "tr" },
            { SystemLanguage.Ukrainian, "uk" },
        };

        public string Code => code ?? "";

        public CultureInfo CultureInfo
        {
            get
            {
                try
                {
                    return Code == "" ? null : CultureInfo.GetCultureInfo(Code);
                }
                catch (CultureNotFoundException)
                {
                    return null;
                }
            }
        }

        public static implicit operator LocaleIdentifier(string code) => new(code);

        public static implicit operator LocaleIdentifier(SystemLanguage systemLanguage) => new(languageCodes.GetValueOrDefault(systemLanguage));
    }

    public class Locale : ScriptableObject
    {
        public LocaleIdentifier Identifier { get; set; }

        public static Locale CreateLocale(LocaleIdentifier identifier)
        {
            var locale = CreateInstance<Locale>();
            locale.Identifier = identifier;
            return locale;
        }

        public static Locale CreateLocale(string code) => CreateLocale(new LocaleIdentifier(code));
    }
}

namespace UnityEngine.Localization.Tables
{
    public class StringTableEntry(string value, CultureInfo culture)
    {
        public string GetLocalizedString(params object[] args) =>
            args == null || args.Length == 0 ? value : string.Format(culture ?? CultureInfo.InvariantCulture, value, args);
    }

    public class StringTable(Dictionary<string, StringTableEntry> entries)
    {
        public StringTableEntry GetEntry(string key) => key != null && entries.TryGetValue(key, out var entry) ? entry : null;
    }
}

namespace UnityEngine.Localization.Settings
{
    public interface ILocalesProvider
    {
        List<Locale> Locales { get; }

        Locale GetLocale(LocaleIdentifier id);
    }

    public interface IStartupLocaleSelector
    {
        Locale GetStartupLocale(ILocalesProvider availableLocales);
    }

    /// <summary>The locales for which a string table file exists under Resources/Localization.</summary>
    public class LocalesProvider : ILocalesProvider
    {
        private List<Locale> locales;

        public List<Locale> Locales => locales ??= Scan();

        public Locale GetLocale(LocaleIdentifier id) =>
            Locales.FirstOrDefault(l => string.Equals(l.Identifier.Code, id.Code, StringComparison.OrdinalIgnoreCase));

        private static List<Locale> Scan()
        {
            var directory = Path.Combine(EngineHost.ResourcesPath, "Localization");
            if (!Directory.Exists(directory))
            {
                return new List<Locale>();
            }
            return Directory.GetFiles(directory, "*_*.json")
                .Select(file => Path.GetFileNameWithoutExtension(file))
                .Select(name => name.Substring(name.LastIndexOf('_') + 1))
                .Where(code => code.Length > 0)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(code => code, StringComparer.Ordinal)
                .Select(Locale.CreateLocale)
                .ToList();
        }
    }

    public class LocalizedStringDatabase
    {
        private readonly Dictionary<(string, string), StringTable> tables = new();

        /// <summary>The selected locale's table, read once from its file.</summary>
        public StringTable GetTable(string tableReference)
        {
            var locale = LocalizationSettings.SelectedLocale;
            if (locale == null)
            {
                return null;
            }
            string code = locale.Identifier.Code;
            if (tables.TryGetValue((tableReference, code), out var cached))
            {
                return cached;
            }
            var file = Path.Combine(EngineHost.ResourcesPath, "Localization", tableReference + "_" + code + ".json");
            if (!File.Exists(file))
            {
                return null;
            }
            var culture = locale.Identifier.CultureInfo;
            var table = new StringTable(JObject.Parse(File.ReadAllText(file)).Properties().ToDictionary(
                p => p.Name,
                p => new StringTableEntry(p.Value.Type == JTokenType.String ? (string)p.Value : p.Value.ToString(), culture)));
            tables[(tableReference, code)] = table;
            return table;
        }

        public string GetLocalizedString(string tableReference, string tableEntryReference, params object[] arguments)
        {
            var entry = GetTable(tableReference)?.GetEntry(tableEntryReference);
            if (entry == null)
            {
                return "No translation found for '" + tableEntryReference + "' in " + tableReference;
            }
            return entry.GetLocalizedString(arguments);
        }
    }

    public static class LocalizationSettings
    {
        private static Locale selectedLocale;

        public static ILocalesProvider AvailableLocales { get; private set; } = new LocalesProvider();

        public static LocalizedStringDatabase StringDatabase { get; private set; } = new();

        /// <summary>Until one is set, the system language's locale, else English, else the first available.</summary>
        public static Locale SelectedLocale
        {
            // The startup selectors are never asked here; IStartupLocaleSelector plays no part in
            // this stub, while Unity takes the first locale its configured startup selectors
            // return.
            get => selectedLocale ??= AvailableLocales.GetLocale(Application.systemLanguage)
                ?? AvailableLocales.GetLocale("en")
                ?? AvailableLocales.Locales.FirstOrDefault();
            // Setting only stores the locale. Unity's setter also raises SelectedLocaleChanged,
            // which this stub does not declare.
            set => selectedLocale = value;
        }

        internal static void ResetState()
        {
            AvailableLocales = new LocalesProvider();
            StringDatabase = new LocalizedStringDatabase();
            selectedLocale = null;
        }
    }
}
