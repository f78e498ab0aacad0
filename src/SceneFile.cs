using System.Collections.Generic;

namespace ALVERIX.VketCloudSDK.Pipeline
{
    public class SceneFile
    {
        /// <summary>
        /// Starts empty rather than null, so callers can add entries without checking for null
        /// first.
        /// </summary>
        public Dictionary<string, object> Properties { get; set; } = new Dictionary<string, object>();
    }
}
