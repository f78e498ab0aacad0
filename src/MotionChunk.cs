/*
 * Holds one motion entry, made of a loop flag, action dictionaries, a file name and two flags.
 */
using System.Collections.Generic;
using ALVERIX.VketCloudSDK.Builder;


namespace ALVERIX.VketCloudSDK.Pipeline
{
    public class MotionChunk
    {
        public bool loop;
        public Dictionary<string,object>[] actions;
        public string filename;

        public bool drawcircleshadow;
        public bool collisiondetection;
        
    }
}
