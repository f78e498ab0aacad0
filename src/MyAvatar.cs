/*
 * Settings for players' own avatars: the use flag, a filter typed by MyAvatarChunk, and lists of
 * motions, emotions and objects, all starting non-null.
 */
using System.Collections.Generic;
using ALVERIX.VketCloudSDK.Pipeline;

namespace ALVERIX.VketCloudSDK.Builder.Model
{
    public class MyAvatar
    {
        public bool use;
        public MyAvatarChunk.Filter filter = new MyAvatarChunk.Filter();
        public List<MotionBlock> motions = new List<MotionBlock>();
        public List<EmotionBlock> emotions = new List<EmotionBlock>();
        public List<ObjectOnAvatar> objects = new List<ObjectOnAvatar>();
    }
}
