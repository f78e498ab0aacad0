// Stand-in for the maker's HEO model library (HEOExporter.Common, HEOExporter.HEO, heliodor) and its
// native part, which can't be had. The model is written as JSON nodes: a GameObject's subtree with
// each node's name, position, rotation, scale and, for each renderer, its material textures' paths
// and sizes. The conversion service is stood in for by a local conversion of the zip it is given.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Threading.Tasks;
using Newtonsoft.Json;
using UnityEditor;
using UnityEngine;

namespace heliodor
{
    public class HEONode
    {
        public string name;
        public float[] position;
        public float[] rotation;
        public float[] scale;
        public List<HEOTexture> textures = new List<HEOTexture>();
        public List<HEONode> children = new List<HEONode>();
    }

    public class HEOTexture
    {
        public string property;
        public string path;
        public int width;
        public int height;
    }

    public static class HEOReader
    {
        public static HEONode Read(string path) => JsonConvert.DeserializeObject<HEONode>(File.ReadAllText(path));
    }
}

namespace HEOExporter.HEO
{
    using heliodor;

    public static class HEOWriter
    {
        /// <summary>Writes the active subtree of root as a model file at path.</summary>
        public static void Write(GameObject root, string path, IEnumerable<string> textureProperties)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            File.WriteAllText(path, JsonConvert.SerializeObject(ToNode(root.transform, textureProperties), Formatting.Indented));
        }

        private static HEONode ToNode(Transform t, IEnumerable<string> textureProperties)
        {
            var node = new HEONode
            {
                name = t.name,
                position = new[] { t.position.x, t.position.y, t.position.z },
                rotation = new[] { t.rotation.x, t.rotation.y, t.rotation.z, t.rotation.w },
                scale = new[] { t.localScale.x, t.localScale.y, t.localScale.z },
            };
            var renderer = t.GetComponent<Renderer>();
            foreach (var material in renderer?.sharedMaterials ?? new Material[0])
            {
                foreach (var property in textureProperties)
                {
                    if (material != null && material.GetTexture(property) is Texture texture)
                    {
                        node.textures.Add(new HEOTexture { property = property, path = AssetDatabase.GetAssetPath(texture), width = texture.width, height = texture.height });
                    }
                }
            }
            for (int i = 0; i < t.childCount; i++)
            {
                if (t.GetChild(i).gameObject.activeSelf)
                {
                    node.children.Add(ToNode(t.GetChild(i), textureProperties));
                }
            }
            return node;
        }
    }
}

namespace HEOExporter.Common
{
    public class HeoCompressRequest
    {
        public string Status;
        public string Zip;
    }

    public class ConversionResult
    {
        public HeoCompressRequest Heo_Compress_Request;
    }

    /// <summary>
    /// Stands in for the conversion service: answers with a status and a file:// URL of a zip that
    /// holds each entry of the given zip compressed (as "name.gz").
    /// </summary>
    public class FileConversion
    {
        private readonly string _serverUrl;

        public FileConversion(string serverUrl)
        {
            _serverUrl = serverUrl;
        }

        public async Task<ConversionResult> ConvertHEOAsync(string zipPath)
        {
            Console.WriteLine($"[conversion] {zipPath} (stand-in for {_serverUrl})");
            var resultPath = Path.Combine(Path.GetTempPath(), $"converted_{Guid.NewGuid():N}.zip");
            using (var source = ZipFile.OpenRead(zipPath))
            using (var result = ZipFile.Open(resultPath, ZipArchiveMode.Create))
            {
                foreach (var entry in source.Entries)
                {
                    using var input = entry.Open();
                    using var output = new GZipStream(result.CreateEntry(entry.FullName + ".gz").Open(), CompressionLevel.Optimal);
                    await input.CopyToAsync(output);
                }
            }
            return new ConversionResult { Heo_Compress_Request = new HeoCompressRequest { Status = "completed", Zip = new Uri(resultPath).AbsoluteUri } };
        }
    }
}
