/*
 * Holds one file name as a public field and nothing else.
 */
using ALVERIX.VketCloudSDK.Builder.Components;
using Newtonsoft.Json;
using ALVERIX.VketCloudSDK.Builder;

namespace ALVERIX.VketCloudSDK.Pipeline
{
    public class DummyAvatarJson
    {
        public string filename;
        
    }
}
