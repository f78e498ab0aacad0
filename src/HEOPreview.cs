using System.Collections.Generic;
using heliodor;
using UnityEngine;

namespace ALVERIX.VketCloudSDK.Builder.Components
{
    /// <summary>Shows a model file in the scene as objects, one for each node of the model.</summary>
    public class HEOPreview
    {
        /// <summary>The previews made so far: the model's root object, its parent and the file.</summary>
        internal static readonly List<(GameObject root, GameObject parent, string path)> previews = new List<(GameObject, GameObject, string)>();

        public GameObject CreateParentObject(Transform parent, string name)
        {
            var parentObject = new GameObject(name);
            parentObject.transform.SetParent(parent);
            return parentObject;
        }

        public void ReadHEOFile(GameObject parent, string path)
        {
            var root = CreateNode(HEOReader.Read(path), parent.transform);
            previews.Add((root, parent, path));
        }

        private GameObject CreateNode(HEONode node, Transform parent)
        {
            var nodeObject = CreateParentObject(parent, node.name);
            nodeObject.transform.SetPositionAndRotation(new Vector3(node.position[0], node.position[1], node.position[2]),
                new Quaternion(node.rotation[0], node.rotation[1], node.rotation[2], node.rotation[3]));
            nodeObject.transform.localScale = new Vector3(node.scale[0], node.scale[1], node.scale[2]);
            foreach (var child in node.children)
            {
                CreateNode(child, nodeObject.transform);
            }
            return nodeObject;
        }
    }
}
