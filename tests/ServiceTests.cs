/*
 * Tests sign-in, token exchange, request handles and world management against the local web app
 * that Services starts. Sign-in through the login window works by hooking Application.URLOpened:
 * when the window opens the sign-in page, the handler types a code and clicks Login. If no code is
 * given, the code is read from that page. Token tests call AssetUploader directly with the app's
 * URL and a fixed redirect string. World tests create, list and delete worlds with an id token
 * exchanged from a refresh token.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using ALVERIX.VketCloudSDK.Core;
using ALVERIX.VketCloudSDK.Pipeline;
using UnityEditor;
using UnityEngine;
using Xunit;

namespace WorldSdk.Tests
{
    public class ServiceTests
    {
        private static void SignInThroughTheWindow(string code)
        {
            // Runs when the login window opens its URL; the page is fetched on a worker task and
            // waited on, so the handler itself stays synchronous.
            Action<string> paste = url =>
            {
                EditorHost.Type(code ?? Task.Run(() => Services.CodeFromPage(url)).Result);
                EditorHost.Click("Login");
            };
            Application.URLOpened += paste;
            try
            {
                Assert.True(EditorHost.Run(() => LoginManager.ShowLoginBrowser()));
            }
            finally
            {
                // Removed in finally so later tests that open URLs don't type into a window.
                Application.URLOpened -= paste;
            }
        }

        [Fact]
        public void TheLoginWindowKeepsTheRefreshTokenOfTheCodeFromThePage()
        {
            using var project = new TestProject(withRelease: false);
            using var services = new Services();
            // Clearing the kept token first gives the non-empty check below its meaning.
            EditorPrefs.SetString("VketCloudSDKUserToken", "");

            SignInThroughTheWindow(null);

            Assert.NotEmpty(EditorPrefs.GetString("VketCloudSDKUserToken"));
            Assert.Empty(EditorHost.OpenWindows);
        }

        [Fact]
        public void AWrongCodeIsRefusedAndNothingIsKept()
        {
            using var project = new TestProject(withRelease: false);
            using var services = new Services();
            EditorPrefs.SetString("VketCloudSDKUserToken", "");

            SignInThroughTheWindow("wrong");

            Assert.Equal("", EditorPrefs.GetString("VketCloudSDKUserToken"));
            Assert.Equal("Error: Sign-in failed. Sign in again.", EditorHost.Dialogs.Last());
            // After a refused code the login window stays open for another try.
            Assert.Single(EditorHost.OpenWindows.OfType<LoginManager>());
        }

        [Fact]
        public async Task AKeptRefreshTokenGivesAnIdTokenAndAnUnknownOneNone()
        {
            using var services = new Services();
            var signedIn = await services.SignIn();
            var error = new StringWriter();
            // Console error output is captured because the failed exchange below is expected to
            // report there.
            var standardError = Console.Error;
            Console.SetError(error);
            try
            {
                var tokens = await AssetUploader.GetAccessTokenAsync(services.Url, AssetUploader.VketAccountClientId, "urn:ietf:wg:oauth:2.0:oob", signedIn.RefreshToken);
                Assert.False(string.IsNullOrEmpty(tokens.IdToken));
                // The exchange hands back the same refresh token it was given.
                Assert.Equal(signedIn.RefreshToken, tokens.RefreshToken);
                // An unknown refresh token yields null rather than an exception.
                Assert.Null(await AssetUploader.GetAccessTokenAsync(services.Url, AssetUploader.VketAccountClientId, "urn:ietf:wg:oauth:2.0:oob", "unknown"));
            }
            finally
            {
                Console.SetError(standardError);
            }
            Assert.Contains("Failed to get access token", error.ToString());
        }

        [Fact]
        public async Task AFailedRequestGivesAFailedHandleWithItsStatusCode()
        {
            using var services = new Services();
            var provider = new AssetUploader.AccessTokenProvider(services.Url, AssetUploader.VketAccountClientId, "urn:ietf:wg:oauth:2.0:oob");

            var handle = await provider.ProvideAccessTokenAsync("unknown");
            // The Worlds object gets the world listing URL and an empty token, while the list call
            // itself uses the unknown token.
            var worlds = await new Worlds(AssetUploader.VketCloudWorldIDUrl, "").ProvideWorlds("unknown");

            // Both APIs report the app's 401 through a failed, completed handle carrying a
            // NetworkException instead of throwing.
            Assert.True(handle.IsFailed && handle.IsCompleted);
            Assert.Equal(401, ((AssetUploader.NetworkException)handle.OperationException).StatusCode);
            Assert.True(worlds.IsFailed);
            Assert.Equal(401, ((Worlds.NetworkException)worlds.OperationException).StatusCode);
        }

        [Fact]
        public void AFailedHandleHandsItselfToCompleted()
        {
            var handle = new AssetUploader.ProvideHandle<string>();
            AssetUploader.ProvideHandle<string> completed = null;
            handle.Completed += h => completed = h;

            // Fail is non-public, so it is reached through reflection; Completed must receive the
            // handle itself.
            typeof(AssetUploader.ProvideHandle<string>).GetMethod("Fail", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(handle, new object[] { new Exception("failed") });

            Assert.Same(handle, completed);
        }

        [Fact]
        public async Task AWorldIsCreatedListedWithItsThumbnailAndDeleted()
        {
            using var project = new TestProject(withRelease: false);
            using var services = new Services();
            // Signs in, then exchanges the refresh token for an id token; this exchange passes
            // empty client id and redirect strings.
            string idToken = (await AssetUploader.GetAccessTokenAsync(services.Url, "", "", (await services.SignIn()).RefreshToken)).IdToken;
            // Written as real PNGs in the current directory, the project root, so the thumbnail's
            // 3 by 2 size can be read back later.
            File.WriteAllBytes("thumb.png", new Texture2D(3, 2).EncodeToPNG());
            File.WriteAllBytes("a.png", new Texture2D(1, 1).EncodeToPNG());
            var admin = new Worlds(services.Url, idToken);

            // The image list has a blank entry between two copies of a.png. The listing expects
            // image0 and image2, so the blank is skipped and each image keeps its list index.
            await admin.CreateWorldAsync(idToken, "lic", "creator", "Plaza", "A square", "thumb.png", new List<string> { "a.png", "", "a.png" }, published: true);
            var world = (await new Worlds(AssetUploader.VketCloudWorldIDUrl, idToken).ProvideWorlds(idToken)).Result._worlds.Single();

            Assert.Equal("Plaza", world._name);
            Assert.True(world._published);
            Assert.False(world._nsfw);
            Assert.Equal(new[] { "image0", "image2" }, world._images.Select(i => i._image._url.Split('/').Last()));
            var thumbnail = await AssetUploader.GetthumbnailAsync(world._thumbnail._url);
            Assert.Equal((3, 2), (thumbnail.width, thumbnail.height));

            await admin.DeleteWorldAsync(idToken, "lic", world._id);
            Assert.Empty((await new Worlds(AssetUploader.VketCloudWorldIDUrl, idToken).ProvideWorlds(idToken)).Result._worlds);
            // A second delete throws, and the 404 response code appears in the message.
            var again = await Assert.ThrowsAsync<Exception>(() => admin.DeleteWorldAsync(idToken, "lic", world._id));
            Assert.Contains("Response Code: 404", again.Message);
        }

        [Fact]
        public async Task AWorldWithoutAThumbnailIsRefused()
        {
            using var services = new Services();

            // A null thumbnail path must throw with exactly this message.
            var error = await Assert.ThrowsAsync<Exception>(() => new Worlds(services.Url, "").CreateWorldAsync("", "lic", "creator", "Plaza", "", null));

            Assert.Equal("Failed to create world: Thumbnail is required", error.Message);
        }

        [Theory]
        [InlineData("")]
        [InlineData("/files/99/thumbnail")]
        public async Task NoThumbnailGivesThePlaceholderIcon(string path)
        {
            using var services = new Services();

            // An empty path is passed as is; otherwise the path of a file id that no world in the
            // fresh store has is joined to the app URL. Both must give the placeholder icon asset.
            var icon = await AssetUploader.GetthumbnailAsync(path == "" ? "" : services.Url + path);

            Assert.EndsWith("Resources/UserIconPlaceholder.png", AssetDatabase.GetAssetPath(icon));
        }
    }
}
