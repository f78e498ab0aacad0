using System.IO;

namespace ALVERIX.VketCloudSDK.Core
{
    /// <summary>
    /// Folders of the open project (the current directory, as in the editor) and of the files that
    /// ship with the SDK in its Resources folder.
    /// </summary>
    public static class PathManager
    {
        public static string GetReleaseFolderPath => Path.Combine(Directory.GetCurrentDirectory(), "Release");

        public static string GetUploadFolderPath => Path.Combine(Directory.GetCurrentDirectory(), "Upload");

        // The build appends the file name directly, so the scene folders end with a separator.
        public static string GetReleaseSceneFolderPath => Path.Combine(GetReleaseFolderPath, "data", "scene") + Path.DirectorySeparatorChar;

        public static string GetUploadSceneFolderPath => Path.Combine(GetUploadFolderPath, "data", "scene") + Path.DirectorySeparatorChar;

        /// <summary>The web project template that a release or an upload starts from.</summary>
        public static string GetProjectFolderPath => Path.Combine(ResourcesFolderPath, "Project");

        public static string GetUserIconPlaceholderPath => Path.Combine(ResourcesFolderPath, "UserIconPlaceholder.png");

        public static string ResourcesFolderPath => Path.Combine(Path.GetDirectoryName(typeof(PathManager).Assembly.Location), "Resources");
    }
}
