/*
 * Starts the local web app for one test and points AssetUploader's base, uploader and world
 * listing URLs at it, so SDK calls made during the test reach it. Each instance has its own
 * temporary store folder, which Dispose deletes after stopping the app. Extra arguments such as
 * --world Plaza are appended to the start arguments. SignIn reads a code off the authorize page
 * and exchanges it for tokens.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using ALVERIX.VketCloudSDK.Pipeline;
using Microsoft.AspNetCore.Builder;

namespace WorldSdk.Tests
{
    /// <summary>The services' stand-in, started on 127.0.0.1 for a test, with the SDK's settings pointed at it.</summary>
    public sealed class Services : IDisposable
    {
        private readonly WebApplication _app;

        public string Url { get; }

        public string Store { get; } = Path.Combine(Path.GetTempPath(), "worldsdk-store-" + Guid.NewGuid().ToString("N"));

        public Services(params string[] args)
        {
            // Port 0 lets the OS choose a free port; the address actually bound is read back from
            // Urls once the app has started.
            _app = WorldServices.Program.Create(new[] { "--urls", "http://127.0.0.1:0", "--store", Store }.Concat(args).ToArray());
            _app.StartAsync().Wait();
            Url = _app.Urls.First();
            AssetUploader.VketCloudBaseUrl = Url;
            AssetUploader.VketCloudUploaderUrl = Url;
            AssetUploader.VketCloudWorldIDUrl = Url + "/v1/licenses/worlds";
        }

        /// <summary>A code read off the sign-in page.</summary>
        public static async Task<string> CodeFromPage(string url)
        {
            string page = await new HttpClient().GetStringAsync(url);
            return Regex.Match(page, "<code>([^<]+)</code>").Groups[1].Value;
        }

        public async Task<AssetUploader.AccessTokenProvider.Result> SignIn()
        {
            var provider = new AssetUploader.AccessTokenProvider(Url, AssetUploader.VketAccountClientId, "urn:ietf:wg:oauth:2.0:oob");
            return (await provider.ProvideRefreshTokenAsync(await CodeFromPage(Url + "/oauth/authorize"))).Result;
        }

        public void Dispose()
        {
            _app.StopAsync().Wait();
            if (Directory.Exists(Store)) Directory.Delete(Store, true);
        }
    }
}
