/*
 * Holds rendering settings as public fields, covering light, background, shadow and projection
 * values. Bloom, Lightscattering, Ibl and Ssao are nested classes, each with its own use flag and
 * parameters, kept in reference fields. The class has no behaviour of its own.
 */
using UnityEngine;

using ALVERIX.VketCloudSDK.Builder.Components;

namespace ALVERIX.VketCloudSDK.Pipeline
{
    public class RenderingChunk
    {
        public bool pbr;
        public float[] lightdir;
        public float[] lightcolor;
        public float[] bgcolor;
        public float lightintensity;
        public float lightmapintensity;
        public float fadeintime;
        
        public string shadowtype;
        public float shadowbias;
        public float shadowareasize;
        public float shadowfadesize;
        
        public float projectionnear;
        public float projectionfar;
        public float projectiondeg;

        /// <summary>
        /// None of the four group fields has an initializer, so each stays null until something
        /// assigns it, and reading a member such as bloom.use needs that object present.
        /// </summary>
        public Bloom bloom;
        public Lightscattering lightscattering;
        public Ibl ibl;
        public Ssao ssao;

        public class Bloom
        {
            public bool use;
            public float intensity;
            public float threshold;
        }
        public class Lightscattering
        {
            public bool use;
            public float betar;
            public float betam;
            public float g;
            public float distance;
            public float[] lightcolor;
            public float[] suncolor;
        }
        public class Ibl
        {
            public bool use;
            public string ibldiffuse;
            public string iblspecular;
            public int ibldiffusesize;
            public int iblspecularsize;
            public int iblspecularmipmapcount;
        }
        public class Ssao
        {
            public bool use;
            public float radius;
            public float selfshadowcounter;
            public float attenuation;
            public float minz;
            public float colbleed;
            public float aoratio;
            public bool hsp;
            public bool fakebloom;
        }
    }
}
