using UnityEngine;

namespace ALVERIX.VketCloudSDK.Builder.Model
{
    /// <summary>An object carried by an avatar; heo and hep objects name their model file.</summary>
    public class ObjectOnAvatar
    {
        public string name;
        public ObjectType objecttype;
        public Vector3 posInEditor;
        public Vector3 rotateInEditor;
        public TextAsset heoOrHep;
    }
}
