/*
 * Carries camera settings as plain public fields, floats plus one flag and one string, with no
 * behaviour of its own.
 */
using UnityEngine;

using ALVERIX.VketCloudSDK.Builder.Components;

namespace ALVERIX.VketCloudSDK.Pipeline
{
    public class CameraChunk
    {
        public float tpsnearoffsety;
        public float tpsfaroffsety;
        public bool smoothing;
        public float photoradius;
        public float tpspitchmaxangle;
        public float tpsmaxdistance;
        public string defaulttpsadjusttype;
        
    }
}
