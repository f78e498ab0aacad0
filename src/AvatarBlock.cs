/*
 * Builds an avatar entry for the scene JSON, shaped as AvatarChunk, from the parts an avatar asset
 * holds. The constructor copies the vrm, the thumbnails, the motion and emotion files and the
 * object models below data/ through SceneJson.ExportFile, and stores their relative paths. The
 * upload flag is kept so that SetHrmFilePath, called later, copies the optional hrm files to the
 * same Release or Upload side.
 */
using System.Collections.Generic;
using ALVERIX.VketCloudSDK.Pipeline;
using Newtonsoft.Json;
using UnityEngine;

namespace ALVERIX.VketCloudSDK.Builder.Model
{
    /// <summary>An avatar as the scene JSON holds it, shaped as AvatarChunk; its files are copied below data/.</summary>
    public class AvatarBlock : AvatarChunk
    {
        public string avatar_type;
        public string filemode;
        /// <summary>
        /// A null hrm path is left out of the JSON instead of being written as null.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)] public string hrm_png;
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)] public string hrm_astc;
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)] public string hrm_etc2;

        private readonly bool _isUpload;

        public AvatarBlock(bool isUpload, TextAsset vrm, List<MotionBlock> motions, List<EmotionBlock> emotions, List<ObjectOnAvatar> objectOnAvatars, int index, string avatar_type, float height, Texture2D thumbnail, Texture2D en_thumbnail, string fileMode)
        {
            _isUpload = isUpload;
            id = index;
            this.avatar_type = avatar_type;
            this.height = height;
            filemode = fileMode;
            // An avatar with no vrm asset gets an empty file name, because ExportFile returns an
            // empty string when there is no asset path.
            filename = SceneJson.ExportFile(vrm, "Avatar", isUpload);
            thumbnail_url = SceneJson.ExportFile(thumbnail, "Image", isUpload);
            en_thumbnail_url = SceneJson.ExportFile(en_thumbnail, "Image", isUpload);
            this.motions = SceneJson.Motions(motions, isUpload);
            this.emotions = SceneJson.Emotions(emotions, isUpload);
            objects = SceneJson.Objects(objectOnAvatars, isUpload);
        }

        public void SetHrmFilePath(Object hrmPng, Object hrmAstc, Object hrmEtc2)
        {
            // Each missing hrm object stays null and so drops out of the JSON, unlike the vrm,
            // which becomes an empty string.
            hrm_png = hrmPng != null ? SceneJson.ExportFile(hrmPng, "Avatar", _isUpload) : null;
            hrm_astc = hrmAstc != null ? SceneJson.ExportFile(hrmAstc, "Avatar", _isUpload) : null;
            hrm_etc2 = hrmEtc2 != null ? SceneJson.ExportFile(hrmEtc2, "Avatar", _isUpload) : null;
        }
    }
}
