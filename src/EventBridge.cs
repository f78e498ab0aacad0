using ALVERIX.VketCloudSDK.Builder.Components;
using UnityEngine;

namespace ALVERIX.VketCloudSDK.Core
{
    public static class EventBridge
    {
        /// <summary>
        /// Leaves the objects that every world needs in the scene: one object holding the
        /// VketCloudSetting and the DespawnHeightSetting.
        /// </summary>
        public static void InvokeGenerateEssentialObjects()
        {
            if (Object.FindObjectOfType<VketCloudSetting>() != null)
            {
                return;
            }
            var settings = new GameObject("WorldSettings");
            settings.AddComponent<VketCloudSetting>();
            settings.AddComponent<DespawnHeightSetting>();
        }
    }
}
