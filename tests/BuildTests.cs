using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using ALVERIX.VketCloudSDK.Builder.Components;
using ALVERIX.VketCloudSDK.Builder.Model;
using ALVERIX.VketCloudSDK.Core;
using ALVERIX.VketCloudSDK.Pipeline;
using Ionic.Zip;
using Newtonsoft.Json.Linq;
using UnityEditor;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace WorldSdk.Tests
{
    public class BuildTests
    {
        /// <summary>The settings, and a field named Stage with a despawn collider and a textured renderer.</summary>
        private static (VketCloudSetting setting, Material material, Texture2D texture) LayOutScene(int width = 300, int height = 200, int maxTextureSize = 128)
        {
            Directory.CreateDirectory("Assets/Textures");
            // Writes a blank PNG of the requested size, and the line after it lowers the
            // importer's maximum, so with the defaults the export sees a 300×200 image against a
            // 128 limit.
            File.WriteAllBytes("Assets/Textures/stage.png", new Texture2D(width, height).EncodeToPNG());
            ((TextureImporter)AssetImporter.GetAtPath("Assets/Textures/stage.png")).maxTextureSize = maxTextureSize;
            // Creates the essential objects, among them the VketCloudSetting found next. The world
            // name set on that setting becomes the scene file's name, as Round.json and Order.json
            // in the tests show.
            EventBridge.InvokeGenerateEssentialObjects();
            var setting = UnityEngine.Object.FindObjectOfType<VketCloudSetting>();
            setting.worldname = "Round";
            var stage = new GameObject("Stage");
            stage.AddComponent<HEOField>();
            // The first test expects the import to turn this child into a DespawnHeightSetting.
            // Its position (4, -30, 5) is kept, and its x and z scale, 60 and 70, become the area.
            var collider = new GameObject("AreaColliderForDespawn");
            collider.transform.SetParent(stage.transform);
            collider.transform.position = new Vector3(4, -30, 5);
            collider.transform.localScale = new Vector3(60, 1, 70);
            // Loaded through the asset database so the material holds the imported asset itself,
            // which the tests later compare by identity with Assert.Same.
            var texture = AssetDatabase.LoadAssetAtPath<Texture2D>("Assets/Textures/stage.png");
            var material = new Material();
            material.SetTexture("_MainTex", texture);
            stage.AddComponent<Renderer>().sharedMaterials = new[] { material };
            return (setting, material, texture);
        }

        [Fact]
        public void TheBuildItemWritesAReleaseThatImportsBack()
        {
            using var project = new TestProject(withRelease: false);
            var (setting, material, texture) = LayOutScene();
            setting.BaseSetting.version = 5;
            setting.WorldCameraSetting.cameraSetting.tpsmaxdistance = 9;
            setting.rendering.ssao.radius = 2;
            Directory.CreateDirectory("Assets/Avatars");
            File.WriteAllText("Assets/Avatars/hero.vrm", "vrm");
            File.WriteAllText("Assets/Avatars/wave.hem", "hem");
            var avatar = ScriptableObject.CreateInstance<AvatarFile>();
            avatar.vrm = AssetDatabase.LoadAssetAtPath<TextAsset>("Assets/Avatars/hero.vrm");
            avatar.motions.Add(new MotionBlock { motionName = "wave", hem = AssetDatabase.LoadAssetAtPath<TextAsset>("Assets/Avatars/wave.hem") });
            setting.AvatarFieldSetting.avatars.Add(avatar);

            // Runs the build through its menu item, as a user would; the assertions below then
            // read what it wrote under Release.
            Assert.True(EditorHost.Run(() => EditorApplication.ExecuteMenuItem("World SDK/Build")));

            var json = JObject.Parse(File.ReadAllText(project.At("Release/data/scene/Round.json")));
            // Exactly one item is expected, the Stage field with its model under Field, so neither
            // the essential objects nor the despawn collider become items.
            Assert.Equal(JToken.Parse("[{ \"type\": \"field\", \"name\": \"Stage\", \"filename\": \"Field/Stage.heo\", \"properties\": {} }]"), json["items"]);
            Assert.Equal("Avatar/hero.vrm", (string)json["avatars"][0]["filename"]);
            Assert.Equal("motion/wave.hem", (string)json["avatars"][0]["motions"]["wave"]["filename"]);
            Assert.True(File.Exists(project.At("Release/data/Avatar/hero.vrm")));
            Assert.True(File.Exists(project.At("Release/main.html")));
            var model = JObject.Parse(File.ReadAllText(project.At("Release/data/Field/Stage.heo")));
            // The expected 128×64 for a 300×200 image under a 128 maximum matches this reasoning:
            // scaling the longer side to 128 leaves 200 × 128 / 300 ≈ 85, and the nearer power of
            // two to 85 is 64, since it lies 21 above 64 and 43 below 128.
            Assert.Equal(128, (int)model["textures"][0]["width"]);
            Assert.Equal(64, (int)model["textures"][0]["height"]);
            // After the build the material must hold the very texture object it had before.
            Assert.Same(texture, material.GetTexture("_MainTex"));
            Assert.False(Directory.Exists(project.At("Assets/VketCloudSDKTemp")));
            Assert.True(ExportProcessSystem.isExportProcessSucceed);

            // Clearing the scene first means every object found below comes from the imported
            // release, not from the scene that was built.
            SceneManager.CreateScene("Empty");
            // Supplies the folder that the import's folder dialog will return, so the release
            // lands in Assets/Imported, as the motion's asset path further down confirms.
            EditorHost.AnswerFolderPanel(project.At("Assets/Imported"));
            Assert.True(EditorHost.Run(() => EditorApplication.ExecuteMenuItem("World SDK/Import World")));

            var imported = UnityEngine.Object.FindObjectOfType<VketCloudSetting>();
            Assert.Equal(5, imported.BaseSetting.version);
            Assert.Equal(9f, imported.WorldCameraSetting.cameraSetting.tpsmaxdistance);
            Assert.Equal(2f, imported.rendering.ssao.radius);
            Assert.Equal("Assets/Imported/data/motion/wave.hem", AssetDatabase.GetAssetPath(imported.AvatarFieldSetting.avatars.Single().motions.Single().hem));
            Assert.Equal("World", GameObject.Find("Stage").transform.parent.name);
            var despawn = UnityEngine.Object.FindObjectOfType<DespawnHeightSetting>();
            Assert.Equal(new Vector3(4, -30, 5), despawn.transform.position);
            // Vector3 with two arguments leaves z at 0, so the expected area is x 60 and y 70,
            // which are the collider's x and z scale.
            Assert.Equal(new Vector3(60, 70), despawn.areaSize);
        }

        [Theory]
        [InlineData(100, 60, 2048, 128, 64)]
        [InlineData(64, 64, 64, 64, 64)]
        public async Task TexturesWithinTheMaximumAreSnappedToAPowerOfTwo(int width, int height, int max, int expectedWidth, int expectedHeight)
        {
            using var project = new TestProject(withRelease: false);
            // For 100×60 under 2048, 100 lies 36 above 64 and 28 below 128, so it goes up to 128,
            // and 60 lies 4 below 64, giving 128×64. A 64×64 image under a 64 maximum is already a
            // power of two within the limit and stays as it is.
            LayOutScene(width, height, max);
            // SetFilePath(false) sends the model to the Release output read below; with true, as
            // in OnlyAPaidPlanConvertsTheModels, it lands under Upload.
            UnityEngine.Object.FindObjectOfType<HEOField>().SetFilePath(false);

            // Runs the export directly, without the menu. The second argument is the free-plan
            // flag, as OnlyAPaidPlanConvertsTheModels passes it.
            await ExportProcessSystem.Execute(false, true);

            var texture = JObject.Parse(File.ReadAllText(project.At("Release/data/Field/Stage.heo")))["textures"][0];
            Assert.Equal(new[] { expectedWidth, expectedHeight }, new[] { (int)texture["width"], (int)texture["height"] });
        }

        [Fact]
        public async Task JpgNormalMapsAndTexturesWithoutAFileAreExportedAndPutBackAsTheyWere()
        {
            using var project = new TestProject(withRelease: false);
            var (_, material, texture) = LayOutScene();
            using (var jpg = File.Create("Assets/Textures/rock.jpg"))
            {
                // Writes a blank 300×200 JPG so the export has a source that is not a PNG.
                new StbImageWriteSharp.ImageWriter().WriteJpg(new byte[300 * 200 * 3], 300, 200, StbImageWriteSharp.ColorComponents.RedGreenBlue, jpg, 90);
            }
            ((TextureImporter)AssetImporter.GetAtPath("Assets/Textures/rock.jpg")).textureType = TextureImporterType.NormalMap;
            var rock = AssetDatabase.LoadAssetAtPath<Texture2D>("Assets/Textures/rock.jpg");
            // This texture has no file behind it, and the assertions expect it exported at its own
            // width of 8.
            var inMemory = new Texture2D(8, 8);
            material.SetTexture("_BumpMap", rock);
            material.SetTexture("_EmissionMap", inMemory);
            UnityEngine.Object.FindObjectOfType<HEOField>().SetFilePath(false);

            await ExportProcessSystem.Execute(false, true);

            Assert.True(ExportProcessSystem.isExportProcessSucceed);
            var textures = JObject.Parse(File.ReadAllText(project.At("Release/data/Field/Stage.heo")))["textures"];
            // The assertions take index 1 as the normal map and index 2 as the in-memory texture.
            // The JPG must come out as a resized PNG copy whose importer keeps the NormalMap type.
            Assert.EndsWith("/rock_resized.png", (string)textures[1]["path"]);
            Assert.Equal(TextureImporterType.NormalMap, ((TextureImporter)AssetImporter.GetAtPath((string)textures[1]["path"])).textureType);
            Assert.Equal(8, (int)textures[2]["width"]);
            Assert.Same(rock, material.GetTexture("_BumpMap"));
            // Both assets must end up unreadable, which means the export has to leave Read/Write
            // off in their import settings once it is done.
            Assert.False(texture.isReadable);
            Assert.False(rock.isReadable);
        }

        [Theory]
        [InlineData(false, true)]
        [InlineData(true, false)]
        public async Task OnlyAPaidPlanConvertsTheModels(bool isFreePlan, bool converted)
        {
            using var project = new TestProject(withRelease: false);
            LayOutScene();
            UnityEngine.Object.FindObjectOfType<HEOField>().SetFilePath(true);

            // Both cases must write the .heo under Upload, and only a paid plan (isFreePlan false)
            // must also write the converted .gz beside it.
            await ExportProcessSystem.Execute(true, isFreePlan);

            Assert.True(File.Exists(project.At("Upload/data/Field/Stage.heo")));
            Assert.Equal(converted, File.Exists(project.At("Upload/data/Field/Stage.heo.gz")));
        }

        [Fact]
        public async Task ItemsAreOrderedByPriorityThenHierarchyWithoutEditorOnlyObjects()
        {
            using var project = new TestProject(withRelease: false);
            EventBridge.InvokeGenerateEssentialObjects();
            UnityEngine.Object.FindObjectOfType<VketCloudSetting>().worldname = "Order";
            var group = new GameObject("Group");
            // Each tuple gives a name, priority, tag and parent. Hidden is tagged EditorOnly and
            // must not appear among the items, and Late, with the highest priority value, must
            // come last.
            foreach (var (name, priority, tag, parent) in new[] { ("Late", 2, "Untagged", group), ("Second", 1, "Untagged", group), ("Hidden", 0, "EditorOnly", group), ("Third", 1, "Untagged", group), ("First", 1, "Untagged", null) })
            {
                var item = new GameObject(name) { tag = tag };
                item.AddComponent<HEOField>().Priority = priority;
                // For First the parent is null, and SetParent(null) in the stub moves a root
                // object to the end of the scene's root list, after Group.
                item.transform.SetParent(parent?.transform);
            }

            await BuildProcessSystem.Execute(false);

            var items = JObject.Parse(File.ReadAllText(project.At("Release/data/scene/Order.json")))["items"];
            Assert.Equal(new[] { "First", "Second", "Third", "Late" }, items.Select(i => (string)i["name"]));
        }

        /// <summary>
        /// Its begin handler throws, so the test can check that the fail handlers run before the
        /// exception leaves Execute.
        /// </summary>
        public class FailingStage : MonoBehaviour, IBuildProcessBeginHandler, IBuildProcessFailHandler
        {
            public bool failed;

            public void OnBuildProcessBegin() => throw new InvalidOperationException("stage broke");

            public void OnBuildProcessFail() => failed = true;
        }

        [Fact]
        public void AFailingStageCallsTheFailHandlersAndRethrows()
        {
            using var project = new TestProject(withRelease: false);
            EventBridge.InvokeGenerateEssentialObjects();
            var stage = new GameObject("Broken").AddComponent<FailingStage>();

            // Assert.Throws needs the exact type Exception, and the throw has to surface from the
            // call itself, because the returned task is discarded without being awaited.
            var error = Assert.Throws<Exception>(() => { _ = BuildProcessSystem.Execute(false); });

            Assert.Contains("stage broke", error.Message);
            Assert.True(stage.failed);
            Assert.False(BuildProcessSystem.isBuildProcessSucceed);
            Assert.Equal("VketCloudSDK: The build failed. See the console for details.", EditorHost.Dialogs.Last());
        }

        [Fact]
        public void MainHtmlGetsOneTagPerNewScript()
        {
            using var project = new TestProject(withRelease: false);
            File.WriteAllText("main.html", "<html><body>\n</body></html>");
            File.WriteAllText("Assets/a.js", "");
            File.WriteAllText("Assets/b.js", "");
            var a = AssetDatabase.LoadAssetAtPath<TextAsset>("Assets/a.js");
            var b = AssetDatabase.LoadAssetAtPath<TextAsset>("Assets/b.js");

            // The second call repeats a and adds b and a null entry. Afterwards a must still have
            // one tag, b must gain one, and the null entry must add nothing.
            ExportProcessSystem.UpdateMainHtmlContent(project.Root, new List<UnityEngine.Object> { a });
            ExportProcessSystem.UpdateMainHtmlContent(project.Root, new List<UnityEngine.Object> { a, b, null });

            var html = File.ReadAllText("main.html");
            Assert.Equal(1, html.Split("src=\"data/CustomJavaScript/a.js\"").Length - 1);
            Assert.Equal(1, html.Split("src=\"data/CustomJavaScript/b.js\"").Length - 1);
            // The script tags go right before the closing body tag, which stays at the end of the
            // file.
            Assert.EndsWith("</script>\n</body></html>", html);
        }

        [Theory]
        [InlineData(null)]
        [InlineData("<html></html>")]
        public void MainHtmlWithoutAClosingBodyIsLeftAsItIs(string content)
        {
            using var project = new TestProject(withRelease: false);
            // With null there is no main.html at all, and the other case has no closing body tag.
            // In both cases the file must end as it began, and no file may be created.
            if (content != null) File.WriteAllText("main.html", content);
            File.WriteAllText("Assets/a.js", "");

            ExportProcessSystem.UpdateMainHtmlContent(project.Root, new List<UnityEngine.Object> { AssetDatabase.LoadAssetAtPath<TextAsset>("Assets/a.js") });

            Assert.Equal(content, File.Exists("main.html") ? File.ReadAllText("main.html") : null);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void CopyDirectoryCopiesSubfoldersOnlyWhenAsked(bool copySubDirs)
        {
            using var project = new TestProject(withRelease: false);
            Directory.CreateDirectory("src/sub");
            File.WriteAllText("src/top.txt", "top");
            File.WriteAllText("src/sub/inner.txt", "inner");

            // The third argument decides whether src/sub is copied, while top-level files are
            // copied either way.
            ExportProcessSystem.CopyDirectory("src", "dst", copySubDirs);

            Assert.Equal("top", File.ReadAllText("dst/top.txt"));
            Assert.Equal(copySubDirs, File.Exists("dst/sub/inner.txt"));
        }

        [Fact]
        public async Task AConvertedArchiveEntryOutsideTheFolderIsSkipped()
        {
            using var project = new TestProject(withRelease: false);
            Directory.CreateDirectory("out/model");
            using (var zip = new ZipFile())
            {
                zip.AddEntry("model.heo.gz", "inside");
                // Extracted into out/model, this entry's path resolves to out/escaped.txt, outside
                // the target folder, and the last assertion checks that this file was not written.
                zip.AddEntry("../escaped.txt", "outside");
                zip.Save("answer.zip");
            }
            // DownloadAndExtractZip is private and static, so the test reaches it through
            // reflection and passes the archive's location as a file URI.
            var extract = typeof(ExportProcessSystem).GetMethod("DownloadAndExtractZip", BindingFlags.NonPublic | BindingFlags.Static);

            // Invoke returns the method's Task, and awaiting it makes both assertions see the
            // finished extraction.
            await (Task)extract.Invoke(null, new object[] { new Uri(project.At("answer.zip")).AbsoluteUri, project.At("out/model") });

            Assert.True(File.Exists("out/model/model.heo.gz"));
            Assert.False(File.Exists("out/escaped.txt"));
        }
    }
}
