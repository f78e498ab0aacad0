/*
 * Groups the avatar options: avatariconshow, which is marked for the scene JSON, and the dummy and
 * selectable avatar lists, which both start empty.
 */
using System.Collections.Generic;
using ALVERIX.VketCloudSDK.Builder.Model;

namespace ALVERIX.VketCloudSDK.Builder.Components
{
    public class AvatarSetting
    {
        [JsonableProperty]
        public bool avatariconshow { get; set; }

        public List<DummyAvatar> dummyavatars = new List<DummyAvatar>();
        public List<AvatarFile> avatars = new List<AvatarFile>();
    }
}
