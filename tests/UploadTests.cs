/*
 * Tests the upload path: the Upload World menu item, the world picker, the build into an Upload
 * folder, the zip received by the local app, and the checks that stop an upload. LayOutScene sets
 * up a scene with the essential objects and a textured stage, so tests can check afterwards that
 * the scene was restored. Uploads read a refresh token kept in EditorPrefs, which KeepToken
 * obtains from the app. Tests that clear or spoil that token expect the sign-in window or a
 * failure dialog, and expect no store folder.
 */
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using ALVERIX.VketCloudSDK.Builder.Components;
using ALVERIX.VketCloudSDK.Core;
using ALVERIX.VketCloudSDK.Pipeline;
using Ionic.Zip;
using Newtonsoft.Json;
using UnityEditor;
using UnityEngine;
using Xunit;

namespace WorldSdk.Tests
{
    public class UploadTests
    {
        private static (Material material, Texture2D texture) LayOutScene()
        {
            Directory.CreateDirectory("Assets");
            File.WriteAllBytes("Assets/stage.png", new Texture2D(30, 20).EncodeToPNG());
            // The essential objects give the scene its setting component, which the IBL test
            // reads.
            EventBridge.InvokeGenerateEssentialObjects();
            var stage = new GameObject("Stage");
            stage.AddComponent<HEOField>();
            var texture = AssetDatabase.LoadAssetAtPath<Texture2D>("Assets/stage.png");
            var material = new Material();
            material.SetTexture("_MainTex", texture);
            // The material and texture are returned so a test can confirm the texture is back on
            // the material after the build.
            stage.AddComponent<Renderer>().sharedMaterials = new[] { material };
            return (material, texture);
        }

        private static async Task KeepToken(Services services)
        {
            // Keeps the refresh token where the upload reads it; tests that set it blank instead
            // expect the sign-in window.
            EditorPrefs.SetString("VketCloudSDKUserToken", (await services.SignIn()).RefreshToken);
        }

        private static void RunUploadItem() => Assert.True(EditorHost.Run(() => EditorApplication.ExecuteMenuItem("World SDK/Upload World")));

        [Fact]
        public async Task UploadWorldSendsTheBuiltZipAndLeavesTheSceneAsItWas()
        {
            using var project = new TestProject();
            // With --world Plaza the app lists one world, Plaza, which becomes the picker's only
            // button.
            using var services = new Services("--world", "Plaza");
            await KeepToken(services);
            var (material, texture) = LayOutScene();
            // A heo file is previewed into the scene to add a Preview object, which must still
            // exist after the upload.
            File.WriteAllText("preview.heo", JsonConvert.SerializeObject(new heliodor.HEONode { name = "Preview", position = new float[3], rotation = new float[] { 0, 0, 0, 1 }, scale = new float[] { 1, 1, 1 } }));
            new HEOPreview().ReadHEOFile(new GameObject("Imported"), "preview.heo");

            RunUploadItem();
            Assert.Equal(new[] { "Plaza" }, EditorHost.Buttons);
            Assert.True(EditorHost.Run(() => EditorHost.Click("Plaza")));

            Assert.Equal("VketCloudSDK: The upload completed.", EditorHost.Dialogs.Last());
            // The store must hold exactly one file, the received zip.
            using var zip = ZipFile.Read(Directory.GetFiles(services.Store).Single());
            var names = zip.Entries.Select(e => e.FileName).ToList();
            Assert.Contains("main.html", names);
            Assert.Contains("data/scene/world0001.json", names);
            Assert.Contains("data/Field/Stage.heo", names);
            // The stage model is sent uncompressed, with no .gz copy alongside.
            Assert.DoesNotContain("data/Field/Stage.heo.gz", names);
            Assert.Same(texture, material.GetTexture("_MainTex"));
            Assert.NotNull(GameObject.Find("Preview"));
            // The uploading flag in PlayerPrefs must be back to 0 once the upload ends.
            Assert.Equal(0, PlayerPrefs.GetInt("_UPLOADING_FLAG"));
        }

        [Fact]
        public async Task AnsweringNoUploadsNothing()
        {
            using var project = new TestProject();
            using var services = new Services("--world", "Plaza");
            await KeepToken(services);
            LayOutScene();
            // From here every dialog answers no, so after the world is picked nothing may be built
            // or sent.
            EditorHost.AnswerDialogs(false);

            RunUploadItem();
            Assert.True(EditorHost.Run(() => EditorHost.Click("Plaza")));

            Assert.False(Directory.Exists(services.Store));
            // Declining stops the run before the Upload build folder is created.
            Assert.False(Directory.Exists(project.At("Upload")));
        }

        [Fact]
        public void WithoutAKeptTokenTheSignInOpensAndNothingIsUploaded()
        {
            using var project = new TestProject();
            using var services = new Services("--world", "Plaza");
            EditorPrefs.SetString("VketCloudSDKUserToken", "");
            LayOutScene();

            RunUploadItem();

            Assert.Single(EditorHost.OpenWindows.OfType<LoginManager>());
            // Without a token the sign-in window opens instead of the world picker.
            Assert.Empty(EditorHost.OpenWindows.OfType<WorldSelecter>());
            Assert.False(Directory.Exists(services.Store));
        }

        [Fact]
        public void ASceneWithoutSettingsShowsTheNoneWorldDialog()
        {
            using var project = new TestProject();

            // LayOutScene isn't called here, so the scene has no setting component; the world is
            // built from json holding only an id and a name.
            AssetUploader.WorldUploadCheck(JsonConvert.DeserializeObject<Worlds.World>("{ \"world_id\": \"w\", \"name\": \"Plaza\" }"), true);

            Assert.Equal("No world settings: The scene has no world settings. Add them before uploading.", EditorHost.Dialogs.Last());
        }

        public class FailingStage : MonoBehaviour, IBuildProcessBeginHandler
        {
            /// <summary>
            /// Throws as soon as the build starts, so the upload must stop at the build step.
            /// </summary>
            public void OnBuildProcessBegin() => throw new System.InvalidOperationException("stage broke");
        }

        [Fact]
        public void AFailedBuildShowsTheBuildErrorAndUploadsNothing()
        {
            using var project = new TestProject();
            using var services = new Services();
            LayOutScene();
            new GameObject("Broken").AddComponent<FailingStage>();

            // Upload is called directly with a world id, skipping the menu and the picker.
            Assert.True(EditorHost.Run(async () => await AssetUploader.Upload("world0001", true)));

            Assert.Equal("VketCloudSDK: The build failed, so nothing was uploaded.", EditorHost.Dialogs.Last());
            Assert.False(Directory.Exists(services.Store));
        }

        [Fact]
        public void AFailedSignInDuringTheUploadShowsTheFailureDialog()
        {
            using var project = new TestProject();
            using var services = new Services("--world", "Plaza");
            // The app rejects this token, so sign-in fails mid-upload, and the dialog reports it
            // as a failed export.
            EditorPrefs.SetString("VketCloudSDKUserToken", "expired");
            LayOutScene();

            Assert.True(EditorHost.Run(() => AssetUploader.WorldUploadCheck(JsonConvert.DeserializeObject<Worlds.World>("{ \"world_id\": \"world0001\", \"name\": \"Plaza\" }"), true)));

            Assert.Equal("VketCloudSDK: The export failed, so nothing was uploaded.", EditorHost.Dialogs.Last());
            Assert.False(Directory.Exists(services.Store));
        }

        [Fact]
        public async Task IblCubemapsAreCopiedUnderTheirExportNamesAndMipmapGroups()
        {
            using var project = new TestProject();
            LayOutScene();
            var ibl = Object.FindObjectOfType<VketCloudSetting>().rendering.ibl;
            ibl.ibldiffuse = "ibl/diffuse";
            ibl.iblspecularmipmapcount = 2;
            ibl.cubemap_diffuse = Enumerable.Range(0, 6).Select(i => project.At($"d{i}.png")).ToArray();
            ibl.cubemap_specular = Enumerable.Range(0, 12).Select(i => project.At($"s{i}.png")).ToArray();
            foreach (var file in ibl.cubemap_diffuse.Concat(ibl.cubemap_specular))
            {
                // Each file's text is its own name, so a copied file's content shows which source
                // it came from.
                File.WriteAllText(file, Path.GetFileNameWithoutExtension(file));
            }

            // Builds into the Upload folder under the project root without sending anything.
            await AssetUploader.ComposeProject(false, true);

            Assert.Equal("d0", File.ReadAllText(project.At("Upload/data/ibl/diffuse/ibl_diffuse_cube_1.png")));
            // d0 becomes cube_1 and d3 becomes cube_0, so the six diffuse faces are renamed to
            // export face numbers, not copied in order.
            Assert.Equal("d3", File.ReadAllText(project.At("Upload/data/ibl/diffuse/ibl_diffuse_cube_0.png")));
            Assert.Equal("s1", File.ReadAllText(project.At("Upload/data/ibl/specular/ibl_specular_cube_0_3.png")));
            // With a mipmap count of 2, the 12 specular files form two groups of 6. s1 is second
            // in group 0 and s7 is second in group 1, and both become face 3 of their group.
            Assert.Equal("s7", File.ReadAllText(project.At("Upload/data/ibl/specular/ibl_specular_cube_1_3.png")));
            Assert.Equal(12, Directory.GetFiles(project.At("Upload/data/ibl/specular")).Length);
        }

        /// <summary>
        /// A world with no license counts as free, as does the label free; any other label is paid.
        /// </summary>
        [Theory]
        [InlineData("{ \"license\": { \"license_plan\": { \"label\": \"free\" } } }", true)]
        [InlineData("{ \"license\": { \"license_plan\": { \"label\": \"standard\" } } }", false)]
        [InlineData("{ }", true)]
        public void OnlyAPlanLabelledOtherThanFreeIsPaid(string world, bool isFreePlan)
        {
            Assert.Equal(isFreePlan, WorldSelecter.IsFreePlan(JsonConvert.DeserializeObject<Worlds.World>(world)));
        }
    }
}
