/*
 * Prepares a Unity scene for export and handles related output files. Execute scans every Renderer
 * and swaps each eligible material texture for a resized power-of-two PNG copy made in a temporary
 * folder under Assets. It then passes each non-EditorOnly HEOField to HEOWriter.Write while those
 * copies are in place. When conversion is on, each written file goes through ConvertFile, which
 * zips it, calls the conversion service and extracts the returned archive beside the file. The
 * static collections carry state across one run, and Execute's finally block restores the original
 * textures, deletes the temporary folder and clears them.
 */
using ALVERIX.VketCloudSDK.Builder.Model;
using UnityEngine;
using ALVERIX.VketCloudSDK.Core;
using ALVERIX.VketCloudSDK.Builder.Components;
using UnityEditor;
using HEOExporter.Common;
using HEOExporter.HEO;
using heliodor;
using System.Collections.Generic;
using System.Threading.Tasks;
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Ionic.Zip;
using System.Text;
using System.Net;
using Newtonsoft.Json.Linq;
using UnityEngine.Networking;

namespace ALVERIX.VketCloudSDK.Pipeline
{
    static public class ExportProcessSystem
    {
        /// <summary>
        /// Paths of the resized copies made during the current run. ResizeAndReplaceTexture fills
        /// it, and Execute clears it when the run ends.
        /// </summary>
        private static List<string> resizedPaths = new List<string>();
        /// <summary>
        /// Temporary folders created for resized copies. They all lie under
        /// Assets/VketCloudSDKTemp, which Execute deletes as a whole.
        /// </summary>
        private static readonly List<string> tempPaths = new List<string>();
        /// <summary>
        /// Holds, per material, the texture each swapped property held before the run. Only the
        /// first value stored for a property is kept, so Execute's restore loop puts back the true
        /// original even if that property is reached again.
        /// </summary>
        private static Dictionary<Material, Dictionary<string, Texture2D>> originalTextures = new();
        private static float progress = 0;
        /// <summary>
        /// GUIDs of materials already handled in this run, so a material shared by several
        /// renderers is resized only once.
        /// </summary>
        private static HashSet<string> processedMaterialGUIDs = new HashSet<string>();
        private static HashSet<string> totalMaterialGUIDs = new HashSet<string>();
        /// <summary>
        /// Set to false when a run starts and to true only after every step in Execute's try block
        /// finishes without throwing.
        /// </summary>
        public static bool isExportProcessSucceed;

        public enum FileType
        {
            HEO,
            HEP,
            VRM
        }

        /// <summary>
        /// Stops Execute from starting a second run while one is in progress. Execute resets it in
        /// its finally block.
        /// </summary>
        private static bool _isRunning = false;
        private const string SERVERURL = "https://conversion-api.example/";
        /// <summary>
        /// These are the material texture properties that are counted and checked for resizing. The
        /// list is also passed to HEOWriter.Write.
        /// </summary>
        private static readonly List<string> textureProperties = new List<string>
        {
            "_MainTex", // Albedo (Standard shader)
            "_BaseColorMap", // Base Color (URP/HDRP shader)
            "_MetallicGlossMap", // Metallic + Smoothness (Standard shader)
            "_SpecGlossMap", // Specular + Smoothness (Standard shader)
            "_MaskMap", // Combined texture for Metallic, Smoothness, and AO (URP/HDRP)
            "_BumpMap", // Normal map (Standard shader)
            "_NormalMap", // Normal map (URP/HDRP shader)
            "_ParallaxMap", // Height map (Standard shader)
            "_HeightMap", // Height map (URP/HDRP shader)
            "_OcclusionMap", // Ambient Occlusion (Standard shader)
            "_DetailMask", // Detail Mask
            "_DetailAlbedoMap", // Detail Albedo
            "_DetailNormalMap", // Detail Normal
            "_EmissionMap", // Emission map (Standard shader)
            "_EmissiveColorMap", // Emission (URP/HDRP shader)
            "_SpecGlossMap", // Specular + Smoothness (Standard shader)
            "_OutlineWidthTexture", // Outline width 用画像
            "_ReceiveShadowTexture", // Shadow用画像
            "_RimTexture", // Rim Texture 用画像
            "_ShadeTexture", // ShadeTexture 用画像
            "_ShadingGradeTexture", // ShadingGradeTexture 用画像
            "_SphereAdd",
            "_UvAnimMaskTexture", // UV Animation masks
            "_NoiseTex"
        };

        /// <summary>
        /// Exports the scene's assets into the release or upload folder: the textures of the scene's
        /// renderers are resized, each field's model is written to data/, and off the free plan the
        /// models go through the conversion service. The original textures are always put back.
        /// </summary>
        public static async Task Execute(bool isUpload, bool isFreePlan)
        {
            // A call made during a run returns at once and leaves isExportProcessSucceed
            // unchanged.
            if (_isRunning)
            {
                return;
            }
            _isRunning = true;
            isExportProcessSucceed = false;
            try
            {
                Renderer[] renderers = UnityEngine.Object.FindObjectsOfType<Renderer>();
                // Counts, across distinct non-null materials, each listed property that exists and
                // holds a texture; for example, two materials each with _MainTex and _BumpMap set
                // give 4. This total is the progress bar's denominator, while processedTextures
                // rises only for textures that are actually resized.
                int totalTextures = renderers.SelectMany(r => r.sharedMaterials).Where(m => m != null).Distinct()
                    .Sum(m => textureProperties.Count(p => m.HasProperty(p) && m.GetTexture(p) != null));
                int processedTextures = 0;
                // Textures are swapped before any field is written, so the writer sees the resized
                // copies.
                foreach (Renderer renderer in renderers)
                {
                    ProcessRenderer(renderer, ref processedTextures, totalTextures);
                }

                string root = isUpload ? PathManager.GetUploadFolderPath : PathManager.GetReleaseFolderPath;
                var heoPaths = new List<string>();
                // Objects tagged EditorOnly are left out. Each field's output goes to root/data
                // under the filename held in its field data.
                foreach (HEOField field in UnityEngine.Object.FindObjectsOfType<HEOField>().Where(f => !f.CompareTag("EditorOnly")))
                {
                    string heoPath = Path.Combine(root, "data", field.field.filename);
                    HEOWriter.Write(field.gameObject, heoPath, textureProperties);
                    heoPaths.Add(heoPath);
                }

                // Files are converted one at a time. ConvertFile logs its own errors instead of
                // throwing, so a failed conversion does not clear isExportProcessSucceed.
                if (!isFreePlan)
                {
                    foreach (string heoPath in heoPaths)
                    {
                        await ConvertFile(new FileConversion(SERVERURL), FileType.HEO, heoPath);
                    }
                }
                isExportProcessSucceed = true;
            }
            catch (Exception e)
            {
                // An exception from resizing or writing ends the run here with
                // isExportProcessSucceed still false. The finally block still restores state.
                Debug.LogError(e);
            }
            finally
            {
                // Puts each swapped property back to its recorded original texture, whether or not
                // the export failed.
                foreach (var material in originalTextures)
                {
                    foreach (var texture in material.Value)
                    {
                        material.Key.SetTexture(texture.Key, texture.Value);
                    }
                }
                // Every temporary folder in tempPaths lies below this one.
                string tempRoot = Application.dataPath + "/VketCloudSDKTemp";
                // Deleting this folder removes the resized copies that the materials pointed to
                // during the run.
                if (Directory.Exists(tempRoot))
                {
                    Directory.Delete(tempRoot, true);
                }
                // Clearing the shared collections readies them for the next run; if
                // processedMaterialGUIDs kept its entries, every material would be skipped next
                // time.
                originalTextures.Clear();
                resizedPaths.Clear();
                tempPaths.Clear();
                processedMaterialGUIDs.Clear();
                EditorUtility.ClearProgressBar();
                _isRunning = false;
            }
        }

        /// <summary>
        /// Resizes the textures of each material on the renderer that has not been seen yet, then
        /// refreshes the progress bar. The remaining-time estimate assumes 0.9 seconds per texture:
        /// with 100 in total and 30 done, 70 × 0.9 = 63 s, shown as 1 min 3 s. Under 60 s, only
        /// seconds are shown.
        /// </summary>
        private static void ProcessRenderer(Renderer renderer, ref int processedTextures, int totalTextures)
        {
            Material[] materials = renderer.sharedMaterials;
            foreach (Material mat in materials)
            {
                if (mat != null)
                {
                    // Generate GUID for materials
                    string materialPath = AssetDatabase.GetAssetPath(mat);
                    string materialGUID = AssetDatabase.AssetPathToGUID(materialPath);

                    // Skip if the material has already been processed
                    if (processedMaterialGUIDs.Contains(materialGUID)) continue;
                    processedMaterialGUIDs.Add(materialGUID);

                    foreach (string texProp in textureProperties)
                    {
                        ResizeAndReplaceTexture(mat, texProp, originalTextures, resizedPaths, ref processedTextures);
                    }
                }
            }

            float progress = (float)processedTextures / totalTextures;
            float remainingTime = (totalTextures - processedTextures) * 0.9f;
            int remainingMin = (int)(remainingTime / 60);
            int remainingSec = (int)(remainingTime % 60);
            if (remainingTime < 60)
            {
                EditorUtility.DisplayProgressBar("VketCloudSDK", $"{TranslationDatabase.GetTranslation("BuildAndRun_Setup_ResizeTextures")}{remainingTime:F0}{TranslationDatabase.GetTranslation("BuildAndRun_Setup_ResizeTextures_RemainingSec")})", progress);
            }
            else
            {
                EditorUtility.DisplayProgressBar("VketCloudSDK", $"{TranslationDatabase.GetTranslation("BuildAndRun_Setup_ResizeTextures")}{remainingMin}{TranslationDatabase.GetTranslation("BuildAndRun_Setup_ResizeTextures_RemainingMin")}{remainingSec}{TranslationDatabase.GetTranslation("BuildAndRun_Setup_ResizeTextures_RemainingSec")})", progress);
            }
        }

        /// <summary>
        /// Writes a power-of-two PNG copy of the texture at exportPath, imports it and returns the
        /// imported asset, or null if the import fails. To read the pixels, the source importer is
        /// made readable, and a normal map is set to Default for the duration. Both settings are
        /// then restored and the source is reimported.
        /// </summary>
        private static Texture2D TextureResizeCopy(Texture2D texture, string exportPath, TextureImporter textureImporter)
        {
            var originalTextureType = textureImporter.textureType;
            bool isNormalMap = textureImporter.textureType == TextureImporterType.NormalMap;
            bool initialIsReadable = textureImporter.isReadable;

            // GetPixels needs readable pixel data. The original flag is put back after scaling.
            textureImporter.isReadable = true;

            Texture2D newTexture;
            //NormalMap画像の場合はDefaultに変更してからリサイズする
            if (isNormalMap)
            {
                // Normal maps are switched to Default and reimported so their pixels can be read
                // back as plain colours for the copy.
                newTexture = new Texture2D(texture.width, texture.height);
                textureImporter.textureType = TextureImporterType.Default;
                AssetDatabase.ImportAsset(AssetDatabase.GetAssetPath(texture), ImportAssetOptions.ForceUpdate);
            }
            else
            {
                // The flag takes effect only once the texture is reimported.
                textureImporter.SaveAndReimport();
                newTexture = new Texture2D(texture.width, texture.height, (textureImporter.DoesSourceTextureHaveAlpha() ? TextureFormat.ARGB32 : TextureFormat.RGB24), false);
            }

            Color[] originalPixels = texture.GetPixels();
            newTexture.SetPixels(originalPixels);
            newTexture.Apply();

            // The target size comes from the importer's Max Size. For example, a 3000×1500 texture
            // with Max Size 2048 has aspect ratio 2 and scales to 2048×1024, which
            // ClosestPowerOfTwo keeps as 2048×1024.
            int requestedTextureMaxSize = textureImporter.maxTextureSize;
            int currentWidth = texture.width;
            int currentHeight = texture.height;
            float aspectRatio = (float)currentWidth / currentHeight;

            int newWidth, newHeight;

            // A texture within the limit keeps its size at this step. For example, 300×200 under
            // Max Size 2048 stays as it is here, and only the power-of-two step below turns it
            // into 256×256.
            if (currentWidth > requestedTextureMaxSize || currentHeight > requestedTextureMaxSize)
            {
                if (currentWidth > currentHeight)
                {
                    newWidth = requestedTextureMaxSize;
                    newHeight = Mathf.RoundToInt(requestedTextureMaxSize / aspectRatio);
                }
                else
                {
                    newHeight = requestedTextureMaxSize;
                    newWidth = Mathf.RoundToInt(requestedTextureMaxSize * aspectRatio);
                }
            }
            else
            {
                newWidth = currentWidth;
                newHeight = currentHeight;
            }

            // Clamps any rounding overshoot so neither side exceeds Max Size before snapping.
            newWidth = Mathf.Min(newWidth, requestedTextureMaxSize);
            newHeight = Mathf.Min(newHeight, requestedTextureMaxSize);

            // Snaps each side to the nearest power of two, which may round up.
            newWidth = Mathf.ClosestPowerOfTwo(newWidth);
            newHeight = Mathf.ClosestPowerOfTwo(newHeight);

            // Rounding up can pass Max Size only when Max Size is not itself a power of two. In
            // that case the larger side is pinned to Max Size and the other is recomputed from the
            // aspect ratio.
            if (newWidth > requestedTextureMaxSize || newHeight > requestedTextureMaxSize)
            {
                if (newWidth > newHeight)
                {
                    newWidth = requestedTextureMaxSize;
                    newHeight = Mathf.ClosestPowerOfTwo(Mathf.RoundToInt(requestedTextureMaxSize / aspectRatio));
                }
                else
                {
                    newHeight = requestedTextureMaxSize;
                    newWidth = Mathf.ClosestPowerOfTwo(Mathf.RoundToInt(requestedTextureMaxSize * aspectRatio));
                }
            }

            // The scaler's result, at the final dimensions, replaces the full-size copy.
            newTexture = TextureScaler.Scale(newTexture, newWidth, newHeight);

            // Restored before the SaveAndReimport calls below, so the source asset is reimported
            // with its original readability.
            textureImporter.isReadable = initialIsReadable;

            // The bytes are PNG, so the copy takes the .png extension whatever the source's was.
            exportPath = Path.ChangeExtension(exportPath, ".png");
            var bytes = newTexture.EncodeToPNG();
            File.WriteAllBytes(exportPath, bytes);

            // For normal maps, the source importer is switched back to NormalMap and reimported,
            // and the new PNG is imported and marked as NormalMap too.
            if (isNormalMap)
            {
                textureImporter.textureType = TextureImporterType.NormalMap;
                textureImporter.SaveAndReimport();
                // Turns the absolute path under Application.dataPath into the project-relative
                // Assets/... form that AssetDatabase expects.
                var tempTexturePath = exportPath.Replace(Application.dataPath, "Assets");
                AssetDatabase.ImportAsset(tempTexturePath, ImportAssetOptions.ForceUpdate);
                // The resized copy is a normal map too.
                var tempImporter = (TextureImporter)AssetImporter.GetAtPath(tempTexturePath);
                tempImporter.textureType = TextureImporterType.NormalMap;
                tempImporter.SaveAndReimport();
                return AssetDatabase.LoadAssetAtPath<Texture2D>(tempTexturePath);
            }
            else
            {
                // Reimporting the source makes the restored readability flag take effect.
                textureImporter.SaveAndReimport();
                var tempTexturePath = exportPath.Replace(Application.dataPath, "Assets");
                AssetDatabase.ImportAsset(tempTexturePath, ImportAssetOptions.ForceUpdate);
                var importedTexture = AssetDatabase.LoadAssetAtPath<Texture2D>(tempTexturePath);
                // A null result tells the caller to leave the material's texture unchanged.
                if (importedTexture == null)
                {
                    Debug.LogError("Failed to import the resized texture.");
                    return null;
                }
                return importedTexture;
            }
        }

        /// <summary>
        /// Reads the image file's own pixel size by decoding it into a throwaway texture, which is
        /// destroyed before returning. This gives the size of the source file, not of the imported
        /// texture.
        /// </summary>
        private static (int width, int height) GetImageDimensions(string imagePath)
        {
            byte[] fileData = File.ReadAllBytes(imagePath);

            Texture2D tempTexture = new Texture2D(2, 2);
            tempTexture.LoadImage(fileData);

            int width = tempTexture.width;
            int height = tempTexture.height;
            UnityEngine.Object.DestroyImmediate(tempTexture);

            return (width, height);
        }

        /// <summary>
        /// Handles one material property. If the texture is not a power of two on both sides, or
        /// its file size differs from the importer's Max Size, it makes a resized copy and swaps it
        /// in. It also records the original for later restoration and counts the texture as
        /// processed.
        /// </summary>
        private static void ResizeAndReplaceTexture(Material mat, string propertyName, Dictionary<Material, Dictionary<string, Texture2D>> originalTextures, List<string> resizedPaths, ref int processedTextures)
        {
            if (mat.HasProperty(propertyName))
            {
                Texture2D originalTexture = mat.GetTexture(propertyName) as Texture2D;
                if (originalTexture != null)
                {
                    var texturePath = AssetDatabase.GetAssetPath(originalTexture);
                    // A built-in or in-memory texture has no file on disk to resize.
                    if (!File.Exists(texturePath)) return;
                    var fullPath = Path.GetFullPath(texturePath);
                    var (originalTextureWidth, originalTextureHeight) = GetImageDimensions(fullPath);

                    // Only textures that have a TextureImporter can be resized; any other texture
                    // is left as it is.
                    TextureImporter textureImporter = AssetImporter.GetAtPath(texturePath) as TextureImporter;
                    if (textureImporter == null) return;

                    // MaxSizeとtextureのサイズが異なる場合は解像度が向上している可能性を兼ねてリサイズ処理を行う
                    bool isPositiveResize = textureImporter.maxTextureSize != originalTextureWidth || textureImporter.maxTextureSize != originalTextureHeight;

                    // Check if texture is NPOT
                    if (!(Mathf.IsPowerOfTwo(originalTexture.height) && Mathf.IsPowerOfTwo(originalTexture.width)) || isPositiveResize)
                    {
                        // Generate temp path
                        string tempDir = Application.dataPath + "/VketCloudSDKTemp/" + FileUtil.GetUniqueTempPathInProject();
                        // Reached when a side is not a power of two or the file size differs from
                        // Max Size. A 1024×1024 file with Max Size 2048 is resized, while a
                        // 2048×2048 file with Max Size 2048 is skipped; a non-square file always
                        // differs from Max Size on one side. Each texture gets its own unique
                        // folder, so copies with the same file name do not collide.
                        tempPaths.Add(tempDir);
                        Directory.CreateDirectory(tempDir);

                        string originalFileName = Path.GetFileNameWithoutExtension(texturePath);
                        string originalExtension = Path.GetExtension(texturePath);
                        // The _resized name keeps the source's extension here; TextureResizeCopy
                        // changes it to .png when writing.
                        string resizedPath = Path.Combine(tempDir, originalFileName + "_resized" + originalExtension);

                        resizedPaths.Add(resizedPath);

                        // Store original texture
                        if (!originalTextures.ContainsKey(mat))
                        {
                            originalTextures[mat] = new Dictionary<string, Texture2D>();
                        }

                        // Only the first original for each property is kept, so a later pass never
                        // records a resized copy as the original.
                        if (!originalTextures[mat].ContainsKey(propertyName))
                        {
                            originalTextures[mat][propertyName] = originalTexture;
                        }

                        // The copy is made and written even if the swap below is then skipped.
                        Texture2D newTexture = TextureResizeCopy(originalTexture, resizedPath, textureImporter);
                        if (newTexture != null)
                        {
                            // Check if current texture is still the original
                            if (mat.GetTexture(propertyName) == originalTextures[mat][propertyName])
                            {
                                mat.SetTexture(propertyName, newTexture);
                                EditorUtility.SetDirty(mat); // Ensure the material is marked dirty so changes are saved
                            }
                        }

                        // Counted whether or not the copy imported, so the progress bar advances
                        // for every texture attempted.
                        processedTextures++;
                    }
                }
            }
        }

        /// <summary>
        /// Sends one file for conversion and unpacks the result beside it. Only FileType.HEO is
        /// handled; any other type is logged. Every exception is caught and logged, so callers
        /// never see a failure.
        /// </summary>
        private static async Task ConvertFile(FileConversion fileConversion, FileType conversionType, string localFilePath)
        {
            try
            {
                // Generate a unique zip file path to avoid conflicts
                string zipFileName = $"ConversionFile_{DateTime.Now:yyyyMMddHHmmss}.zip";
                // The archive is built in the system temp folder and removed once the switch
                // finishes.
                string tempZipPath = Path.Combine(Path.GetTempPath(), zipFileName);

                switch (conversionType)
                {
                    case FileType.HEO:
                        {
                            ArchiveResultToZip.ArchiveFileParentFolderToZip(localFilePath, tempZipPath);

                            // Call the ConvertHEOAsync method
                            var heoResult = await fileConversion.ConvertHEOAsync(tempZipPath);
                            Debug.Log($"HEO Conversion Completed: {heoResult.Heo_Compress_Request.Status}");

                            if (!string.IsNullOrEmpty(heoResult.Heo_Compress_Request.Zip))
                            {
                                // An empty Zip field means there is nothing to download. Otherwise
                                // the archive at that URL is extracted into the file's own folder,
                                // replacing files with the same names.
                                await DownloadAndExtractZip(heoResult.Heo_Compress_Request.Zip, Directory.GetParent(localFilePath).ToString());
                            }
                            break;
                        }
                    default:
                        Debug.LogError("Invalid Conversion Type");
                        break;
                }

                // Clean up temp zip file
                if (File.Exists(tempZipPath)) File.Delete(tempZipPath);
            }
            catch (Exception ex)
            {
                Debug.LogError("Error during conversion: " + ex.Message);
            }
        }

        /// <summary>
        /// Adds a script tag to folderPath/main.html for each given asset whose file name is not
        /// already referenced under data/CustomJavaScript, placing the tags just before the last
        /// &lt;/body&gt;. A missing folder, file or closing tag is logged, and the file is left
        /// untouched.
        /// </summary>
        public static void UpdateMainHtmlContent(string folderPath, List<UnityEngine.Object> javascripts)
        {
            string filePath = Path.Combine(folderPath, "main.html");

            // Check if directory exists
            if (!Directory.Exists(folderPath))
            {
                Debug.LogError($"The folder '{folderPath}' does not exist.");
                return;
            }

            // Check if the file exists
            if (!File.Exists(filePath))
            {
                Debug.LogError($"The file 'main.html' does not exist at path: {filePath}");
                return;
            }

            // Read the contents of the file
            string content = File.ReadAllText(filePath);

            // Find the closing </body> tag
            int closingTagIndex = content.LastIndexOf("</body>", StringComparison.OrdinalIgnoreCase);

            if (closingTagIndex == -1)
            {
                Debug.LogError("The closing </body> tag was not found in 'main.html'.");
                return;
            }

            // Extract existing scripts
            HashSet<string> existingScripts = new HashSet<string>();
            // Captures the file name that follows data/CustomJavaScript/ in existing tags; for
            // example, src="data/CustomJavaScript/app.js" yields app.js.
            Regex regex = new Regex(@"<script[^>]+src=""data/CustomJavaScript/(.*?)""[^>]*></script>", RegexOptions.IgnoreCase);

            foreach (Match match in regex.Matches(content))
            {
                if (match.Success)
                {
                    existingScripts.Add(match.Groups[1].Value);
                }
            }

            // Produce the script tags for the new files
            StringBuilder scriptTagsBuilder = new StringBuilder();

            foreach (var javascript in javascripts)
            {
                if (javascript != null)
                {
                    // Only the last segment of the asset path is used, so two scripts with the
                    // same file name from different folders produce a single tag.
                    string filename = AssetDatabase.GetAssetPath(javascript).Split('/').Last();

                    // HashSet.Add returns false for a name already present, which skips names
                    // already in the page and also duplicates within the list.
                    if (existingScripts.Add(filename))
                    {
                        scriptTagsBuilder.AppendLine("	<script type=\"text/javascript\" src=\"data/CustomJavaScript/" + filename + "\"></script>");
                    }
                }
            }

            // Insert the scripts before the closing </body> tag
            content = content.Substring(0, closingTagIndex) + scriptTagsBuilder.ToString() + content.Substring(closingTagIndex);

            // Write back to the file
            File.WriteAllText(filePath, content);

            // This is logged even when no new tags were added and the file was rewritten
            // unchanged.
            Debug.Log("Updated 'main.html' with custom JavaScript files.");
        }

        /// <summary>
        /// Copies every file from sourceDir into destinationDir, overwriting files with the same
        /// names and creating the destination if needed. When copySubDirs is true, it recurses into
        /// each subfolder. Throws DirectoryNotFoundException if the source does not exist.
        /// </summary>
        public static void CopyDirectory(string sourceDir, string destinationDir, bool copySubDirs)
        {
            DirectoryInfo dir = new DirectoryInfo(sourceDir);

            if (!dir.Exists)
            {
                throw new DirectoryNotFoundException("Source directory does not exist or could not be found: " + sourceDir);
            }

            // The subfolder list is taken before anything is created, so a destination created
            // inside sourceDir is not recursed into at this level.
            DirectoryInfo[] dirs = dir.GetDirectories();

            // Create the destination directory if it doesn't exist
            if (!Directory.Exists(destinationDir))
            {
                Directory.CreateDirectory(destinationDir);
            }

            // Copy all files
            FileInfo[] files = dir.GetFiles();
            foreach (FileInfo file in files)
            {
                string targetPath = Path.Combine(destinationDir, file.Name);
                file.CopyTo(targetPath, true);
            }

            // If copying subdirectories, copy them and their contents
            if (copySubDirs)
            {
                foreach (DirectoryInfo subdir in dirs)
                {
                    string targetPath = Path.Combine(destinationDir, subdir.Name);
                    CopyDirectory(subdir.FullName, targetPath, copySubDirs);
                }
            }
        }

        /// <summary>
        /// Downloads the archive at url to a fixed name in the system temp folder. It extracts each
        /// entry that stays inside extractPath, overwriting existing files, then deletes the
        /// download.
        /// </summary>
        private static async Task DownloadAndExtractZip(string url, string extractPath)
        {
            // Because the name is fixed, each download replaces the previous one.
            string tempZipFile = Path.Combine(Path.GetTempPath(), "downloaded.zip");

            // Download the zip file
            using (WebClient client = new WebClient())
            {
                await client.DownloadFileTaskAsync(new Uri(url), tempZipFile);
            }

            // Extract the zip file
            using (ZipFile zip = ZipFile.Read(tempZipFile))
            {
                foreach (ZipEntry e in zip)
                {
                    // Entries whose names would resolve outside extractPath, such as names
                    // beginning with ../, are skipped with a warning.
                    if (!IsEntryInsideFolder(extractPath, e.FileName))
                    {
                        Debug.LogWarning($"Skipped archive entry outside the extraction folder: {e.FileName}");
                        continue;
                    }
                    e.Extract(extractPath, ExtractExistingFileAction.OverwriteSilently);
                }
            }

            // Clean up the temp zip file
            if (File.Exists(tempZipFile))
            {
                File.Delete(tempZipFile);
            }
        }

        /// <summary>
        /// Resolves entryName against folderPath and checks that the result still starts with the
        /// folder path plus a trailing separator. The separator stops a sibling folder from
        /// matching: for folder /x/out and entry ../out2/a, the result /x/out2/a does not start
        /// with /x/out/.
        /// </summary>
        private static bool IsEntryInsideFolder(string folderPath, string entryName)
        {
            string basePath = Path.GetFullPath(folderPath);
            if (!basePath.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                basePath += Path.DirectorySeparatorChar;
            }
            string targetPath = Path.GetFullPath(Path.Combine(basePath, entryName));
            return targetPath.StartsWith(basePath, StringComparison.Ordinal);
        }
    }
}
