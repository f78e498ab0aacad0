/*
 * Tests world import both through the Import World menu item and by calling its parts directly:
 * the import system, the file manager, the action factory and the settings reader. Menu runs queue
 * a folder answer with EditorHost first, then check the scene, the asset paths and the dialogs.
 * Each test builds a fresh TestProject, which copies a sample release into a temporary root and
 * makes it the current directory, so paths such as Assets/Imported resolve there. EditorHost's
 * dialog and window lists are shared, so tests compare only the newest dialog or count from a
 * saved index.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ALVERIX.VketCloudSDK.Builder;
using ALVERIX.VketCloudSDK.Builder.Components;
using ALVERIX.VketCloudSDK.Builder.Model;
using ALVERIX.VketCloudSDK.Pipeline;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEditor;
using UnityEngine;
using Xunit;

namespace WorldSdk.Tests
{
    public class ImportTests
    {
        /// <summary>
        /// The folder is queued as the answer to the next folder picker before the menu item runs,
        /// because the import asks for its destination; the assertion requires EditorHost.Run to
        /// report true.
        /// </summary>
        private static void RunImport(string folder)
        {
            EditorHost.AnswerFolderPanel(folder);
            Assert.True(EditorHost.Run(() => EditorApplication.ExecuteMenuItem("World SDK/Import World")));
        }

        [Fact]
        public void ImportWorldFillsTheSettingAndMakesTheItems()
        {
            using var project = new TestProject();
            RunImport(project.At("Assets/Imported"));

            Assert.Equal("Complete: Import Complete", EditorHost.Dialogs.Last());
            var setting = Object.FindObjectOfType<VketCloudSetting>();
            Assert.Equal("world", setting.worldname);
            Assert.Equal(3, setting.BaseSetting.version);
            Assert.Equal("far", setting.WorldCameraSetting.cameraSetting.defaulttpsadjusttype);
            Assert.Equal(0.8f, setting.rendering.bloom.intensity);
            // Imported assets land under the chosen folder's data subfolder, mirroring the
            // release's data layout.
            Assert.Equal("Assets/Imported/data/Field/main.hs", AssetDatabase.GetAssetPath(setting.BaseSetting.heoScripts[0]));
            var avatar = setting.AvatarFieldSetting.avatars.Single();
            Assert.Equal("Assets/Imported/data/AvatarFile_0.asset", AssetDatabase.GetAssetPath(avatar));
            // The avatar asset must exist on disk as well as be known to the asset database.
            Assert.True(File.Exists(project.At("Assets/Imported/data/AvatarFile_0.asset")));
            Assert.Equal("Assets/Imported/data/motion/walk.hem", AssetDatabase.GetAssetPath(avatar.motions.Single().hem));
            Assert.Equal(1.7f, avatar.objectOnAvatars[0].posInEditor.y);
            Assert.Equal(70000, setting.myavatar.filter.polygon);

            var stage = GameObject.Find("Stage").transform;
            Assert.Equal("World", stage.parent.name);
            var collider = GameObject.Find("AreaColliderForDespawn").transform;
            var despawn = Object.FindObjectOfType<DespawnHeightSetting>();
            // The despawn setting must take the area collider's position; its area size is
            // compared with a two-value Vector3, so z is expected to be 0.
            Assert.Equal(collider.position, despawn.transform.position);
            Assert.Equal(new Vector3(30, 40), despawn.areaSize);
            Assert.Equal(0, GameObject.Find("Sign").transform.childCount);
            Assert.Null(GameObject.Find("Music"));
        }

        [Fact]
        public void SeveralJsonFilesOpenThePickerAndOnePickImportsOnce()
        {
            using var project = new TestProject();
            // A copy of world.json with a different worldname is written beside it, so the scene
            // folder holds two candidate json files.
            var world = File.ReadAllText(project.At("Release/data/scene/world.json"));
            File.WriteAllText(project.At("Release/data/scene/other.json"), world.Replace("\"worldname\": \"world\"", "\"worldname\": \"other\""));
            // Dialogs are counted now so that only the dialogs raised by this test are compared
            // afterwards.
            int dialogs = EditorHost.Dialogs.Count;

            RunImport(project.At("Assets/Imported"));
            // A second menu run must not open a second picker, and no import happens until a file
            // is clicked.
            RunImport(project.At("Assets/Imported"));
            Assert.Single(EditorHost.OpenWindows.OfType<JsonFileSelecter>());
            Assert.True(EditorHost.Run(() => EditorHost.Click("other.json")));

            // Exactly one completion dialog after the click shows the two menu runs led to a
            // single import.
            Assert.Equal(new[] { "Complete: Import Complete" }, EditorHost.Dialogs.Skip(dialogs));
            Assert.Equal("other", Object.FindObjectOfType<VketCloudSetting>().worldname);
            // The picker closes itself once a file is picked.
            Assert.Empty(EditorHost.OpenWindows);
        }

        /// <summary>
        /// AssetsExtra starts with the same letters as Assets without being inside it, so both
        /// names must be refused.
        /// </summary>
        [Theory]
        [InlineData("AssetsExtra")]
        [InlineData("Other")]
        public void AFolderOutsideAssetsIsRefused(string folder)
        {
            using var project = new TestProject();
            Directory.CreateDirectory(project.At(folder));
            RunImport(project.At(folder));

            Assert.Equal("Error: Select a folder inside the project's Assets folder.", EditorHost.Dialogs.Last());
            // A refused folder must get no data copied into it and no setting component in the
            // scene.
            Assert.False(Directory.Exists(project.At(folder + "/data")));
            Assert.Null(Object.FindObjectOfType<VketCloudSetting>());
        }

        /// <summary>
        /// The missing case writes no file because its content is null; the broken case writes json
        /// cut off after its first key, so parsing fails.
        /// </summary>
        [Theory]
        [InlineData("missing.json", null, ImportProcessSystemErrorType.WorldJsonNotFound)]
        [InlineData("broken.json", "{ \"worldname\": ", ImportProcessSystemErrorType.WorldJsonSerializeError)]
        public void AJsonThatCannotBeReadEndsWithAnErrorAndNoImport(string name, string content, ImportProcessSystemErrorType expected)
        {
            using var project = new TestProject();
            if (content != null)
            {
                File.WriteAllText(project.At("Release/data/scene/" + name), content);
            }
            var errors = new List<ImportProcessSystemErrorType>();
            // Built directly with its folders and target json name, so the menu and the folder
            // picker are bypassed.
            var ips = new ImportProcessSystem { ReleaseFolder = project.At("Release"), DestFolder = project.At("Assets/Imported"), TargetJsonName = name };
            ips.ErrorEventHandler += (type, message) => errors.Add(type);
            ips.Execute();

            Assert.Equal(new[] { expected }, errors);
            // A null EditorApplication.update shows that no delegate is left on the editor update
            // loop after the failure.
            Assert.Null(EditorApplication.update);
            // The failure must stop the run before the destination folder is created.
            Assert.False(Directory.Exists(project.At("Assets/Imported")));
        }

        [Fact]
        public void TheCopySkipsEditorAndScriptFilesAndKeepsEarlierCopies()
        {
            using var project = new TestProject();
            // A file already at the destination must survive the copy with its earlier content.
            Directory.CreateDirectory(project.At("Assets/Imported/data/gui"));
            File.WriteAllText(project.At("Assets/Imported/data/gui/menu.json"), "earlier");

            new ImportProcessSystemFileManager(project.At("Release/data"), project.At("Assets/Imported/data")).RunCopy();

            var gui = Directory.GetFiles(project.At("Assets/Imported/data/gui")).Select(Path.GetFileName);
            // The gui folder must end up holding only menu.json, so no other release files are
            // copied into it.
            Assert.Equal(new[] { "menu.json" }, gui);
            Assert.Equal("earlier", File.ReadAllText(project.At("Assets/Imported/data/gui/menu.json")));
            // Kinds that are not skipped, such as the stage model, are still copied.
            Assert.True(File.Exists(project.At("Assets/Imported/data/Field/Stage.heo")));
        }

        [Fact]
        public void AnHeoObjectWithoutAFileNameKeepsNoFile()
        {
            using var project = new TestProject();
            var fm = new ImportProcessSystemFileManager(project.At("Release/data"), project.At("Assets/Imported/data"));
            // The object has a name, type heo and a position given as a JArray, but no file key.
            var objects = new[] { new Dictionary<string, object> { ["name"] = "hat", ["type"] = "heo", ["pos"] = new JArray(1, 2, 3) } };

            var result = objects.ToObjectList(fm).Single();

            Assert.Equal(ObjectType.heo, result.objecttype);
            Assert.Equal(new Vector3(1, 2, 3), result.posInEditor);
            // With no file name, no heo or hep asset is attached.
            Assert.Null(result.heoOrHep);
        }

        /// <summary>
        /// Used as the action class that the type string testjump, differing only in case, must
        /// select; secret carries JsonIgnore so the test can show ignored fields keep their
        /// initializer.
        /// </summary>
        public class TestJump : IAction
        {
            public int height;
            public string label;
            [JsonIgnore] public string secret = "kept";
        }

        [Fact]
        public void AnActionIsMadeByItsTypeNameWithIntsConvertedAndIgnoredFieldsKept()
        {
            // The height is passed as a long, as Newtonsoft.Json gives for integers, and must
            // still land in the int field.
            var action = SettingHelper.InstanceIAction(new Dictionary<string, object> { ["type"] = "testjump", ["height"] = 3L, ["label"] = "up", ["secret"] = "set" });

            var jump = Assert.IsType<TestJump>(action);
            Assert.Equal(3, jump.height);
            Assert.Equal("up", jump.label);
            // The ignored field keeps its initial value, not the supplied set.
            Assert.Equal("kept", jump.secret);
        }

        [Fact]
        public void ASettingsJsonFillsTheCameraAndAvatarSettings()
        {
            // A fresh component, so fields absent from the json stay at their defaults.
            var setting = new GameObject("Settings").AddComponent<VketCloudSetting>();
            var json = JObject.Parse("{ \"camera\": { \"tpsmaxdistance\": 9, \"smoothing\": true, \"defaulttpsadjusttype\": \"near\" }, \"avatar\": { \"avatariconshow\": true } }");

            SettingReader.SetVketCloudSetting(ref setting, json);

            Assert.Equal(9f, setting.WorldCameraSetting.cameraSetting.tpsmaxdistance);
            Assert.True(setting.WorldCameraSetting.cameraSetting.smoothing);
            Assert.Equal("near", setting.WorldCameraSetting.cameraSetting.defaulttpsadjusttype);
            // photoradius is absent from the json and stays 0.
            Assert.Equal(0f, setting.WorldCameraSetting.cameraSetting.photoradius);
            Assert.True(setting.AvatarFieldSetting.avatariconshow);

            // A second json holding only tpsmaxdistance must update that field and leave the
            // earlier avatar setting alone, so reading merges into the existing component.
            SettingReader.SetVketCloudSetting(ref setting, JObject.Parse("{ \"camera\": { \"tpsmaxdistance\": 4 } }"));

            Assert.Equal(4f, setting.WorldCameraSetting.cameraSetting.tpsmaxdistance);
            Assert.True(setting.AvatarFieldSetting.avatariconshow);
        }
    }
}
