/*
 * Copies fixed subfolders of the release data folder into a project folder and loads assets back
 * from there. The destination is stored as a project-relative path starting at "Assets/", used
 * both by File.Copy, relative to the working directory, and by AssetDatabase lookups. RunCopy,
 * including its refresh, must finish before AssetGetFile can find the copies.
 */
using System.IO;
using System.Collections.Generic;
using System;
using UnityEditor;
using UnityEngine;

namespace ALVERIX.VketCloudSDK.Pipeline
{
    public class ImportProcessSystemFileManager
    {
        const string ASSET_ROOT = "Assets/";
        //プロパティ
        public string SourcePath { get { return _srcPath; } }
        public string DestPath { get { return _destPath; } }

        //フィールド

        private readonly string _srcPath;
        private readonly string _destPath;

        /// <summary>
        /// Extensions are matched exactly, dot and case included, so ".META" would still be copied.
        /// </summary>
        public List<string> IgnoreFileType = new List<string>()
        {
            ".meta",
            ".bat",
            ".gitkeep",
            ".sh"
        };
        public ImportProcessSystemFileManager(string srcPath, string destPath)
        {
            this._srcPath = srcPath;
            // Keeps destPath from the first "Assets/" onward, so "C:/proj/Assets/Out/data" becomes
            // "Assets/Out/data"; with no "Assets/" in it, IndexOf gives -1 and Substring throws
            // ArgumentOutOfRangeException.
            var assetRootPathIndex = destPath.IndexOf(ASSET_ROOT);
            var assetPath = destPath.Substring(assetRootPathIndex);
            this._destPath = assetPath;
            

        }
        public void RunCopy()
        {
            CopySubPath("Avatar");
            CopySubPath("Field");
            CopySubPath("Image");
            CopySubPath("motion");
            CopySubPath("gui");
            // The refresh makes Unity import the new files so AssetDatabase can load them.
            AssetDatabase.Refresh();
        }


        private void CopySubPath(string subFolderName)
        {
            var src = Path.Combine(_srcPath, subFolderName);
            var dest = Path.Combine(_destPath, subFolderName);
            CopyFiles(src, dest);
        }
        

        /// <summary>
        /// The destination folder is created first, so even empty source folders are mirrored; a
        /// missing source folder makes Directory.GetFiles throw DirectoryNotFoundException.
        /// </summary>
        private void CopyFiles(string srcPath, string destPath)
        {
            
            //コピー先フォルダ作成
            if (!Directory.Exists(destPath))
            {
                Directory.CreateDirectory(destPath);
            }

            //ファイルコピー
            string[] files = Directory.GetFiles(srcPath);
            foreach (string file in files)
            {
                var fileName = Path.GetFileName(file);

                string destinationFile = Path.Combine(destPath, fileName);

                // Existing destination files are kept, not overwritten, so a repeated import
                // leaves earlier copies in place.
                if(File.Exists(destinationFile))
                {
                    continue;
                }

                var extension = Path.GetExtension(file);
                if (IgnoreFileType.Contains(extension))
                {
                    continue;
                }

                File.Copy(file, destinationFile);
            }

            //フォルダがあったら再帰的にコピー
            string[] subFolders = Directory.GetDirectories(srcPath);
            foreach (string subFolder in subFolders)
            {
                string subDestFolder = Path.Combine(destPath, Path.GetFileName(subFolder));
                CopyFiles(subFolder, subDestFolder);
            }
        }

        public T AssetGetFile<T>(string path) where T : UnityEngine.Object
        {
            var realPath = Path.Combine(_destPath, path);
            var result = AssetDatabase.LoadAssetAtPath<T>(realPath);
            // A missing asset is logged and returned as null rather than thrown.
            if (result == null)
            {
                Debug.LogError($"Not found {realPath}");
            }
            return result;
        }
    }
}
