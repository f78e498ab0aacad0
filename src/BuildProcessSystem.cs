/*
 * Builds a scene JSON file from the components in the open Unity scene and writes it to an upload
 * or release folder chosen by isUpload. Execute runs one fixed chain of stages: it refreshes and
 * copies the values of JSON-marked properties into one dictionary, calls the init and begin hooks,
 * fixes file paths, collects clickables, nameplates, show flags, spawns and sorted items, rebuilds
 * avatars, writes the file and calls the end hooks. The progress bar moves up by tenths between
 * stages. On any exception the fail hooks run, a dialog is shown and the error is thrown again.
 * CompareHierarchy breaks ties in the item order by position in the hierarchy.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Threading.Tasks;
using ALVERIX.VketCloudSDK.Builder.Components;
using ALVERIX.VketCloudSDK.Builder.Model;
using ALVERIX.VketCloudSDK.Core;
using UnityEditor;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace ALVERIX.VketCloudSDK.Pipeline
{
    public static class BuildProcessSystem
    {
        /// <summary>
        /// Set to true only after every stage and the end hooks finish, and to false in the catch
        /// block, so callers can read the result of the last run.
        /// </summary>
        public static bool isBuildProcessSucceed;
        /// <summary>
        /// Holds only the fraction shown in the progress bar; nothing else reads it.
        /// </summary>
        private static float progress;

        /// <summary>
        /// Runs all the work synchronously and returns an already completed Task, so awaiting it
        /// adds no concurrency. The isUpload flag is passed to most hooks and picks the output
        /// folder.
        /// </summary>
        public static Task Execute(bool isUpload)
        {
            try
            {
                //scene.json出力処理
                SceneFile sceneFile = new SceneFile();
                // Every stage below writes into this dictionary, which is what gets serialized at
                // the end. Keys set by an earlier stage can be overwritten by a later one, such as
                // "spawns", "items" and "avatars".
                Dictionary<string, object> propertiesDic = sceneFile.Properties;

                // This first pass does not drop EditorOnly objects. Later passes do.
                List<UnityEngine.Component> components = InterfaceFinder.FindObjectsWithInterface<IJsonable>();
                // All components refresh their values before any are read, so one component's
                // refresh can still change what another exposes.
                foreach (IJsonable jsonableBehaviour in components)
                {
                    jsonableBehaviour.SetLatestJsonableValue(isUpload);
                }
                foreach (UnityEngine.Component component in components)
                {
                    Type componentType = component.GetType();
                    foreach (var property in componentType.GetProperties())
                    {
                        // Only the first JsonableProperty on a property is used. Its Value, when
                        // not null, replaces the property name as the JSON key.
                        var attributes = property.GetCustomAttributes(typeof(JsonableProperty), true) as JsonableProperty[];
                        if(attributes.Length > 0)
                        {
                            if(attributes[0].Value != null)
                            {
                                // Keys are shared across components, so if two components expose
                                // the same key, the one visited last wins.
                                propertiesDic[attributes[0].Value] = componentType.GetProperty(property.Name).GetValue(component);
                            }
                            else
                            {
                                propertiesDic[property.Name] = componentType.GetProperty(property.Name).GetValue(component);
                            }
                        }
                    }
                }

                progress = 0.1f;
                EditorUtility.DisplayProgressBar("VketCloudSDK", TranslationDatabase.GetTranslation("BuildAndRun_Setup_SceneFile"), progress);

                components = InterfaceFinder.FindObjectsWithInterface<IBuildProcessInitHandler>();
                foreach (IBuildProcessInitHandler buildProcessInitHandler in components)
                {
                    buildProcessInitHandler.OnBuildProcessInit();
                }

                components = InterfaceFinder.FindObjectsWithInterface<IBuildProcessBeginHandler>();
                foreach (IBuildProcessBeginHandler buildProcessBeginHandler in components)
                {
                    buildProcessBeginHandler.OnBuildProcessBegin();
                }

                progress = 0.2f;
                EditorUtility.DisplayProgressBar("VketCloudSDK", TranslationDatabase.GetTranslation("BuildAndRun_Setup_SceneFile"), progress);

                components = InterfaceFinder.FindObjectsWithInterface<IExportable>();
                // Exported objects tagged EditorOnly are removed here, so none of their paths or
                // overrides reach the output.
                components.RemoveAll(n => n.gameObject.CompareTag("EditorOnly"));
                var overrides = new ArrayList();
                foreach (var component in components)
                {
                    // The checks match the exact type, so a subclass of one of these five types
                    // contributes no overrides.
                    if (component.GetType() == typeof(HEOTextPlane))
                    {
                        HEOTextPlane textPlane = component as HEOTextPlane;
                        if (textPlane.textPlane.overrides != null)
                        {
                            overrides.AddRange(textPlane.textPlane.overrides);
                        }
                    }
                    else if (component.GetType() == typeof(HEOPlane))
                    {
                        HEOPlane plane = component as HEOPlane;
                        if (plane.plane.overrides != null)
                        {
                            overrides.AddRange(plane.plane.overrides);
                        }
                    }
                    else if (component.GetType() == typeof(HEOAudio))
                    {
                        HEOAudio audio = component as HEOAudio;
                        if (audio.Audio.overrides != null)
                        {
                            overrides.AddRange(audio.Audio.overrides);
                        }
                    }
                    else if (component.GetType() == typeof(HEOField))
                    {
                        HEOField field = component as HEOField;
                        if (field.field.overrides != null)
                        {
                            overrides.AddRange(field.field.overrides);
                        }
                    }
                    else if (component.GetType() == typeof(HEOActivity))
                    {
                        HEOActivity activity = component as HEOActivity;
                        if (activity.activity.overrides != null)
                        {
                            overrides.AddRange(activity.activity.overrides);
                        }
                    }
                }

                // Override objects get their file paths set before their owning components.
                // Entries that are not IExportable are skipped.
                foreach (var obj in overrides)
                {
                    if (obj is IExportable exportable)
                    {
                        exportable.SetFilePath(isUpload);
                    }
                }

                foreach (IExportable exportable in components)
                {
                    exportable.SetFilePath(isUpload);
                }

                progress = 0.3f;
                EditorUtility.DisplayProgressBar("VketCloudSDK", TranslationDatabase.GetTranslation("BuildAndRun_Setup_SceneFile"), progress);

                // The non-generic FindObjectsOfType returns only active objects, so properties on
                // inactive objects are not set.
                UnityEngine.Object[] properties = UnityEngine.Object.FindObjectsOfType(typeof(HEOProperty));
                foreach (HEOProperty property in properties)
                {
                    property.SetProperty();
                }

                progress = 0.4f;
                EditorUtility.DisplayProgressBar("VketCloudSDK", TranslationDatabase.GetTranslation("BuildAndRun_Setup_SceneFile"), progress);

                components = InterfaceFinder.FindObjectsWithInterface<IHavingClickable>();
                components.RemoveAll(n => n.gameObject.CompareTag("EditorOnly"));
                foreach (IHavingClickable clickable in components)
                {
                    clickable.CollectClickables(isUpload);
                }

                progress = 0.5f;
                EditorUtility.DisplayProgressBar("VketCloudSDK", TranslationDatabase.GetTranslation("BuildAndRun_Setup_SceneFile"), progress);

                components = InterfaceFinder.FindObjectsWithInterface<IHavingNameplateList>();
                components.RemoveAll(n => n.gameObject.CompareTag("EditorOnly"));
                foreach (IHavingNameplateList nameplateList in components)
                {
                    nameplateList.SetLatestInfo(isUpload);
                }

                progress = 0.6f;
                EditorUtility.DisplayProgressBar("VketCloudSDK", TranslationDatabase.GetTranslation("BuildAndRun_Setup_SceneFile"), progress);

                components = InterfaceFinder.FindObjectsWithInterface<IHavingShowFlag>();
                components.RemoveAll(n => n.gameObject.CompareTag("EditorOnly"));
                foreach (IHavingShowFlag showFlag in components)
                {
                    showFlag.CollectShowFlags();
                }

                progress = 0.7f;
                EditorUtility.DisplayProgressBar("VketCloudSDK", TranslationDatabase.GetTranslation("BuildAndRun_Setup_SceneFile"), progress);

                // Each spawn component first refreshes itself. Then the value of every
                // JsonableProperty on it is added to one flat list, without keys.
                components = InterfaceFinder.FindObjectsWithInterface<ISpawn>();
                components.RemoveAll(n => n.gameObject.CompareTag("EditorOnly"));
                var spawns = new ArrayList();
                foreach (ISpawn spawn in components)
                {
                    spawn.SetLatestInfo();
                    Type componentType = spawn.GetType();
                    foreach (var property in componentType.GetProperties())
                    {
                        var attributes = property.GetCustomAttributes(typeof(JsonableProperty), true);
                        if (attributes.Length > 0)
                        {
                            spawns.Add(componentType.GetProperty(property.Name).GetValue(spawn));
                        }
                    }
                }

                // This replaces any "spawns" value copied into the dictionary in the first pass.
                propertiesDic["spawns"] = spawns;

                progress = 0.8f;
                EditorUtility.DisplayProgressBar("VketCloudSDK", TranslationDatabase.GetTranslation("BuildAndRun_Setup_SceneFile"), progress);

                components = InterfaceFinder.FindObjectsWithInterface<IItem>();
                components.RemoveAll(n => n.gameObject.CompareTag("EditorOnly"));
                // The list is reversed before sorting, so the order of entries whose comparison
                // returns 0 can differ from the order in which they were found.
                components.Reverse();
                // Sorts by ascending Priority, so an item with Priority 1 comes before one with
                // Priority 3. Equal priorities fall back to hierarchy order.
                components.Sort((a, b) =>
                {
                    IItem aItem = a as IItem;
                    IItem bItem = b as IItem;
                    if (aItem.Priority == bItem.Priority)
                    {
                        return CompareHierarchy(a.transform, b.transform);
                    }
                    else if (aItem.Priority > bItem.Priority)
                    {
                        return 1;
                    }
                    else
                    {
                        return -1;
                    }
                });
                var items = new ArrayList();
                foreach (IItem item in components)
                {
                    item.SetLatestInfo(isUpload);
                    Type componentType = item.GetType();
                    foreach (var property in componentType.GetProperties())
                    {
                        var attributes = property.GetCustomAttributes(typeof(JsonableProperty), true);
                        if (attributes.Length > 0)
                        {
                            // As with spawns, the values of all JsonableProperty members are
                            // appended in order, so one item component can add several entries.
                            items.Add(componentType.GetProperty(property.Name).GetValue(item));
                        }
                    }
                }


                // Stored as a new ArrayList built from items, replacing any "items" value from the
                // first pass.
                propertiesDic["items"] = new ArrayList(items);

                progress = 0.9f;
                EditorUtility.DisplayProgressBar("VketCloudSDK", TranslationDatabase.GetTranslation("BuildAndRun_Setup_SceneFile"), progress);

                //avatarsは専用のJsonUtilityで出力
                if (propertiesDic.TryGetValue("avatars", out var avatarsFiles) && avatarsFiles is IEnumerable enumerableAvatarsFiles)
                {
                    // Rebuilds the avatars list from the AvatarFile entries only. Other entries
                    // are dropped and do not use up an index. For example, [AvatarFile, other,
                    // AvatarFile] gives blocks with index 0 and 1.
                    var avatars = new ArrayList();
                    int index = 0;
                    foreach (var avatarsFile in enumerableAvatarsFiles)
                    {
                        if (avatarsFile is AvatarFile file)
                        {
                            var avatarBlock = new AvatarBlock(isUpload, file.vrm, file.motions, file.emotions, file.objectOnAvatars, index++, file.avatar_type, file.height, file.thumbnail, file.en_thumbnail,
                                file.fileMode);
                            avatarBlock.SetHrmFilePath(file.hrmPng, file.hrmAstc, file.hrmEtc2);
                            avatars.Add(avatarBlock);
                        }
                    }
                    propertiesDic["avatars"] = avatars;
                }

                // The file name comes from this setting's worldname. The upload and release
                // folders differ only in which PathManager path is used.
                var vketCloudSetting = UnityEngine.Object.FindObjectOfType<VketCloudSetting>();
                if (isUpload)
                {
                    //scene.json出力
                    HEOJsonUtility.WriteJson(propertiesDic, PathManager.GetUploadSceneFolderPath + vketCloudSetting.worldname + ".json");
                }
                else
                {
                    //scene.json出力
                    HEOJsonUtility.WriteJson(propertiesDic, PathManager.GetReleaseSceneFolderPath + vketCloudSetting.worldname + ".json");
                }

                // End hooks run after the JSON has been written, and EditorOnly objects are
                // excluded.
                components = InterfaceFinder.FindObjectsWithInterface<IBuildProcessEndHandler>();
                components.RemoveAll(n => n.gameObject.CompareTag("EditorOnly"));
                foreach (IBuildProcessEndHandler buildProcessEndHandler in components)
                {
                    buildProcessEndHandler.OnBuildProcessEnd();
                }

                progress = 0.95f;
                EditorUtility.DisplayProgressBar("VketCloudSDK", TranslationDatabase.GetTranslation("BuildAndRun_Setup_SceneFile"), progress);
                
                isBuildProcessSucceed = true;

                progress = 1f;
                EditorUtility.DisplayProgressBar("VketCloudSDK", TranslationDatabase.GetTranslation("BuildAndRun_Setup_SceneFile"), progress);
            }
            catch (Exception e)
            {
                // Any exception in any stage, including one from a hook, ends the build here.
                Debug.LogError(e);

                // Fail hooks are looked up without the EditorOnly filter.
                List<UnityEngine.Component> components = InterfaceFinder.FindObjectsWithInterface<IBuildProcessFailHandler>();
                foreach (IBuildProcessFailHandler buildProcessFailHandler in components)
                {
                    buildProcessFailHandler.OnBuildProcessFail();
                }

                EditorUtility.DisplayDialog("VketCloudSDK", TranslationDatabase.GetTranslation("Dialog_BuildProcessSystem_Fail"), TranslationDatabase.GetTranslation("Dialog_BuildProcessSystem_Close"));
                isBuildProcessSucceed = false;
                // A new exception is thrown with the full text of the original, so callers see a
                // plain Exception instead of the original type.
                throw new Exception(e.ToString());
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// Returns a negative value when a should come first and a positive value when b should.
        /// Returns 0 for the same transform or when either is null.
        /// </summary>
        private static int CompareHierarchy(Transform a, Transform b)
        {
            if (a == null || b == null)
            {
                return 0;
            }

            Transform aParent = a;
            Transform bParent = b;

            // ヒエラルキの深さを計算して同率だった場合は先に生成されたインデックスで勝負する
            while (aParent != null && bParent != null)
            {
                // Both transforms step up the same number of levels on each pass, so the ancestors
                // compared are the same number of steps up, not at the same depth. The loop ends
                // when they share a parent or one of them reaches a root.
                if (aParent == bParent)
                {
                    return 0;
                }

                // When both share a parent, or both are roots, the lower sibling index comes
                // first. For example, siblings at index 0 and 2 give -1.
                if (aParent.parent == bParent.parent) // 兄弟(or ルート同士)なのでインデックス比較
                {
                    return aParent.GetSiblingIndex().CompareTo(bParent.GetSiblingIndex());
                }

                // The side that reaches a root first comes first. For a under R/A and b under R,
                // b's parent is R while a's is A. One step up, b is R, whose parent is null, so
                // the method returns 1 and b comes first.
                if (aParent.parent == null)
                {
                    // aが先
                    return -1;
                }

                if (bParent.parent == null)
                {
                    // bが先
                    return 1;
                }

                aParent = aParent.parent;
                bParent = bParent.parent;
            }

            if (aParent == null && bParent != null)
            {
                // aが先
                return -1;
            }
            else
            {
                // bが先
                return 1;
            }
        }
    }
}
