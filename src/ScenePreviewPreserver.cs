/*
 * Records the parent and file path of each preview whose root and parent still exist, destroys
 * every preview root and empties HEOPreview.previews, and later rebuilds one preview per record
 * whose parent survives. Preserve must run before Destroy, which clears the list it reads.
 */
using System.Collections.Generic;
using System.Linq;
using ALVERIX.VketCloudSDK.Builder.Components;
using UnityEngine;

namespace ALVERIX.VketCloudSDK.Components
{
    /// <summary>Keeps the model previews out of a build and puts them back after it.</summary>
    public class ScenePreviewPreserver
    {
        private readonly List<(GameObject parent, string path)> _cache = new List<(GameObject, string)>();

        public void PreserveScenePreview()
        {
            // AddRange appends, so preserving twice before a rebuild gives each preview twice.
            _cache.AddRange(HEOPreview.previews.Where(p => p.root != null && p.parent != null).Select(p => (p.parent, p.path)));
        }

        public void DestroyScenePreview()
        {
            foreach (var preview in HEOPreview.previews)
            {
                Object.DestroyImmediate(preview.root);
            }
            HEOPreview.previews.Clear();
        }

        public void CreateScenePreviewFromCache()
        {
            foreach (var (parent, path) in _cache.Where(c => c.parent != null))
            {
                new HEOPreview().ReadHEOFile(parent, path);
            }
            _cache.Clear();
        }
    }
}
