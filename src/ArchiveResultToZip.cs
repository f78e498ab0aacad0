using System.IO;
using Ionic.Zip;

namespace ALVERIX.VketCloudSDK.Core
{
    public static class ArchiveResultToZip
    {
        /// <summary>Zips the contents of the upload folder.</summary>
        public static void ArchiveResult(string zipPath)
        {
            ArchiveFolder(PathManager.GetUploadFolderPath, zipPath);
        }

        /// <summary>Zips the contents of the folder that holds the file.</summary>
        public static void ArchiveFileParentFolderToZip(string filePath, string zipPath)
        {
            ArchiveFolder(Path.GetDirectoryName(Path.GetFullPath(filePath)), zipPath);
        }

        private static void ArchiveFolder(string folderPath, string zipPath)
        {
            using (var zip = new ZipFile())
            {
                zip.AddDirectory(folderPath);
                zip.Save(zipPath);
            }
        }
    }
}
