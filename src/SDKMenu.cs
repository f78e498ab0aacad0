/*
 * Registers three editor menu items: import hands off to ImportProcessSystem, build fills the
 * Release folder, and upload sends the build result. Build and upload are async void, so their
 * awaited work goes on after ExecuteMenuItem has returned.
 */
using System.IO;
using ALVERIX.VketCloudSDK.Core;
using UnityEditor;

namespace ALVERIX.VketCloudSDK.Pipeline
{
    /// <summary>The SDK's items in the editor's menu.</summary>
    public static class SDKMenu
    {
        [MenuItem("World SDK/Import World")]
        private static void ImportWorld()
        {
            ImportProcessSystem.Init();
        }

        [MenuItem("World SDK/Build")]
        private static async void Build()
        {
            // The project template is copied only when there is no Release folder, so files left
            // by earlier builds stay in place.
            if (!Directory.Exists(PathManager.GetReleaseFolderPath))
            {
                ExportProcessSystem.CopyDirectory(PathManager.GetProjectFolderPath, PathManager.GetReleaseFolderPath, true);
            }
            // The export starts only after the build has completed, because each step is awaited
            // in turn.
            await BuildProcessSystem.Execute(false);
            await ExportProcessSystem.Execute(false, true);
        }

        [MenuItem("World SDK/Upload World")]
        private static async void UploadWorld()
        {
            // The callback is set before the upload starts, so it is ready by the time
            // UploadBuildResult uses it.
            AssetUploader.OnUploadBuildResult = WorldSelecter.Init;
            await AssetUploader.UploadBuildResult();
        }
    }
}
