using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace ALVERIX.VketCloudSDK.Core
{
    /// <summary>
    /// The editor's texts by key, read once from Resources/Translations.json. An unknown key gives
    /// the key itself.
    /// </summary>
    public static class TranslationDatabase
    {
        private static Dictionary<string, string> _table;

        public static string GetTranslation(string key)
        {
            _table ??= JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(Path.Combine(PathManager.ResourcesFolderPath, "Translations.json")));
            return _table.TryGetValue(key, out var text) ? text : key;
        }
    }
}
