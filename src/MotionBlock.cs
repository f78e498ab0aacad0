/*
 * One motion's settings. SceneJson.Motions keys each MotionChunk by motionName, so two motions
 * with the same name make ToDictionary throw.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ALVERIX.VketCloudSDK.Builder.Model
{
    public class MotionBlock
    {
        public string motionName;
        public bool loop;
        public TextAsset hem;
        public bool drawcircleshadow;
        public bool collisiondetection;
        public bool isUseAction;
        public List<IAction> actions = new List<IAction>();
    }
}
