/*
 * Holds the base world options; PrintSetting reads version, debugmode, heoScripts, physicEngine
 * and voiceAttenuation. The lists and chunks start non-null, and worldName starts empty.
 */
using System.Collections.Generic;
using ALVERIX.VketCloudSDK.Pipeline;
using UnityEngine;

namespace ALVERIX.VketCloudSDK.Builder.Components
{
    public class BaseSetting
    {
        public int version;
        public string worldName = "";
        public bool debugmode;
        public bool useAvatarClick;
        public bool VRMDrop;
        public bool occlusionCulling;
        public bool useGamePad;
        public List<TextAsset> heoScripts = new List<TextAsset>();
        public PhysicsChunk physicEngine = new PhysicsChunk();
        public VoiceattenuationChunk voiceAttenuation = new VoiceattenuationChunk();
    }
}
