/*
 * Converts a deserialized world configuration into the SDK's editor setting objects.
 * WorldChunk.Apply copies scalar values into the sections of a VketCloudSetting. The SettingHelper
 * extension methods turn arrays and dictionaries of scripts, dummy avatars, avatars, motions,
 * emotions and avatar objects into editor-side lists. Every file name is resolved through the same
 * ImportProcessSystemFileManager. Actions are built by reflection: ACTIONS maps lower-cased
 * IAction class names to types, and InstanceIAction fills a new instance's public fields from a
 * dictionary.
 */
using UnityEngine;
using System;
using ALVERIX.VketCloudSDK.Builder;
using System.IO;
using System.Collections.Generic;
using ALVERIX.VketCloudSDK.Builder.Model;
using ALVERIX.VketCloudSDK.Builder.Components;
using Newtonsoft.Json.Linq;
using System.Linq;
using System.Reflection;
using UnityEditor;
using Newtonsoft.Json;

namespace ALVERIX.VketCloudSDK.Pipeline {
    public static class SettingHelper {
        /// <summary>
        /// Lazily built cache shared by every caller; stays null until ACTIONS is first read.
        /// </summary>
        private static Dictionary<string, Type> _ACTIONS;
        public static Dictionary<string, Type> ACTIONS {
            get {
                if (_ACTIONS == null) {
                    // Scans every loaded assembly, so any class implementing IAction can be
                    // created from its name.
                    var types = AppDomain.CurrentDomain.GetAssemblies()
                       .SelectMany(s => s.GetTypes())
                       .Where(p => typeof(IAction).IsAssignableFrom(p) && p.IsClass)
                       .ToList();

                    _ACTIONS = new Dictionary<string, Type>();
                    foreach (var type in types) {
                        // Dictionary.Add throws ArgumentException if two IAction classes have
                        // names that differ only in case. InstanceIAction looks keys up without
                        // lowering them, so action type strings must already be lower case to
                        // match.
                        _ACTIONS.Add(type.Name.ToLower(), type);
                    }
                }

                return _ACTIONS;
            }
        }


        /// <summary>
        /// Builds one MotionBlock per dictionary entry, and the entry's key becomes its motionName.
        /// </summary>
        public static List<MotionBlock> ToMotionList(this Dictionary<string, MotionChunk> motions, ImportProcessSystemFileManager fm) {
            var dest = new List<MotionBlock>();
            var keys = new List<string>(motions.Keys);
            foreach (var key in keys) {
                var chunk = motions[key];
                var data = new MotionBlock {
                    motionName = key,
                    loop = chunk.loop,
                    hem = fm.AssetGetFile<TextAsset>(chunk.filename),
                    drawcircleshadow = chunk.drawcircleshadow,
                    collisiondetection = chunk.collisiondetection
                };

                // chunk.actions must be non-null; an empty collection yields no actions.
                foreach (var a in chunk.actions) {
                    data.actions.Add(InstanceIAction(a));
                }

                // isUseAction is set only when at least one action was built; otherwise it keeps
                // MotionBlock's initial value.
                if (data.actions.Count > 0) {
                    data.isUseAction = true;
                }

                dest.Add(data);
            }
            return dest;
        }

        /// <summary>
        /// Works like ToMotionList, but its input is an ordered list with no names, so the output
        /// keeps the input order.
        /// </summary>
        public static List<EmotionBlock> ToEmotionList(this List<EmotionChunk> emotions, ImportProcessSystemFileManager fm) {
            var dest = new List<EmotionBlock>();
            foreach (var ec in emotions) {
                var data = new EmotionBlock {
                    loop = ec.loop,
                    hem = fm.AssetGetFile<TextAsset>(ec.filename)
                };

                foreach(var a in ec.actions) {
                    data.actions.Add(InstanceIAction(a));
                }

                if(data.actions.Count > 0) {
                    data.isUseAction = true;
                }

                dest.Add(data);
            }

            return dest;
        }

        /// <summary>
        /// Each entry is a loosely typed dictionary, and each of its keys is optional; a missing
        /// key leaves that member of ObjectOnAvatar unset.
        /// </summary>
        public static List<ObjectOnAvatar> ToObjectList(this Dictionary<string, object>[] objects, ImportProcessSystemFileManager fm) {
            var dest = new List<ObjectOnAvatar>();
            foreach(var o in objects) {
                var data = new ObjectOnAvatar();
                if (o.ContainsKey("name")) data.name = (string)o["name"];
                // Enum.Parse is case-sensitive here and throws if the string names no ObjectType
                // member.
                if(o.ContainsKey("type")) data.objecttype = (ObjectType)Enum.Parse(typeof(ObjectType), (string)o["type"]);
                if(o.ContainsKey("pos")) {
                    // Nested JSON arrays inside a Dictionary<string, object> come back from
                    // Json.NET as JArray. Each element is cast to float, so [1, 2, 3] becomes {1f,
                    // 2f, 3f} before the conversion to Vector3.
                    JArray posArray = (JArray)o["pos"];
                    var position = posArray.ToArray().Select(x => (float)x).ToArray();
                    data.posInEditor = position.ToVector3();
                }

                if (o.ContainsKey("rotate")) {
                    JArray rotateArray = (JArray)o["rotate"];
                    var rotation = rotateArray.ToArray().Select(x => (float)x).ToArray();
                    data.rotateInEditor = rotation.ToVector3();
                }

                // Only heo and hep objects load a file. A missing or empty filename leaves
                // heoOrHep unassigned, and other types ignore filename entirely.
                switch (data.objecttype) {
                    case ObjectType.heo: case ObjectType.hep:
                        string filename = o.ContainsKey("filename") ? (string)o["filename"] : null;
                        if (string.IsNullOrEmpty(filename)) break;
                        data.heoOrHep = fm.AssetGetFile<TextAsset>(filename);
                        break;

                    default:
                        break;
                }
                dest.Add(data);
            }

            return dest;
        }


        /// <summary>
        /// Yields one DummyAvatar per entry, each constructed from the TextAsset resolved from its
        /// filename.
        /// </summary>
        public static List<DummyAvatar> ToDummyAvatar(this DummyAvatarJson[] dummyavatars, ImportProcessSystemFileManager fm) {
            List<DummyAvatar> dest = new List<DummyAvatar>();

            foreach(var da in dummyavatars) {
                var textasset = fm.AssetGetFile<TextAsset>(da.filename);
                var data = new DummyAvatar(textasset);
                dest.Add(data);
            }

            return dest;
        }

        /// <summary>
        /// Creates one AvatarFile ScriptableObject per chunk, fills it from the chunk, and saves it
        /// as an asset so the returned list refers to persisted objects.
        /// </summary>
        public static List<AvatarFile> ToAvatar(this AvatarChunk[] avatars, ImportProcessSystemFileManager fm) {
            List<AvatarFile> dest = new List<AvatarFile>();
            // The position in the array names the asset, so the first chunk becomes
            // AvatarFile_0.asset and the second AvatarFile_1.asset.
            int i = 0;
            foreach(var ac in avatars) {
                AvatarFile data = ScriptableObject.CreateInstance<AvatarFile>();

                data.id = ac.id;
                // The emotions, motions and objects of the avatar go through the sibling
                // converters, using the same file manager.
                data.emotions = ac.emotions.ToList().ToEmotionList(fm);
                data.motions = ac.motions.ToMotionList(fm);
                data.objectOnAvatars = ac.objects.ToObjectList(fm);
                data.thumbnail = fm.AssetGetFile<Texture2D>(ac.thumbnail_url);
                data.en_thumbnail = fm.AssetGetFile<Texture2D>(ac.en_thumbnail_url);
                data.vrm = fm.AssetGetFile<TextAsset>(ac.filename);

                // Runs after every field is assigned, so the saved asset holds the converted data;
                // the file goes directly under fm.DestPath.
                AssetDatabase.CreateAsset(data, Path.Combine(fm.DestPath, $"AvatarFile_{i}.asset"));
                dest.Add(data);
                i++;
            }


            return dest;
        }

        /// <summary>
        /// Resolves each script path to a TextAsset, keeping the order of scriptsPath.
        /// </summary>
        public static List<TextAsset> ToScriptList(this string[] scriptsPath, ImportProcessSystemFileManager fm) {
            var dest = new List<TextAsset>();
            foreach(var s in scriptsPath) {
                var script = fm.AssetGetFile<TextAsset>(s);
                dest.Add(script);
            }
            return dest;
        }

        /// <summary>
        /// The dictionary must contain a string "type" key. ACTIONS[type] throws
        /// KeyNotFoundException for an unregistered name, and Activator.CreateInstance needs a
        /// public parameterless constructor.
        /// </summary>
        public static IAction InstanceIAction(Dictionary<string,object> action) {
            string type = (string)action["type"];

            var instance = (IAction)Activator.CreateInstance(ACTIONS[type]);
            var fields = instance.GetType().GetFields();
            foreach (var field in fields) {
                // Fields marked JsonIgnore are never set, even when the dictionary has a matching
                // key.
                if (field.GetCustomAttribute<JsonIgnoreAttribute>() != null) continue;
                if(action.ContainsKey(field.Name)) {
                    var value = action[field.Name];
                    // Json.NET deserializes whole numbers into object slots as Int64, which
                    // SetValue will not store in an int field. Convert.ToInt32 narrows them, for
                    // example 5L becomes 5, and throws OverflowException outside the int range.
                    if(field.FieldType == typeof(int)) {
                        field.SetValue(instance, Convert.ToInt32(value));
                    } else {
                        // Any other field receives the raw value, which SetValue accepts only if
                        // its runtime type can be assigned to the field type.
                        field.SetValue(instance, value);
                    }
                }
            }

            return instance;
        }
    }

    /// <summary>
    /// Holds the voice attenuation switch and distance range; ApplyBase copies it into
    /// BaseSetting.voiceAttenuation.
    /// </summary>
    public class VoiceattenuationChunk {
        public bool use;
        public float maxdistance;
        public float mindistance;
    }

    /// <summary>
    /// Mirrors the world JSON, with lower-case field names matching its keys. Apply copies it into
    /// a VketCloudSetting.
    /// </summary>
    public class WorldChunk {
        public string[] scripts;
        public string spatiumcode;
        public MyAvatarChunk myavatar;
        public bool avatariconshow;
        public DummyAvatarJson[] dummyavatars;
        public AvatarChunk[] avatars;
        public CameraChunk camera;
        public float raycastmaxdistance;
        public RenderingChunk rendering;
        public PlayerChunk player;
        public int version;
        public PhysicsChunk physics;
        public VoiceattenuationChunk voiceattenuation;
        public string worldname;
        public bool debugmode;
        public bool useavatarclick;
        public bool vrmdrop;
        public bool occlusionculling;
        public bool usegamepad;
        public Dictionary<string,object>[] spawns;
        public Dictionary<string,object>[] items;

        /// <summary>
        /// The nested chunks and the setting sections must all be non-null. The avatar step writes
        /// asset files as a side effect.
        /// </summary>
        public void Apply(VketCloudSetting setting, ImportProcessSystemFileManager fm) {
            setting.scripts = scripts.ToList();
            ApplyBase(setting.BaseSetting, fm);
            ApplyCamera(setting.WorldCameraSetting);
            ApplyAvatar(setting.AvatarFieldSetting, fm);
            ApplyRendering(setting.RenderingSetting);

            // The player's own avatar settings are delegated to the MyAvatarChunk.
            this.myavatar.Apply(setting.myavatar, fm);
        }

        void ApplyBase(BaseSetting setting, ImportProcessSystemFileManager fm) {
            setting.version = version;
            setting.worldName = worldname;
            setting.debugmode = debugmode;
            setting.useAvatarClick = useavatarclick;
            setting.VRMDrop = vrmdrop;
            setting.occlusionCulling = occlusionculling;
            setting.useGamePad = usegamepad;
            // Resolves the same script paths that Apply stores as strings, so the setting holds
            // both the raw paths and the loaded TextAssets.
            setting.heoScripts = SettingHelper.ToScriptList(scripts, fm);


            // physics
            setting.physicEngine.use = physics.use;

            // voice
            setting.voiceAttenuation.use = voiceattenuation.use;
            setting.voiceAttenuation.maxdistance = voiceattenuation.maxdistance;
            setting.voiceAttenuation.mindistance = voiceattenuation.mindistance;

        }

        /// <summary>
        /// Copies the raycast distance and the third-person camera values field by field.
        /// </summary>
        void ApplyCamera(WorldCameraSetting setting) {
            setting.raycastmaxdistance = raycastmaxdistance;
            setting.cameraSetting.tpsfaroffsety = camera.tpsfaroffsety;
            setting.cameraSetting.tpsnearoffsety = camera.tpsnearoffsety;
            setting.cameraSetting.smoothing = camera.smoothing;
            setting.cameraSetting.photoradius = camera.photoradius;
            setting.cameraSetting.tpspitchmaxangle = camera.tpspitchmaxangle;
            setting.cameraSetting.tpsmaxdistance = camera.tpsmaxdistance;
            setting.cameraSetting.defaulttpsadjusttype = camera.defaulttpsadjusttype;
        }

        void ApplyAvatar(AvatarSetting setting, ImportProcessSystemFileManager fm) {
            setting.avatariconshow = this.avatariconshow;
            setting.dummyavatars = SettingHelper.ToDummyAvatar(dummyavatars, fm);
            // Each avatar in the list has already been saved as an asset by ToAvatar.
            setting.avatars = SettingHelper.ToAvatar(avatars, fm);
        }

        /// <summary>
        /// Copies the base lighting, bloom, light scattering, IBL and SSAO values field by field;
        /// the nested objects on both sides must already exist.
        /// </summary>
        void ApplyRendering(RenderingSetting setting) {
            // Rendering
            setting.rendering.pbr = rendering.pbr;

            setting.rendering.lightdir = rendering.lightdir;
            setting.rendering.lightcolor = rendering.lightcolor;

            setting.rendering.bgcolor = rendering.bgcolor;
            setting.rendering.lightintensity = rendering.lightintensity;
            setting.rendering.lightmapintensity = rendering.lightmapintensity;
            setting.rendering.fadeintime = rendering.fadeintime;
            setting.rendering.shadowtype = rendering.shadowtype;
            setting.rendering.shadowbias = rendering.shadowbias;
            setting.rendering.shadowareasize = rendering.shadowareasize;
            setting.rendering.shadowfadesize = rendering.shadowfadesize;
            setting.rendering.projectionnear = rendering.projectionnear;
            setting.rendering.projectionfar = rendering.projectionfar;
            setting.rendering.projectiondeg = rendering.projectiondeg;

            // Bloom 
            setting.rendering.bloom.use = rendering.bloom.use;
            setting.rendering.bloom.intensity = rendering.bloom.intensity;
            setting.rendering.bloom.threshold = rendering.bloom.threshold;

            // Sky Scattering
            setting.rendering.lightscattering.use = rendering.lightscattering.use;
            setting.rendering.lightscattering.betar = rendering.lightscattering.betar;
            setting.rendering.lightscattering.betam = rendering.lightscattering.betam;
            setting.rendering.lightscattering.g = rendering.lightscattering.g;
            setting.rendering.lightscattering.distance = rendering.lightscattering.distance;
            setting.rendering.lightscattering.lightcolor = rendering.lightscattering.lightcolor;
            setting.rendering.lightscattering.suncolor = rendering.lightscattering.suncolor;

            // IBL
            var ibl = setting.rendering.ibl;
            ibl.use = rendering.ibl.use;
            ibl.ibldiffuse = rendering.ibl.ibldiffuse;
            ibl.iblspecular = rendering.ibl.iblspecular;
            ibl.ibldiffusesize = rendering.ibl.ibldiffusesize;
            ibl.iblspecularsize = rendering.ibl.iblspecularsize;
            ibl.iblspecularmipmapcount = rendering.ibl.iblspecularmipmapcount;

            // SSAO
            var ssao = setting.rendering.ssao;
            ssao.use = rendering.ssao.use;
            ssao.radius = rendering.ssao.radius;
            ssao.selfshadowcounter = rendering.ssao.selfshadowcounter;
            ssao.attenuation = rendering.ssao.attenuation;
            ssao.minz = rendering.ssao.minz;
            ssao.colbleed = rendering.ssao.colbleed;
            ssao.aoratio = rendering.ssao.aoratio;
            ssao.hsp = rendering.ssao.hsp;
            ssao.fakebloom = rendering.ssao.fakebloom;
        }
    }
}
