/*
 * One emotion's settings; SceneJson.Emotions turns it into an EmotionChunk and copies hem, putting
 * it under motion/ when the file is outside a data folder.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ALVERIX.VketCloudSDK.Builder.Model
{
    public class EmotionBlock
    {
        public bool loop;
        public TextAsset hem;
        public bool isUseAction;
        public List<IAction> actions = new List<IAction>();
    }
}
