using UnityEngine;

namespace ALVERIX.VketCloudSDK.Builder.Components
{
    /// <summary>The area below which a player is despawned: its position, rotation and X/Z size.</summary>
    public class DespawnHeightSetting : MonoBehaviour
    {
        public Vector3 areaSize;
    }
}
