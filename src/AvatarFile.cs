/*
 * Holds one avatar's settings and asset references as a ScriptableObject: the same pieces that the
 * AvatarBlock constructor and SetHrmFilePath take. Its three lists start empty, so they are not
 * null on a new asset.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ALVERIX.VketCloudSDK.Builder.Model
{
    /// <summary>One avatar of the world, kept as an asset of its own.</summary>
    public class AvatarFile : ScriptableObject
    {
        public int id;
        public string avatar_type;
        public float height;
        public string fileMode;
        public TextAsset vrm;
        public Texture2D thumbnail;
        public Texture2D en_thumbnail;
        public Object hrmPng;
        public Object hrmAstc;
        public Object hrmEtc2;
        public List<MotionBlock> motions = new List<MotionBlock>();
        public List<EmotionBlock> emotions = new List<EmotionBlock>();
        public List<ObjectOnAvatar> objectOnAvatars = new List<ObjectOnAvatar>();
    }
}
