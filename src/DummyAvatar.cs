/*
 * Wraps one TextAsset given at construction; PrintSetting prints its asset path.
 */
using UnityEngine;

namespace ALVERIX.VketCloudSDK.Builder.Model
{
    public class DummyAvatar
    {
        public TextAsset file;

        public DummyAvatar(TextAsset file)
        {
            this.file = file;
        }
    }
}
