/*
 * Holds a single use flag for physics settings, nothing more.
 */
using UnityEngine;

using ALVERIX.VketCloudSDK.Builder.Components;

namespace ALVERIX.VketCloudSDK.Pipeline
{
    public class PhysicsChunk
    {
        public bool use;
    }
}
