using UnityEngine;

namespace ALVERIX.VketCloudSDK.Builder.Model
{
    public static class ModelExtensions
    {
        /// <summary>The first three values as x, y, z.</summary>
        public static Vector3 ToVector3(this float[] values)
        {
            return new Vector3(values[0], values[1], values[2]);
        }
    }
}
