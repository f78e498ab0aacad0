/*
 * Holds the world's settings as serialisable fields and exposes them as JsonableProperty keys of
 * the scene JSON. Most keys read straight through to the nested setting objects. Scripts,
 * dummyavatars and myavatar instead read private fields that SetLatestJsonableValue fills by
 * exporting the referenced files through SceneJson. That method must run before those keys are
 * read, or they keep the empty arrays set at construction and myavatar stays null.
 */
using System.Collections.Generic;
using System.Linq;
using ALVERIX.VketCloudSDK.Builder.Model;
using ALVERIX.VketCloudSDK.Pipeline;
using UnityEngine;

namespace ALVERIX.VketCloudSDK.Builder.Components
{
    /// <summary>
    /// The world's settings. Each JsonableProperty is one key of the scene JSON, shaped as
    /// WorldChunk reads it, so that a release built from a scene imports back into the same values.
    /// </summary>
    public class VketCloudSetting : MonoBehaviour, IJsonable
    {
        public List<string> scripts = new List<string>();
        public BaseSetting BaseSetting = new BaseSetting();
        public WorldCameraSetting WorldCameraSetting = new WorldCameraSetting();
        public AvatarSetting AvatarFieldSetting = new AvatarSetting();
        public RenderingSetting RenderingSetting = new RenderingSetting();
        public MyAvatar myavatar = new MyAvatar();
        public string icoFilePath;

        private string[] _scripts = new string[0];
        private DummyAvatarJson[] _dummyavatars = new DummyAvatarJson[0];
        /// <summary>
        /// This is null until SetLatestJsonableValue first runs, so MyAvatarJson gives null before
        /// then.
        /// </summary>
        private MyAvatarChunk _myavatar;

        /// <summary>
        /// This is an alias: setting worldname writes BaseSetting.worldName, which the worldname
        /// key reads back.
        /// </summary>
        public string worldname { get => BaseSetting.worldName; set => BaseSetting.worldName = value; }

        public RenderingSetting.Rendering rendering => RenderingSetting.rendering;

        /// <summary>Names the files that the settings refer to and copies them below data/.</summary>
        public void SetLatestJsonableValue(bool isUpload)
        {
            // Null entries are dropped first, so heoScripts with three slots and one empty gives
            // two names. Each name is what SceneJson.ExportFile returns for that file under
            // "Field".
            _scripts = BaseSetting.heoScripts.Where(s => s != null).Select(s => SceneJson.ExportFile(s, "Field", isUpload)).ToArray();
            // There is one entry per dummy avatar, in order, carrying only its exported file name.
            _dummyavatars = AvatarFieldSetting.dummyavatars.Select(d => new DummyAvatarJson { filename = SceneJson.ExportFile(d.file, "Avatar", isUpload) }).ToArray();
            // A new chunk is built on each call: use and filter are copied as they stand, while
            // motions, emotions and objects go through SceneJson with the same isUpload flag.
            _myavatar = new MyAvatarChunk
            {
                use = myavatar.use,
                filter = myavatar.filter,
                motions = SceneJson.Motions(myavatar.motions, isUpload),
                emotions = SceneJson.Emotions(myavatar.emotions, isUpload),
                objects = SceneJson.Objects(myavatar.objects, isUpload),
            };
        }

        /// <summary>
        /// Apart from scripts, dummyavatars and myavatar, each key reads the nested setting objects
        /// at the moment it is read, so edits show without calling SetLatestJsonableValue.
        /// </summary>
        [JsonableProperty("scripts")] public string[] Scripts => _scripts;
        [JsonableProperty("worldname")] public string WorldName => worldname;
        [JsonableProperty("version")] public int Version => BaseSetting.version;
        [JsonableProperty("debugmode")] public bool DebugMode => BaseSetting.debugmode;
        [JsonableProperty("useavatarclick")] public bool UseAvatarClick => BaseSetting.useAvatarClick;
        [JsonableProperty("vrmdrop")] public bool VrmDrop => BaseSetting.VRMDrop;
        [JsonableProperty("occlusionculling")] public bool OcclusionCulling => BaseSetting.occlusionCulling;
        [JsonableProperty("usegamepad")] public bool UseGamePad => BaseSetting.useGamePad;
        [JsonableProperty("physics")] public PhysicsChunk Physics => BaseSetting.physicEngine;
        [JsonableProperty("voiceattenuation")] public VoiceattenuationChunk VoiceAttenuation => BaseSetting.voiceAttenuation;
        [JsonableProperty("camera")] public CameraChunk Camera => WorldCameraSetting.cameraSetting;
        [JsonableProperty("raycastmaxdistance")] public float RaycastMaxDistance => WorldCameraSetting.raycastmaxdistance;
        [JsonableProperty("avatariconshow")] public bool AvatarIconShow => AvatarFieldSetting.avatariconshow;
        [JsonableProperty("dummyavatars")] public DummyAvatarJson[] DummyAvatars => _dummyavatars;
        // The build turns these files into AvatarBlocks.
        [JsonableProperty("avatars")] public List<AvatarFile> Avatars => AvatarFieldSetting.avatars;
        [JsonableProperty("rendering")] public RenderingSetting.Rendering Rendering => rendering;
        [JsonableProperty("myavatar")] public MyAvatarChunk MyAvatarJson => _myavatar;
    }
}
