using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using ALVERIX.VketCloudSDK.Core;
using ALVERIX.VketCloudSDK.Pipeline;
using Newtonsoft.Json;
using UnityEditor;

namespace ALVERIX.VketCloudSDK.Builder.Model
{
    /// <summary>
    /// Turns the model into the shapes that the scene JSON holds (the chunks that the import reads)
    /// and copies the files that they name below the data folder of the release or the upload.
    /// </summary>
    public static class SceneJson
    {
        /// <summary>
        /// The asset's path below the data/ folder it sits in (as the import lays them out), else
        /// kind/file name; "" without an asset. The file is copied to that path under data/.
        /// </summary>
        public static string ExportFile(UnityEngine.Object asset, string kind, bool isUpload)
        {
            string assetPath = AssetDatabase.GetAssetPath(asset);
            if (string.IsNullOrEmpty(assetPath))
            {
                return "";
            }
            int dataIndex = assetPath.LastIndexOf("/data/");
            string path = dataIndex >= 0 ? assetPath.Substring(dataIndex + "/data/".Length) : kind + "/" + Path.GetFileName(assetPath);
            string dest = Path.Combine(isUpload ? PathManager.GetUploadFolderPath : PathManager.GetReleaseFolderPath, "data", path);
            Directory.CreateDirectory(Path.GetDirectoryName(dest));
            File.Copy(assetPath, dest, true);
            return path;
        }

        public static Dictionary<string, MotionChunk> Motions(List<MotionBlock> motions, bool isUpload)
        {
            return motions.ToDictionary(m => m.motionName, m => new MotionChunk
            {
                loop = m.loop,
                actions = Actions(m.actions),
                filename = ExportFile(m.hem, "motion", isUpload),
                drawcircleshadow = m.drawcircleshadow,
                collisiondetection = m.collisiondetection,
            });
        }

        public static EmotionChunk[] Emotions(List<EmotionBlock> emotions, bool isUpload)
        {
            return emotions.Select(e => new EmotionChunk { loop = e.loop, actions = Actions(e.actions), filename = ExportFile(e.hem, "motion", isUpload) }).ToArray();
        }

        public static Dictionary<string, object>[] Objects(List<ObjectOnAvatar> objects, bool isUpload)
        {
            return objects.Select(o => new Dictionary<string, object>
            {
                ["name"] = o.name,
                ["type"] = o.objecttype.ToString(),
                ["pos"] = new[] { o.posInEditor.x, o.posInEditor.y, o.posInEditor.z },
                ["rotate"] = new[] { o.rotateInEditor.x, o.rotateInEditor.y, o.rotateInEditor.z },
                ["filename"] = ExportFile(o.heoOrHep, "Avatar", isUpload),
            }).ToArray();
        }

        /// <summary>An action as the import reads it back: its lower-cased type name and its public fields.</summary>
        private static Dictionary<string, object>[] Actions(List<IAction> actions)
        {
            return actions.Select(action =>
            {
                var json = new Dictionary<string, object> { ["type"] = action.GetType().Name.ToLower() };
                foreach (var field in action.GetType().GetFields().Where(f => f.GetCustomAttribute<JsonIgnoreAttribute>() == null))
                {
                    json[field.Name] = field.GetValue(action);
                }
                return json;
            }).ToArray();
        }
    }
}
