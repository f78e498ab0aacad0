using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace ALVERIX.VketCloudSDK.Core
{
    public static class HEOJsonUtility
    {
        /// <summary>Writes the dictionary as indented JSON, making the folder when it is missing.</summary>
        public static void WriteJson(Dictionary<string, object> properties, string path)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, JsonConvert.SerializeObject(properties, Formatting.Indented));
        }
    }
}
