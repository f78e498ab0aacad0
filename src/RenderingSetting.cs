/*
 * Holds the world's rendering options in a nested Rendering class whose fields mirror what
 * RenderingChunk reads. Bloom, lightscattering and ssao reuse RenderingChunk's own types, while
 * ibl uses a subclass. That subclass adds lists of cubemap images that Json.NET skips because of
 * JsonIgnore, so they do not appear in serialized output such as PrintSetting's dump.
 */
using ALVERIX.VketCloudSDK.Pipeline;
using Newtonsoft.Json;

namespace ALVERIX.VketCloudSDK.Builder.Components
{
    public class RenderingSetting
    {
        public Rendering rendering = new Rendering();

        /// <summary>The "rendering" section, shaped as RenderingChunk reads it.</summary>
        public class Rendering
        {
            public bool pbr;
            /// <summary>
            /// The three color and direction arrays start null, unlike the sub-sections below,
            /// which are created with the object.
            /// </summary>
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
            public RenderingChunk.Bloom bloom = new RenderingChunk.Bloom();
            public RenderingChunk.Lightscattering lightscattering = new RenderingChunk.Lightscattering();
            public Ibl ibl = new Ibl();
            public RenderingChunk.Ssao ssao = new RenderingChunk.Ssao();
        }

        /// <summary>The cubemap images are files of the project, copied into data/ibl on upload.</summary>
        public class Ibl : RenderingChunk.Ibl
        {
            /// <summary>
            /// The cubemap lists start as empty arrays, not null.
            /// </summary>
            [JsonIgnore] public string[] cubemap_diffuse = new string[0];
            [JsonIgnore] public string[] cubemap_specular = new string[0];
        }
    }
}
