// Stand-in for Jotunn (library): CustomLocalization, the translation store, and LocalizationManager.
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Jotunn.Entities;

namespace Jotunn.Entities
{
    public class CustomLocalization
    {
        private readonly Dictionary<string, Dictionary<string, string>> languages = new Dictionary<string, Dictionary<string, string>>();

        // A flat JSON object of token -> text.
        public void AddJsonFile(string language, string fileContent)
        {
            using JsonDocument document = JsonDocument.Parse(fileContent);
            foreach (JsonProperty property in document.RootElement.EnumerateObject())
            {
                AddTranslation(language, property.Name, property.Value.GetString());
            }
        }

        public void AddTranslation(in string language, in string token, string translation)
        {
            if (!languages.TryGetValue(language, out Dictionary<string, string> strings))
            {
                languages[language] = strings = new Dictionary<string, string>();
            }
            strings[token] = translation;
        }

        public bool Contains(in string language, in string token) => languages.TryGetValue(language, out Dictionary<string, string> strings) && strings.ContainsKey(token);

        public IEnumerable<string> GetLanguages() => languages.Keys;

        public IReadOnlyDictionary<string, string> GetTranslations(in string language) => languages.TryGetValue(language, out Dictionary<string, string> strings) ? strings : null;

        public void ClearAll() => languages.Clear();
    }
}

namespace Jotunn.Managers
{
    public class LocalizationManager
    {
        private readonly Dictionary<Assembly, CustomLocalization> localizations = new Dictionary<Assembly, CustomLocalization>();

        public static LocalizationManager Instance { get; } = new LocalizationManager();

        // One store per calling mod.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public CustomLocalization GetLocalization()
        {
            Assembly caller = Assembly.GetCallingAssembly();
            if (!localizations.TryGetValue(caller, out CustomLocalization localization))
            {
                localizations[caller] = localization = new CustomLocalization();
            }
            return localization;
        }

        // English first, then the selected language over it.
        internal void AddTo(Localization localization, string language)
        {
            foreach (CustomLocalization custom in localizations.Values)
            {
                foreach (string name in language == "English" ? new[] { "English" } : new[] { "English", language })
                {
                    foreach (KeyValuePair<string, string> pair in custom.GetTranslations(name) ?? new Dictionary<string, string>())
                    {
                        localization.m_translations[pair.Key] = pair.Value;
                    }
                }
            }
        }
    }
}
