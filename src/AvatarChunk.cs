/*
 * Holds avatar settings in two plain data classes; MyAvatarChunk also copies its values onto a
 * MyAvatar, turning its motions, emotions and objects into SDK lists through SettingHelper with
 * the import file manager.
 */
using System.Collections.Generic;
using System.Linq;

using ALVERIX.VketCloudSDK.Builder;
using ALVERIX.VketCloudSDK.Builder.Components;
using ALVERIX.VketCloudSDK.Builder.Model;



namespace ALVERIX.VketCloudSDK.Pipeline
{
    public class AvatarChunk
    {
        public int id;
        public float height;

        public EmotionChunk[] emotions;
        public Dictionary<string,object>[] objects;

        public string filename;

        public string thumbnail_url;
        public string en_thumbnail_url;

        public Dictionary<string, MotionChunk> motions;
        
    }

    public class MyAvatarChunk
    {
        public class Filter
        {
            public bool nsfw;
            public int polygon;
        }

        public bool use;
        public Filter filter;

        public EmotionChunk[] emotions;
        public Dictionary<string,object>[] objects;
        public Dictionary<string, MotionChunk> motions;

        /// <summary>
        /// The file manager is passed on so SettingHelper can resolve files in the copied data;
        /// filter, emotions and myavatar.filter must all be set, since each is dereferenced without
        /// a null check and a null throws.
        /// </summary>
        public void Apply(MyAvatar myavatar,ImportProcessSystemFileManager fm)
        {
            myavatar.use = this.use;
            myavatar.filter.polygon = this.filter.polygon;
            myavatar.filter.nsfw = this.filter.nsfw;
            myavatar.motions = SettingHelper.ToMotionList(this.motions, fm);
            myavatar.emotions = SettingHelper.ToEmotionList(emotions.ToList(),fm);
            myavatar.objects = SettingHelper.ToObjectList(this.objects,fm);
        }
    }
}
