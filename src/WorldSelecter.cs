using UnityEditor;
using UnityEngine;

namespace ALVERIX.VketCloudSDK.Pipeline
{
    /// <summary>The account's worlds, a button each; a click uploads the scene as that world.</summary>
    public class WorldSelecter : EditorWindow
    {
        Worlds.World[] _worlds;

        public void OnGUI()
        {
            if (_worlds == null)
            {
                return;
            }

            foreach (var world in _worlds)
            {
                if (GUILayout.Button(world._name))
                {
                    this.Close();
                    AssetUploader.WorldUploadCheck(world, IsFreePlan(world));
                }
            }
        }

        /// <summary>A world is on the free plan unless its licence plan has another label.</summary>
        public static bool IsFreePlan(Worlds.World world)
        {
            string label = world._license?._license_plan?._label;
            return string.IsNullOrEmpty(label) || label == "free";
        }

        public static void Init(Worlds worlds)
        {
            WorldSelecter window = EditorWindow.GetWindow<WorldSelecter>();
            window._worlds = worlds._worlds;
        }
    }
}
