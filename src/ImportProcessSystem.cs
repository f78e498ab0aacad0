/*
 * Imports a released scene into the open Unity project. Init lists the JSON files in the release
 * scene folder and hands one to LoadPath, either directly or through JsonFileSelecter. LoadPath
 * asks for a destination under Assets and builds an instance with dialog callbacks. Execute reads
 * the JSON into a WorldChunk and copies the release data through ImportProcessSystemFileManager,
 * then hooks OnEditorUpdate, which does one step per editor tick: get or create the
 * VketCloudSetting, apply the WorldChunk, build item objects, place the despawn area. Failures go
 * through RunErrorEvent, and the hook removes itself on the tick after completion or error.
 */
using System;
using System.IO;
using System.Linq;

using UnityEngine;
using UnityEditor;

using Newtonsoft.Json;

using ALVERIX.VketCloudSDK.Core;
using ALVERIX.VketCloudSDK.Builder;
using ALVERIX.VketCloudSDK.Builder.Components;
using ALVERIX.VketCloudSDK.Pipeline;

namespace ALVERIX.VketCloudSDK.Pipeline
{
    public class ImportProcessSystem
    {
        //ImportProcessSystem用の静的メソッド
        public static void Init()
        {
            var folderPath = PathManager.GetReleaseSceneFolderPath;
            Debug.Log(folderPath);
            // Only the top level is searched; with no files Init returns silently, with one it
            // skips the selector, and with several the choice arrives later through the selector
            // callback.
            var jsonFiles = Directory.GetFiles(folderPath,"*.json", SearchOption.TopDirectoryOnly);
            if (jsonFiles.Length==0)
            {
                return;
            }

            if (jsonFiles.Length==1)
            {
                var jsonFile = jsonFiles[0];
                // Here the argument is the full path returned by Directory.GetFiles, whereas the
                // selector passes only the file name; Execute's path join copes with both.
                LoadPath(jsonFile);
                return;
            }

            JsonFileSelecter.Init(jsonFiles, LoadPath);
        }
        
        static void LoadPath(string jsonFile)
        {
            string folderSelectMsg = TranslationDatabase.GetTranslation("ImportProcessSystem_Folder_Select");
            var savePath = EditorUtility.SaveFolderPanel(folderSelectMsg, "", "");
            if (string.IsNullOrEmpty(savePath))
            {
                //取消
                return;
            }
        
            // The destination must lie inside the project's Assets folder because the file manager
            // cuts its path down to the part from "Assets/" for AssetDatabase.
            bool isInAsset= PathCheck(savePath);
            if (!isInAsset)
            {
                //Error
                string folderSelectErrorMsg = TranslationDatabase.GetTranslation("ImportProcessSystem_Folder_Select_Error");
                EditorUtility.DisplayDialog("Error", folderSelectErrorMsg, "OK");
                return;
            }

            var ips = new ImportProcessSystem()
            {
                ReleaseFolder = PathManager.GetReleaseFolderPath,
                DestFolder = savePath,
                TargetJsonName = jsonFile
            };
        
            ips.ErrorEventHandler += (errorType, msg) =>
            {
                EditorUtility.DisplayDialog("Error", msg, "OK");
            };
            ips.CompleteEventHandler += () =>
            {
                EditorUtility.DisplayDialog("Complete", "Import Complete", "OK");
            };
            ips.Execute();
        }

        private static bool PathCheck(string path)
        {
            // Compared against Assets under the process working directory; backslashes become
            // slashes on both sides so the combined path and the folder panel's result compare
            // alike.
            string currentPath = Directory.GetCurrentDirectory();
            string assetsPath = Path.Combine(currentPath, "Assets");
            assetsPath = assetsPath.Replace("\\", "/");
            path = path.Replace("\\", "/");

            // Assets itself or a folder below it; a folder such as "AssetsExtra" beside it does not
            // pass.
            return path == assetsPath || path.StartsWith(assetsPath + "/");
        }

        public string DestFolder;
        
        public string ReleaseFolder = PathManager.GetReleaseFolderPath;

        // フィールド
        public string TargetJsonName;
        /// <summary>
        /// Public delegate fields rather than events, so assigning with = replaces any handler
        /// while += adds one.
        /// </summary>
        public Action<ImportProcessSystemErrorType, string> ErrorEventHandler;
        public Action CompleteEventHandler;

        private ImportProcessSystemFileManager _fm;
        private VketCloudSetting _setting;
        private WorldChunk _worldChunk;

        /// <summary>
        /// Set after the last step or after any error; the next editor tick then unhooks
        /// OnEditorUpdate and clears the progress bar.
        /// </summary>
        private bool _isComplete = false;

        private float _progress = 0;

        /// <summary>
        /// The numeric order matters: OnEditorUpdate divides the state by 6 for progress, so
        /// CreateVketSetting (3) shows 0.5 and DespawnArea (6) shows 1.0. None, WorldJson and
        /// FileManager have no case in the switch; Execute starts the machine at CreateVketSetting.
        /// </summary>
        private enum ImportProcessSystemSyncState
        {
            None,
            WorldJson,
            FileManager,
            CreateVketSetting,
            SetVketSetting,
            Items,
            DespawnArea,
        }

        private ImportProcessSystemSyncState _state = ImportProcessSystemSyncState.None;
        
        public void Execute()
        {
            // TargetJsonName may be a bare name from the selector or a full path from Init;
            // Path.Combine returns the last part alone when it is rooted, so both resolve.
            var jsonPath = Path.Combine(ReleaseFolder, "data/scene", this.TargetJsonName);
            
            // Failures before the copy return early, before any progress bar or update hook
            // exists, so nothing needs undoing.
            if (!File.Exists(jsonPath))
            {
                //Error
                RunErrorEvent(ImportProcessSystemErrorType.WorldJsonNotFound, $"{TargetJsonName} not found");
                return;
            }
            
            WorldChunk worldChunk = null;
            string jsonText = "";

            try
            {
                Debug.Log($"Reading {TargetJsonName}...");
                jsonText = File.ReadAllText(jsonPath);
                worldChunk =JsonConvert.DeserializeObject<WorldChunk>(jsonText);
            }
            catch (Exception e)
            {
                //errorEvent
                RunErrorEvent(ImportProcessSystemErrorType.WorldJsonSerializeError,e.Message);
                return;
            }

            ImportProcessSystemFileManager fm = null;
            try
            {
                Debug.Log("Copying files...");
                var srcPath = Path.Combine(ReleaseFolder, "data");
                var destPath = Path.Combine(DestFolder, "data");

                // Both the constructor and the copy run inside this try, synchronously, so a
                // failure in either is reported as FileCopyError and stops the import.
                fm = new ImportProcessSystemFileManager(srcPath, destPath);

                fm.RunCopy();
            }
            catch (Exception e)
            {
                RunErrorEvent(ImportProcessSystemErrorType.FileCopyError,e.Message);
                return;
            }



            EditorUtility.DisplayProgressBar("Importing", "Creating VketSetting...", 0);
            _worldChunk = worldChunk;
            _fm = fm;
            _state = ImportProcessSystemSyncState.CreateVketSetting;
            // The remaining steps run from the editor update loop, one per tick, with the chunk
            // and file manager kept in fields for them.
            EditorApplication.update += OnEditorUpdate;

            _isComplete = false;
        }

        private void OnEditorUpdate()
        {
            try
            {
                if (_isComplete)
                {
                    EditorApplication.update -= OnEditorUpdate;
                    EditorUtility.ClearProgressBar();
                    return;
                }

                _progress = (int)_state / 6f;
                EditorUtility.DisplayProgressBar("Importing", "Importting...", _progress);

                switch (_state)
                {
                    case ImportProcessSystemSyncState.CreateVketSetting:
                        Debug.Log("Creating VketSetting...");
                        _setting = GetOrCreateVketSetting();
                        _state = ImportProcessSystemSyncState.SetVketSetting;
                        break;
                    case ImportProcessSystemSyncState.SetVketSetting:
                        Debug.Log("VketCloudSetting Importting...");
                        _worldChunk.Apply(_setting, _fm);
                        _state = ImportProcessSystemSyncState.Items;
                        break;
                    case ImportProcessSystemSyncState.Items:
                        Debug.Log("Item Creating...");
                        CreateItems(_worldChunk, _fm);
                        _state = ImportProcessSystemSyncState.DespawnArea;
                        break;
                    case ImportProcessSystemSyncState.DespawnArea:
                        Debug.Log("Setting DespawnArea...");
                        SetDespawnArea(GameObject.Find("World").transform);
                        // Completion is signalled before _isComplete is set, so an exception
                        // thrown by the handler lands in the catch and is reported as an importing
                        // error.
                        CompleteEventHandler?.Invoke();

                        _isComplete = true;
                        break;
                }
            }
            catch (Exception e)
            {
                RunErrorEvent(ImportProcessSystemErrorType.ImporttingError, e.Message);
                _isComplete = true;
            }

        }
        
        private void RunErrorEvent(ImportProcessSystemErrorType errorType, string msg)
        {
            Debug.LogError(msg);
            ErrorEventHandler?.Invoke(errorType, msg);
        }

        /// <summary>
        /// Runs the same copy as Execute, from the release data folder into savePath/data, and
        /// returns the manager for later asset lookups.
        /// </summary>
        private static ImportProcessSystemFileManager GetImportProcessSystemFileManager(string savePath)
        {
            var srcPath = Path.Combine(PathManager.GetReleaseFolderPath, "data");
            var destPath = Path.Combine(savePath, "data");

            ImportProcessSystemFileManager fm = new ImportProcessSystemFileManager(srcPath, destPath);

            fm.RunCopy();
            return fm;
        }
        
        /// <summary>
        /// Runs the state machine's steps in one synchronous call, with no progress bar and no
        /// error handling, so any exception reaches the caller.
        /// </summary>
        private void OpenJsonTest(string path,ImportProcessSystemFileManager fm)
        {
            

            var jsonText = File.ReadAllText(path);

            var worldChunk = JsonConvert.DeserializeObject<WorldChunk>(jsonText);

            
            var vketSetting = GetOrCreateVketSetting();
            
            
            worldChunk.Apply(vketSetting, fm);
            
            
            CreateItems(worldChunk, fm);
            SetDespawnArea(GameObject.Find("World").transform);
        }

        /// <summary>
        /// If none exists, asks EventBridge to generate the essential objects and searches again;
        /// returns null if that search also finds none.
        /// </summary>
        private VketCloudSetting GetOrCreateVketSetting()
        {
            var vketSetting = GameObject.FindObjectOfType<VketCloudSetting>();
            if (vketSetting == null)
            {
                EventBridge.InvokeGenerateEssentialObjects();
                vketSetting = GameObject.FindObjectOfType<VketCloudSetting>();
            }
            
            return vketSetting;
        }

        private void CreateItems(WorldChunk worldChunk,ImportProcessSystemFileManager fm)
        {
            var items = worldChunk.items;
            var worldObject = GameObject.Find("World");
            if (worldObject == null)
            {
                worldObject = new GameObject("World");
            }
            
            foreach (var item in items)
            {
                var itemType = (string)item["type"];
                // Only "object" and "field" items become scene objects; items of any other type
                // are passed over.
                if(itemType=="object"||itemType=="field")
                {
                    var name = (string)item["name"];
                    if (string.IsNullOrEmpty(name))
                    {
                        continue;
                    }
                    
                    HEOPreview preview = new HEOPreview();
                    // The parent is created before the filename check, so an item with a name but
                    // no filename still leaves an empty parent under World.
                    var parentObject = preview.CreateParentObject(worldObject.transform, name);
                    var filename = item.ContainsKey("filename") ? (string)item["filename"] : null;
                    if(string.IsNullOrEmpty(filename))
                    {
                        continue;
                    }
                    var heoPath = Path.Combine(fm.DestPath, filename);
                    preview.ReadHEOFile(parentObject, heoPath);
                }

            }
        }
        
        private void SetDespawnArea(Transform parent)
        {
            // Searches the hierarchy under parent, including parent itself but skipping inactive
            // objects, and takes the first transform named AreaColliderForDespawn.
            var children = parent.GetComponentsInChildren<Transform>();

            var child = children.FirstOrDefault(c => c.name == "AreaColliderForDespawn");
            if (child && child.name == "AreaColliderForDespawn")
            {
                var despawn = GameObject.FindObjectOfType<DespawnHeightSetting>();
                if (despawn)
                {
                    despawn.transform.SetPositionAndRotation(child.transform.position, child.transform.rotation);
                    // areaSize takes the marker's local X and Z scale into its first two
                    // components and leaves the third at 0; a scale of (10, 1, 20) gives (10, 20,
                    // 0).
                    despawn.areaSize = new Vector3(child.transform.localScale.x, child.transform.localScale.z);
                }
            }
        }
    }
}
