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
    public struct LocaleIdentifier : IEquatable<LocaleIdentifier>
    {
        private static readonly Dictionary<SystemLanguage, string> languageCodes = new Dictionary<SystemLanguage, string>
        {
            { SystemLanguage.Afrikaans, "af" }, { SystemLanguage.Arabic, "ar" }, { SystemLanguage.Basque, "eu" },
            { SystemLanguage.Belarusian, "be" }, { SystemLanguage.Bulgarian, "bg" }, { SystemLanguage.Catalan, "ca" },
            { SystemLanguage.Chinese, "zh-CN" }, { SystemLanguage.Czech, "cs" }, { SystemLanguage.Danish, "da" },
            { SystemLanguage.Dutch, "nl" }, { SystemLanguage.English, "en" }, { SystemLanguage.Estonian, "et" },
            { SystemLanguage.Faroese, "fo" }, { SystemLanguage.Finnish, "fi" }, { SystemLanguage.French, "fr" },
            { SystemLanguage.German, "de" }, { SystemLanguage.Greek, "el" }, { SystemLanguage.Hebrew, "he" },
            { SystemLanguage.Hungarian, "hu" }, { SystemLanguage.Icelandic, "is" }, { SystemLanguage.Indonesian, "id" },
            { SystemLanguage.Italian, "it" }, { SystemLanguage.Japanese, "ja" }, { SystemLanguage.Korean, "ko" },
            { SystemLanguage.Latvian, "lv" }, { SystemLanguage.Lithuanian, "lt" }, { SystemLanguage.Norwegian, "no" },
            { SystemLanguage.Polish, "pl" }, { SystemLanguage.Portuguese, "pt" }, { SystemLanguage.Romanian, "ro" },
            { SystemLanguage.Russian, "ru" }, { SystemLanguage.SerboCroatian, "hr" }, { SystemLanguage.Slovak, "sk" },
            { SystemLanguage.Slovenian, "sl" }, { SystemLanguage.Spanish, "es" }, { SystemLanguage.Swedish, "sv" },
            { SystemLanguage.Thai, "th" }, { SystemLanguage.Turkish, "tr" }, { SystemLanguage.Ukrainian, "uk" },
            { SystemLanguage.Vietnamese, "vi" }, { SystemLanguage.ChineseSimplified, "zh-Hans" },
            { SystemLanguage.ChineseTraditional, "zh-Hant" }, { SystemLanguage.Hindi, "hi" }, { SystemLanguage.Unknown, "" },
        };

        private readonly string code;

        public LocaleIdentifier(string code)
        {
            this.code = code ?? "";
        }

        public LocaleIdentifier(CultureInfo culture) : this(culture?.Name)
        {
        }

        public LocaleIdentifier(SystemLanguage systemLanguage)
            : this(languageCodes.TryGetValue(systemLanguage, out var code) ? code : "")
        {
        }

        public string Code => code ?? "";

        public CultureInfo CultureInfo
        {
            get
            {
                try
                {
                    return string.IsNullOrEmpty(Code) ? null : CultureInfo.GetCultureInfo(Code);
                }
                catch (CultureNotFoundException)
                {
                    return null;
                }
            }
        }

        public static implicit operator LocaleIdentifier(string code) => new LocaleIdentifier(code);

        public static implicit operator LocaleIdentifier(CultureInfo culture) => new LocaleIdentifier(culture);

        public static implicit operator LocaleIdentifier(SystemLanguage systemLanguage) => new LocaleIdentifier(systemLanguage);

        public bool Equals(LocaleIdentifier other)
        {
            return string.Equals(Code, other.Code, StringComparison.OrdinalIgnoreCase);
        }

        public override bool Equals(object obj)
        {
            return obj is LocaleIdentifier other && Equals(other);
        }

        public override int GetHashCode()
        {
            return StringComparer.OrdinalIgnoreCase.GetHashCode(Code);
        }

        public static bool operator ==(LocaleIdentifier lhs, LocaleIdentifier rhs) => lhs.Equals(rhs);

        public static bool operator !=(LocaleIdentifier lhs, LocaleIdentifier rhs) => !lhs.Equals(rhs);

        public override string ToString()
        {
            var culture = CultureInfo;
            return culture != null ? culture.EnglishName + "(" + Code + ")" : Code;
        }
    }

    public class Locale : ScriptableObject
    {
        public LocaleIdentifier Identifier { get; set; }

        public string LocaleName
        {
            get => name;
            set => name = value;
        }

        public static Locale CreateLocale(LocaleIdentifier identifier)
        {
            var locale = CreateInstance<Locale>();
            locale.Identifier = identifier;
            locale.LocaleName = identifier.ToString();
            return locale;
        }

        public static Locale CreateLocale(string code)
        {
            return CreateLocale(new LocaleIdentifier(code));
        }

        public override string ToString()
        {
            return LocaleName;
        }
    }
}

namespace UnityEngine.Localization.Tables
{
    public class StringTableEntry
    {
        internal StringTableEntry(StringTable table, string key, string value)
        {
            Table = table;
            Key = key;
            Value = value;
        }

        public StringTable Table { get; }

        public string Key { get; }

        public string Value { get; set; }

        public string GetLocalizedString()
        {
            return Value;
        }

        public string GetLocalizedString(params object[] args)
        {
            if (args == null || args.Length == 0)
            {
                return Value;
            }
            return string.Format(Table.LocaleIdentifier.CultureInfo ?? CultureInfo.InvariantCulture, Value, args);
        }
    }

    public class StringTable
    {
        private readonly Dictionary<string, StringTableEntry> entries = new Dictionary<string, StringTableEntry>();

        internal StringTable(string collectionName, LocaleIdentifier locale, IEnumerable<KeyValuePair<string, string>> values)
        {
            TableCollectionName = collectionName;
            LocaleIdentifier = locale;
            foreach (var pair in values)
            {
                entries[pair.Key] = new StringTableEntry(this, pair.Key, pair.Value);
            }
        }

        public string TableCollectionName { get; }

        public LocaleIdentifier LocaleIdentifier { get; }

        public StringTableEntry GetEntry(string key)
        {
            return key != null && entries.TryGetValue(key, out var entry) ? entry : null;
        }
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

        public Locale GetLocale(LocaleIdentifier id)
        {
            return Locales.FirstOrDefault(l => l.Identifier == id);
        }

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
        private readonly Dictionary<(string, string), StringTable> tables = new Dictionary<(string, string), StringTable>();

        public StringTable GetTable(string tableReference, Locale locale = null)
        {
            locale ??= LocalizationSettings.SelectedLocale;
            if (locale == null || string.IsNullOrEmpty(tableReference))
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
            var json = JObject.Parse(File.ReadAllText(file));
            var table = new StringTable(tableReference, locale.Identifier,
                json.Properties().Select(p => new KeyValuePair<string, string>(p.Name, p.Value.Type == JTokenType.String ? (string)p.Value : p.Value.ToString())));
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
        private static LocalesProvider availableLocales = new LocalesProvider();
        private static LocalizedStringDatabase stringDatabase = new LocalizedStringDatabase();
        private static Locale selectedLocale;

        public static ILocalesProvider AvailableLocales => availableLocales;

        public static LocalizedStringDatabase StringDatabase => stringDatabase;

        public static event Action<Locale> SelectedLocaleChanged;

        /// <summary>Until one is set, the system language's locale, else English, else the first available.</summary>
        public static Locale SelectedLocale
        {
            get
            {
                if (selectedLocale == null)
                {
                    selectedLocale = availableLocales.GetLocale(Application.systemLanguage)
                        ?? availableLocales.GetLocale("en")
                        ?? availableLocales.Locales.FirstOrDefault();
                }
                return selectedLocale;
            }
            set
            {
                if (selectedLocale == value)
                {
                    return;
                }
                selectedLocale = value;
                SelectedLocaleChanged?.Invoke(value);
            }
        }

        internal static void ResetState()
        {
            availableLocales = new LocalesProvider();
            stringDatabase = new LocalizedStringDatabase();
            selectedLocale = null;
            SelectedLocaleChanged = null;
        }
    }
}
