/*
 * Carries player settings as public fields; the position and rotation float arrays have no length
 * checks here.
 */
using UnityEngine;
using ALVERIX.VketCloudSDK.Builder.Components;

namespace ALVERIX.VketCloudSDK.Pipeline
{
    public class PlayerChunk
    {
        public float[] pos;
        public float[] rotate;
        public float[] tpsrotate;
        public bool jump;
        public float jumpvelocity;
        public bool crpmode;
        public float movespeed;
        public float movespeedupratio;
        
    }
}
