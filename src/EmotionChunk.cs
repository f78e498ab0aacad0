/*
 * Holds one emotion entry, made of a loop flag, action dictionaries and a file name;
 * MyAvatarChunk.Apply converts arrays of these.
 */
using System.Collections.Generic;
using ALVERIX.VketCloudSDK.Builder;
using ALVERIX.VketCloudSDK.Builder.Components;


namespace ALVERIX.VketCloudSDK.Pipeline
{
    public class EmotionChunk
    {
        public bool loop;
        public Dictionary<string,object>[] actions;
        public string filename;
        
    }
}
