/*
 * Drives the editor-side world upload: it signs in through an OAuth server, composes and exports
 * the scene into an upload folder, zips it and sends the zip to an asset service. The nested
 * request classes AccessTokenProvider, Profile and ZipUploader wrap a UnityWebRequest in a
 * TaskCompletionSource so it can be awaited. Most of them report through a ProvideHandle that
 * holds either the parsed JSON result or a NetworkException. Static helpers turn a failed handle
 * into a logged error and a null return. A refresh token kept in EditorPrefs is exchanged for an
 * ID token before each world-list fetch or upload, and the static IDToken field holds the latest
 * one.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Threading.Tasks;
using ALVERIX.VketCloudSDK.Builder.Components;
using ALVERIX.VketCloudSDK.Components;
using ALVERIX.VketCloudSDK.Core;
using Ionic.Zip;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEditor;
using UnityEditor.PackageManager;
using UnityEngine;
using UnityEngine.Networking;
using Debug = UnityEngine.Debug;

namespace ALVERIX.VketCloudSDK.Pipeline
{
    public class AssetUploader
    {
        /// <summary>
        /// Shared logger for the static helpers below. They log failures here and return null
        /// instead of throwing, so their callers must check for null.
        /// </summary>
        private static void ErrorMessage(string mes) => Debug.LogError(mes);

        /// <summary>
        /// Root of the OAuth server. ShowLoginPage appends /oauth/authorize to it, and GetIdToken
        /// sends its token requests to /oauth/token under it.
        /// </summary>
        public static string VketCloudBaseUrl = "https://account.worldcloud.example";
        /// <summary>
        /// Host for the asset endpoints. Upload passes it to UploadZipPackageAsync, and ZipUploader
        /// appends /assets to it.
        /// </summary>
        public static string VketCloudUploaderUrl = "https://asset-upload.worldcloud.example";

        /// <summary>
        /// Passed to the Worlds constructor in UploadBuildResult, together with the stored refresh
        /// token.
        /// </summary>
        public static string VketCloudWorldIDUrl = "https://license.api.worldcloud.example/v1/licenses/worlds";


        /// <summary>
        /// Carries the UnityWebRequest error text as the message and its responseCode as
        /// StatusCode. Most request methods put it in a failed handle, but PutZipPackage throws it.
        /// </summary>
        public class NetworkException : Exception
        {
            /// <summary>
            /// 返却ステータスコード
            /// </summary>
            public long StatusCode { get; internal set; }

            public NetworkException(string message, long statusCode) : base(message)
            {
                StatusCode = statusCode;
            }
        }

        /// <summary>
        /// Result holder for one request. Success and Fail both set IsCompleted and then raise
        /// Completed synchronously. Only Fail sets IsFailed and OperationException, so Result keeps
        /// its default value on failure and callers check IsFailed before reading it.
        /// </summary>
        public class ProvideHandle<T>
        {
            /// <summary>
            /// 操作完了イベント
            /// </summary>
            public event Action<ProvideHandle<T>> Completed;

            /// <summary>
            /// 実行完了結果
            /// </summary>
            public T Result { get; private set; }

            /// <summary>
            /// 操作過程で発生した例外
            /// </summary>
            public Exception OperationException { get; private set; }

            /// <summary>
            /// 操作が完了したかどうか
            /// </summary>
            public bool IsCompleted { get; private set; }

            /// <summary>
            /// 操作が失敗したかどうか
            /// </summary>
            public bool IsFailed { get; private set; }

            internal void Success(T value)
            {
                Result = value;
                IsCompleted = true;
                Completed?.Invoke(this);
            }

            internal void Fail(Exception exception)
            {
                OperationException = exception;
                IsCompleted = true;
                IsFailed = true;
                Completed?.Invoke(this);
            }
        }

        private class WorldListAPI
        {
            
        }

        public class AccessTokenProvider
        {
            /// <summary>
            /// OptIn means Json.NET maps only the fields marked JsonProperty. It writes these
            /// private readonly fields by reflection from the snake_case keys of the token
            /// response, and a missing key leaves the initializer value of null or 0.
            /// </summary>
            [JsonObject(MemberSerialization.OptIn)]
            public class Result
            {
                [JsonProperty]
                private readonly string access_token = null;

                public string AccessToken => access_token;

                [JsonProperty]
                private readonly string token_type = null;

                public string TokenType => token_type;

                [JsonProperty]
                private readonly int expires_in = 0;

                public int ExpiresIn => expires_in;

                [JsonProperty]
                private readonly string refresh_token = null;

                public string RefreshToken => refresh_token;

                [JsonProperty]
                private readonly string scope = null;

                public string Scope => scope;

                [JsonProperty]
                private readonly int created_at = 0;

                public int CreatedAt => created_at;

                [JsonProperty]
                private readonly string id_token = null;

                public string IdToken => id_token;
            }

            /// <summary>
            /// Fixed at construction and sent with every token request; /oauth/token is appended to
            /// _oauthServer.
            /// </summary>
            private readonly string _oauthServer;
            private readonly string _clientId;
            private readonly string _redirectUri;

            public AccessTokenProvider(string oauthServer, string clientId, string redirectUri)
            {
                _oauthServer = oauthServer;
                _clientId    = clientId;
                _redirectUri = redirectUri;
            }

            /// <summary>
            /// Exchanges the code shown after login for tokens using the authorization_code grant.
            /// The refresh_token key of the response is read as RefreshToken.
            /// </summary>
            public async Task<ProvideHandle<Result>> ProvideRefreshTokenAsync(string code)
            {
                Dictionary<string, string> dicFields = new Dictionary<string, string>
                {
                    { "grant_type", "authorization_code" },
                    { "client_id", _clientId },
                    { "redirect_uri", _redirectUri },
                    { "code", code },
                };

                return await ProvideAsync(dicFields);
            }

            /// <summary>
            /// Trades a stored refresh token for fresh tokens using the refresh_token grant.
            /// GetIdToken reads IdToken from this response.
            /// </summary>
            public async Task<ProvideHandle<Result>> ProvideAccessTokenAsync(string refreshToken)
            {
                Dictionary<string, string> dicFields = new Dictionary<string, string>
                {
                    { "grant_type", "refresh_token" },
                    { "client_id", _clientId },
                    { "redirect_uri", _redirectUri },
                    { "refresh_token", refreshToken },
                };

                return await ProvideAsync(dicFields);
            }

            private async Task<ProvideHandle<Result>> ProvideAsync(Dictionary<string, string> dicFields)
            {
                // Both grants share this path. The dictionary is copied into a form, so the same
                // request code serves either grant.
                WWWForm form = new WWWForm();

                foreach (var field in dicFields)
                    form.AddField(field.Key, field.Value);

                // Bridges the callback-based AsyncOperation to await: the completed handler
                // fulfils the task once the request ends, whether or not it succeeded.
                TaskCompletionSource<AsyncOperation> taskCompletionSource = new TaskCompletionSource<AsyncOperation>();

                using UnityWebRequest request = UnityWebRequest.Post(_oauthServer + "/oauth/token", form);
                request.SetRequestHeader("Content-Type", "application/x-www-form-urlencoded");
                request.SendWebRequest().completed += x => taskCompletionSource.SetResult(x);

                // The using declaration disposes the request only when the method returns, so
                // downloadHandler.text can still be read below.
                await taskCompletionSource.Task;

                ProvideHandle<Result> handle = new ProvideHandle<Result>();

                // Only protocol and connection errors mark the handle as failed. An HTTP error
                // status arrives as ProtocolError, and any other result goes on to JSON parsing.
                if (request.result == UnityWebRequest.Result.ProtocolError
                    || request.result == UnityWebRequest.Result.ConnectionError)
                {
                    handle.Fail(new NetworkException(request.error, request.responseCode));
                    return handle;
                }

                // A key missing from the body gives null or 0 in Result rather than an exception.
                Result response = JsonConvert.DeserializeObject<Result>(request.downloadHandler.text);
                handle.Success(response);

                return handle;
            }
        }

        /// <summary>
        /// Reads the signed-in account from /api/v1/me.json, using an access token as the bearer.
        /// </summary>
        private class Profile
        {
            [JsonObject(MemberSerialization.OptIn)]
            public class PictureUrl
            {
                [JsonProperty]
                private readonly string url = null;

                public string Url => url;
            }

            /// <summary>
            /// Picture URLs in several sizes. Each size is its own object with a single url field.
            /// </summary>
            [JsonObject(MemberSerialization.OptIn)]
            public class CarrierWaveImage
            {
                [JsonProperty]
                private readonly string url = null;

                public string Url => url;

                [JsonProperty]
                private readonly PictureUrl large = null;

                public PictureUrl Large => large;

                [JsonProperty]
                private readonly PictureUrl medium = null;

                public PictureUrl Medium => medium;

                [JsonProperty]
                private readonly PictureUrl small = null;

                public PictureUrl Small =>  small;

                [JsonProperty]
                private readonly PictureUrl xsmall = null;

                public PictureUrl XSmall => xsmall;

                [JsonProperty]
                private readonly PictureUrl xxsmall = null;

                public PictureUrl XXSmall => xxsmall;
            }

            [JsonObject(MemberSerialization.OptIn)]
            public class Result
            {
                [JsonProperty]
                private readonly int id = 0;

                public int Id => id;

                [JsonProperty]
                private readonly string sub = null;

                public string Sub => sub;

                [JsonProperty]
                private readonly string vket_id = null;

                public string VketId => vket_id;

                [JsonProperty]
                private readonly string vket_beta_id = null;

                public string VketBetaId => vket_beta_id;

                [JsonProperty]
                private readonly string name = null;

                public string Name => name;

                [JsonProperty]
                private readonly string name_en = null;

                public string NameEn => name_en;

                [JsonProperty]
                private readonly CarrierWaveImage picture = null;

                public CarrierWaveImage Picture => picture;
            }

            private readonly string _oauthServer;
            private readonly string _accessToken;

            public Profile(string oauthServer, string accessToken)
            {
                _oauthServer = oauthServer;
                _accessToken = accessToken;
            }

            /// <summary>
            /// Follows the same await-and-check pattern as ProvideAsync, but as a GET with the
            /// access token in the Authorization header.
            /// </summary>
            public async Task<ProvideHandle<Result>> GetAsync()
            {
                TaskCompletionSource<AsyncOperation> taskCompletionSource = new TaskCompletionSource<AsyncOperation>();

                using UnityWebRequest request = UnityWebRequest.Get(_oauthServer + "/api/v1/me.json");
                request.SetRequestHeader("Authorization", "Bearer " + _accessToken);
                request.SetRequestHeader("Content-Type", "application/json");
                request.SendWebRequest().completed += x => taskCompletionSource.SetResult(x);

                await taskCompletionSource.Task;

                ProvideHandle<Result> handle = new ProvideHandle<Result>();

                if (request.result == UnityWebRequest.Result.ProtocolError
                    || request.result == UnityWebRequest.Result.ConnectionError)
                {
                    handle.Fail(new NetworkException(request.error, request.responseCode));
                    return handle;
                }

                Result response = JsonConvert.DeserializeObject<Result>(request.downloadHandler.text);
                handle.Success(response);

                return handle;
            }
        }

        /// <summary>
        /// Talks to the asset service using the ID token: it asks for an upload URL, PUTs the zip
        /// to it and can read back an asset record.
        /// </summary>
        private class ZipUploader
        {
            /// <summary>
            /// Response of the /assets POST: the URL to PUT the zip to, its expiry, the created
            /// asset with its versions, and a version string.
            /// </summary>
            [JsonObject(MemberSerialization.OptIn)]
            public class Result
            {
                [JsonProperty]
                private readonly string presigned_url = null;

                public string PresignedUrl => presigned_url;

                /// <summary>
                /// Json.NET parses the expires_on string into a DateTime. If the key is absent, the
                /// field stays at DateTime's default.
                /// </summary>
                [JsonProperty]
                private readonly DateTime expires_on = default;

                public DateTime ExpiresOn => expires_on;

                [JsonProperty]
                private readonly AssetUploader.ZipUploader.Result.AssetResult asset = null;

                public Result.AssetResult Asset => asset;

                [JsonProperty]
                private readonly string version = null;

                public string Version => version;

                [JsonObject(MemberSerialization.OptIn)]
                public class AssetResult
                {
                    [JsonProperty]
                    private readonly int id = 0;

                    public int Id => id;

                    [JsonProperty]
                    private readonly int user_id = 0;

                    public int UserId => user_id;

                    [JsonProperty]
                    private readonly string name = null;

                    public string Name => name;

                    [JsonProperty]
                    private readonly string description = null;

                    public string Description => description;

                    [JsonProperty]
                    private readonly string deleted = null;

                    public string Deleted => deleted;

                    /// <summary>
                    /// Each version entry holds its upload status and a download link that has its
                    /// own expiry.
                    /// </summary>
                    [JsonProperty]
                    private readonly List<AssetVersionsResult> asset_versions = null;

                    public List<AssetVersionsResult> AssetVersions => asset_versions;

                    [JsonObject(MemberSerialization.OptIn)]
                    public class AssetVersionsResult
                    {
                        [JsonProperty]
                        private readonly string version = null;

                        public string Version => version;

                        [JsonProperty]
                        private readonly string upload_status = null;

                        public string UploadStatus => upload_status;

                        [JsonProperty]
                        private readonly DownloadUrlResult download_url = default;

                        public DownloadUrlResult DownloadUrl => download_url;

                        [JsonObject(MemberSerialization.OptIn)]
                        public class DownloadUrlResult
                        {
                            [JsonProperty]
                            private readonly string url = null;

                            public string Url => url;

                            [JsonProperty]
                            private readonly DateTime expires_on = default;

                            public DateTime ExpiresOn => expires_on;
                        }
                    }
                }
            }
            
            private readonly string _oauthServer;
            private readonly string _idToken;

            public ZipUploader(string oauthServer, string idToken)
            {
                _oauthServer = oauthServer;
                _idToken     = idToken;
            }
            
            /// <summary>
            /// Registers an upload. The name field is the zip file name, world_id is the chosen
            /// world, and sdk_version is read from the package that contains AssetUploader's
            /// assembly.
            /// </summary>
            public async Task<ProvideHandle<Result>> FetchPresignedUrl(string name,string worldname)
            {
                Assembly assembly     = typeof(AssetUploader).Assembly;
                UnityEditor.PackageManager.PackageInfo packageInfo = UnityEditor.PackageManager.PackageInfo.FindForAssembly(assembly);
                UnityEngine.WWWForm form        = new UnityEngine.WWWForm();
                form.AddField("name", name);
                form.AddField("setting_label", "sdk");
                form.AddField("world_id", worldname);
                form.AddField("sdk_version", packageInfo.version);

                TaskCompletionSource<AsyncOperation> taskCompletionSource = new TaskCompletionSource<AsyncOperation>();

                using UnityWebRequest request = UnityWebRequest.Post(_oauthServer + "/assets", form);
                // The bearer here is the ID token, not the access token that Profile sends.
                request.SetRequestHeader("Authorization", "Bearer " + _idToken);
                request.SetRequestHeader("Content-Type", "application/x-www-form-urlencoded");
                request.SendWebRequest().completed += x => taskCompletionSource.SetResult(x);

                await taskCompletionSource.Task;

                ProvideHandle<Result> handle = new ProvideHandle<Result>();

                if (request.result == UnityWebRequest.Result.ProtocolError
                    || request.result == UnityWebRequest.Result.ConnectionError)
                {
                    handle.Fail(new NetworkException(request.error, request.responseCode));
                    return handle;
                }

                Result response = JsonConvert.DeserializeObject<Result>(request.downloadHandler.text);
                handle.Success(response);

                return handle;
            }

            /// <summary>
            /// Sends the whole zip in one PUT with no Authorization header, so the URL alone must
            /// permit the write. Unlike the other request methods it throws rather than returning a
            /// handle: FileNotFoundException before sending, and NetworkException on protocol or
            /// connection errors. Otherwise it returns the status code.
            /// </summary>
            public async Task<long> PutZipPackage(string presignedUrl, string localZipPath)
            {
                if (!File.Exists(localZipPath))
                    throw new FileNotFoundException("Build result files do not exist.",
                        Path.GetFullPath(localZipPath));

                byte[] zipBytes;

                using (FileStream fs = new FileStream(localZipPath, FileMode.Open, FileAccess.Read))
                {
                    // The full file is held in memory for the PUT, so a large build needs that
                    // much memory.
                    zipBytes = new byte[fs.Length];
                    fs.Read(zipBytes, 0, zipBytes.Length);
                }

                TaskCompletionSource<AsyncOperation> taskCompletionSource = new TaskCompletionSource<AsyncOperation>();

                using UnityWebRequest request = UnityWebRequest.Put(presignedUrl, zipBytes);
                request.SetRequestHeader("Content-Type", "application/zip");
                request.SendWebRequest().completed += x => taskCompletionSource.SetResult(x);

                await taskCompletionSource.Task;

                if (request.result == UnityWebRequest.Result.ProtocolError
                    || request.result == UnityWebRequest.Result.ConnectionError)
                {
                    throw new NetworkException(request.error, request.responseCode);
                }

                // Any code that is not an error is returned; UploadZipPackageAsync then accepts
                // only 200.
                return request.responseCode;
            }

            /// <summary>
            /// Fetches one asset by id. The body is parsed as an AssetResult directly, not wrapped
            /// like the POST response.
            /// </summary>
            public async Task<ProvideHandle<Result.AssetResult>> GetUploadedAssetInformation(int assetId)
            {
                TaskCompletionSource<AsyncOperation> taskCompletionSource = new TaskCompletionSource<AsyncOperation>();

                using UnityWebRequest request = UnityWebRequest.Get($"{_oauthServer}/assets/{assetId}");
                request.SetRequestHeader("Authorization", "Bearer " + _idToken);
                request.SetRequestHeader("Content-Type", "application/json");
                request.SendWebRequest().completed += x => taskCompletionSource.SetResult(x);

                await taskCompletionSource.Task;

                ProvideHandle<Result.AssetResult> handle = new ProvideHandle<Result.AssetResult>();

                if (request.result == UnityWebRequest.Result.ProtocolError ||
                    request.result == UnityWebRequest.Result.ConnectionError)
                {
                    handle.Fail(new NetworkException(request.error, request.responseCode));
                    return handle;
                }

                Result.AssetResult response = JsonConvert.DeserializeObject<Result.AssetResult>(request.downloadHandler.text);
                handle.Success(response);

                return handle;
            }
            
        }
        /// <summary>
        /// The standard OAuth out-of-band redirect value: the authorization server displays the
        /// code instead of redirecting. The same value is sent again in the token requests, which
        /// must match the authorize request.
        /// </summary>
        internal static readonly string VketAccountRedirect = "urn:ietf:wg:oauth:2.0:oob";

        /// <summary>
        /// A new random value is generated by each ShowLoginPage call and sent as the state
        /// parameter.
        /// </summary>
        private static string _lastLoginedState = "";

        public static string VketAccountClientId = "YOUR_CLIENT_ID";
        private const string VKETCLOUD_CUSTOM_JAVASCRIPT = "VKETCLOUD_CUSTOM_JAVASCRIPT";
        private const string VKETCLOUD_CUSTOM_CANVASDATAS = "VKETCLOUD_CUSTOM_CANVASDATAS";
        private const string VKETCLOUD_CUSTOM_GUIDATAS = "VKETCLOUD_CUSTOM_GUIDATAS";
        private const string VKETCLOUD_CUSTOM_COMICVIEWERDATAS = "VKETCLOUD_CUSTOM_COMICVIEWERDATAS";
        public static string customJavaScript;
        public static string customCanvasDatas;
        public static string customGUIDatas;
        public static string customComicViewerDatas;

        /// <summary>
        /// Maps a cubemap slot to the number in its output file name. Slot i is written as
        /// iblExportNamesIndex[i], so slot 0 becomes 1 and slot 3 becomes 0.
        /// </summary>
        public static int[] iblExportNamesIndex = new int[]{ 1, 3, 5, 0, 2, 4 };

        /// <summary>
        /// Latest ID token. UploadBuildResult and Upload overwrite it before each use.
        /// </summary>
        public static string IDToken = "";
        
        /// <summary>
        /// The last world list fetched by UploadBuildResult.
        /// </summary>
        private static Worlds _worlds;

        /// <summary>
        /// Receives the world list. The OnUploadBuildResult property reads and writes this same
        /// field.
        /// </summary>
        public static System.Action<Worlds> _onUploadBuildResult;
        
        /// <summary>
        /// PlayerPrefs key set to 1 while ComposeProject runs and back to 0 in its finally block.
        /// </summary>
        private const string _UPLOADING_FLAG = "_UPLOADING_FLAG";

        /// <summary>
        /// Progress-bar fraction for ComposeProject, reset to 0 when it starts.
        /// </summary>
        private static float progress = 0f;

        public static System.Action<Worlds> OnUploadBuildResult
        {
            get
            {
                return _onUploadBuildResult;
            }
            set
            {
                _onUploadBuildResult = value;
            }
        }

        /// <summary>
        /// Loads the user's worlds. With no stored refresh token it opens the login browser and
        /// returns without calling the callback. Otherwise it exchanges the token for an ID token,
        /// fetches the worlds with it and hands them to _onUploadBuildResult. GetIdToken throws if
        /// the exchange fails, so the callback is not reached in that case.
        /// </summary>
        public static async Task UploadBuildResult()
        {

            var refreshToken = EditorPrefs.GetString("VketCloudSDKUserToken");
            if (string.IsNullOrEmpty(refreshToken))
            {
                LoginManager.ShowLoginBrowser();
                return;
            }
            
            IDToken = await GetIdToken(refreshToken);
            
            Worlds worlds = new Worlds(VketCloudWorldIDUrl, refreshToken);
            
            Worlds.ProvideHandle<Worlds> worldsResult = await worlds.ProvideWorlds(IDToken);
            _worlds = worldsResult.Result;

            _onUploadBuildResult(_worlds);
            
        }
        
        /// <summary>
        /// Returns the placeholder asset for a null or empty path and for a response that is not a
        /// success status. A relative path resolves against BaseAddress, while an absolute URL in
        /// path is used as it is. Network exceptions are not caught and surface from the awaited
        /// task.
        /// </summary>
        public static async Task<Texture> GetthumbnailAsync(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                Texture2D placeholder = AssetDatabase.LoadAssetAtPath<Texture2D>(PathManager.GetUserIconPlaceholderPath);
                return placeholder;
            }
            
            using (HttpClient client = new HttpClient())
            {
                client.BaseAddress = new Uri("https://api.example.com/");

                HttpResponseMessage response = await client.GetAsync(path);

                if (response.IsSuccessStatusCode)
                {
                    byte[] content = await response.Content.ReadAsByteArrayAsync();
                    // The 2x2 size is only a starting value; LoadImage resizes the texture to the
                    // decoded image.
                    Texture2D texture = new Texture2D(2, 2);
                    texture.LoadImage(content);
                    return texture;
                }
                
                Texture2D placeholder = AssetDatabase.LoadAssetAtPath<Texture2D>(PathManager.GetUserIconPlaceholderPath);
                return placeholder;
            }

        }

        /// <summary>
        /// When GetAccessTokenAsync returns null it has already logged the cause, and this method
        /// turns that null into an exception with a translated message.
        /// </summary>
        private static async Task<string> GetIdToken(string refreshToken)
        {
            AccessTokenProvider.Result resultAccessToken = await AssetUploader.GetAccessTokenAsync(AssetUploader.VketCloudBaseUrl, AssetUploader.VketAccountClientId, AssetUploader.VketAccountRedirect, refreshToken);
            if (resultAccessToken == null) throw new Exception(TranslationDatabase.GetTranslation("LoginFailException_Message"));

            return resultAccessToken.IdToken;
        }
        
        /// <summary>
        /// As an async void method, its caller cannot await it, so the catch below is where Upload
        /// failures end up: a log entry, a cleared progress bar and a dialog. Without a
        /// VketCloudSetting in the open scene it shows a dialog and stops. The world id is written
        /// to setting.worldname before the user confirms, so it stays changed even if they choose
        /// No.
        /// </summary>
        public static async void WorldUploadCheck(Worlds.World target, bool isFreePlan)
        {
            VketCloudSetting setting = GameObject.FindObjectOfType<VketCloudSetting>();
            if(setting == null)
            {
                // noneworld prefab dialog
                EditorUtility.DisplayDialog( TranslationDatabase.GetTranslation("WorldUpload_NoneWorldSettings_Title"),
                         TranslationDatabase.GetTranslation("WorldUpload_NoneWorldSettings_Message"),
                         TranslationDatabase.GetTranslation("WorldUpload_NoneWorldSettings_OK"));
                return;
            }
            
            setting.worldname = target._world_id;

            var message = target._name + "\n" + target._description   + "\n" + TranslationDatabase.GetTranslation("WorldUpload_UploadConfirmation_Message");
            if (EditorUtility.DisplayDialog(TranslationDatabase.GetTranslation("WorldUpload_UploadConfirmation_Title"),message,
                     TranslationDatabase.GetTranslation("WorldUpload_UploadConfirmation_Yes"), TranslationDatabase.GetTranslation("WorldUpload_UploadConfirmation_No")))
            {
                try
                {
                    await Upload(target._world_id, isFreePlan);
                }
                catch (Exception e)
                {
                    Debug.LogError(e);
                    EditorUtility.ClearProgressBar();
                    EditorUtility.DisplayDialog("VketCloudSDK", TranslationDatabase.GetTranslation("WorldUpload_UploadConfirmation_ExportProcessFail"), TranslationDatabase.GetTranslation("WorldUpload_UploadConfirmation_Close"));
                }
            }
        }
        
        /// <summary>
        /// Runs the whole upload: clears the upload folder, composes and exports the project, zips
        /// the result into the temp folder and sends it. ComposeProject catches its own exceptions,
        /// so success is read from the static BuildProcessSystem and ExportProcessSystem flags
        /// instead.
        /// </summary>
        public static async Task Upload(string worldname, bool isFreePlan)
        {
            string root = PathManager.GetUploadFolderPath;
            Debug.Log("Compose");
            if (Directory.Exists(root)) Directory.Delete(root, true);

            await ComposeProject(false, isFreePlan);

            await Task.Delay(100);

            if (BuildProcessSystem.isBuildProcessSucceed && ExportProcessSystem.isExportProcessSucceed)
            {
                // The name carries the local time down to the second as 14 digits, so two uploads
                // within the same second would share one temp path.
                string zipFileName = $"vketCloudWorld_{DateTime.Now:yyyyMMddHHmmss}.zip";
                string tempZipPath = Path.Combine(Path.GetTempPath(), zipFileName);
                
                ArchiveResultToZip.ArchiveResult(tempZipPath);
                // The zip is deleted however the upload ends.
                try
                {
                    // If the token is missing, the login browser opens and the method returns. The
                    // finally block still deletes the zip, and no completion dialog is shown.
                    var refreshToken = EditorPrefs.GetString("VketCloudSDKUserToken");
                    if (string.IsNullOrEmpty(refreshToken))
                    {
                        LoginManager.ShowLoginBrowser();
                        return;
                    }

                    IDToken = await GetIdToken(refreshToken);

                    ZipUploader.Result resultUpload = await AssetUploader.UploadZipPackageAsync(AssetUploader.VketCloudUploaderUrl, IDToken, tempZipPath, worldname);

                    // A null result means a step has already logged its error. Throwing here, like
                    // a NetworkException thrown from the PUT, leads WorldUploadCheck to show its
                    // failure dialog.
                    if (resultUpload == null) throw new Exception(TranslationDatabase.GetTranslation("WorldUploadException_Message"));
                }
                finally
                {
                    if (File.Exists(tempZipPath)) File.Delete(tempZipPath);
                }

                EditorUtility.DisplayDialog("VketCloudSDK", TranslationDatabase.GetTranslation("WorldUpload_UploadConfirmation_UploadCompleted"), TranslationDatabase.GetTranslation("WorldUpload_UploadConfirmation_Close"));
            }
            else
            {
                EditorUtility.DisplayDialog("VketCloudSDK", TranslationDatabase.GetTranslation("WorldUpload_UploadConfirmation_BuildError"), TranslationDatabase.GetTranslation("WorldUpload_UploadConfirmation_OK"));
            }
        }

        /// <summary>
        /// Prepares the upload folder and runs build, then export. Preview objects are hidden and
        /// the scene preview is cached and destroyed before the try block. The finally block shows
        /// them again and rebuilds the preview, even after an early return or an error. Exceptions
        /// are logged and shown in a dialog but not rethrown.
        /// </summary>
        public static async Task ComposeProject(bool isLaunchServerInExported, bool isFreePlan)
        {
            Selection.activeGameObject = null;
            
            IPreview[] previews = GetPreviewObjects();
            foreach (IPreview preview in previews)
            {
                preview.OnBuildingHidePreviewObject();
            }
            
            // PreserveScenePreview runs before DestroyScenePreview, and finally calls
            // CreateScenePreviewFromCache on this same instance, so it must stay alive for the
            // whole method.
            ScenePreviewPreserver scenePreviewPreserver = new ScenePreviewPreserver();
            scenePreviewPreserver.PreserveScenePreview();
            scenePreviewPreserver.DestroyScenePreview();
            
            progress = 0f;

            string root = PathManager.GetUploadFolderPath;

            VketCloudSetting worldSetting = GameObject.FindObjectOfType<VketCloudSetting>();

	        // The flag is set before the try block so that the reset in finally always pairs with
	        // it. PlayerPrefs.Save writes it to storage at once.
	        PlayerPrefs.SetInt(_UPLOADING_FLAG, 1);
	        PlayerPrefs.Save();

			try
            {
                // Returning here still runs finally, which restores the previews and clears the
                // flag.
                if (worldSetting == null)
                {
                    EditorUtility.DisplayDialog("VketCloudSDK", TranslationDatabase.GetTranslation("WorldUpload_NoneWorldSettings_Message"), TranslationDatabase.GetTranslation("WorldUpload_NoneWorldSettings_OK"));
                    return;
                }

                if (Directory.Exists(root)) Directory.Delete(root, true);

                await Task.Delay(100);

                if (!Directory.Exists(root))
                {
                    EditorUtility.DisplayProgressBar("Build And Run", "Set up ...", progress);
                    // Copies PathManager.GetProjectFolderPath into root, which the delete above
                    // has just removed.
                    ExportProcessSystem.CopyDirectory(PathManager.GetProjectFolderPath, root, true);
                    await Task.Delay(1000);
                }
                
                if (!string.IsNullOrEmpty(worldSetting.icoFilePath))
                {
                    // An optional icon from the settings overwrites root/favicon.ico.
                    File.Copy(worldSetting.icoFilePath, root + "/favicon.ico", true);
                }

                // The two subfolders are created only when data/ibl is absent from the copied
                // project.
                if (!Directory.Exists(root + "/data/ibl"))
                {
                    Directory.CreateDirectory(root + "/data/ibl/diffuse");
                    Directory.CreateDirectory(root + "/data/ibl/specular");
                }

                // IBL images are copied only when ibldiffuse is set, and this check also gates the
                // specular set.
                if (!string.IsNullOrEmpty(worldSetting.rendering.ibl.ibldiffuse))
                {
                    for (int i=0; i<worldSetting.rendering.ibl.cubemap_diffuse.Length; i++)
                    {
                        string diffuse = worldSetting.rendering.ibl.cubemap_diffuse[i];
                        if (!string.IsNullOrEmpty(diffuse))
                        {
                            // Because i is below the array length, the modulo leaves i unchanged.
                            // So cubemap_diffuse[0] is written as ibl_diffuse_cube_1.png and entry
                            // 3 as ibl_diffuse_cube_0.png, and empty entries are skipped.
                            int index = iblExportNamesIndex[i % worldSetting.rendering.ibl.cubemap_diffuse.Length];
                            File.Copy(diffuse, root + string.Format("/data/ibl/diffuse/ibl_diffuse_cube_{0}.png", index), true);
                        }
                    }

                    for (int i=0; i<worldSetting.rendering.ibl.cubemap_specular.Length; i++)
                    {
                        string specular = worldSetting.rendering.ibl.cubemap_specular[i];
                        if (!string.IsNullOrEmpty(specular))
                        {
                            // Specular images are grouped by mip level. With 12 entries and an
                            // iblspecularmipmapcount of 2, each level holds 6. Entry 7 then goes
                            // to group 7 / 6 = 1 with name index iblExportNamesIndex[7 % 6] = 3,
                            // giving ibl_specular_cube_1_3.png.
                            int elementNumPerMipmap = worldSetting.rendering.ibl.cubemap_specular.Length /
                                                      worldSetting.rendering.ibl.iblspecularmipmapcount;
                            int exportIndex = iblExportNamesIndex[i % elementNumPerMipmap];
                            int groupIndex = i / elementNumPerMipmap;
                            string newPath = root + string.Format("/data/ibl/specular/ibl_specular_cube_{0}_{1}.png",groupIndex,exportIndex);
                            File.Copy(specular,newPath, true);
                        }
                    }
                }
                
                // The queue fixes the order: the build finishes before the export starts, because
                // each step is awaited before the next one is dequeued.
                Queue<Func<Task>> queues = new Queue<Func<Task>>();
                queues.Enqueue(async () => await BuildProcessSystem.Execute(true));
                queues.Enqueue(async () => await ExportProcessSystem.Execute(true, isFreePlan));

                // The count is taken before the loop because Dequeue shrinks the queue.
                int totalQueueCount = queues.Count;

                for (int i = 0; i < totalQueueCount; i++)
                {
                    Func<Task> task = queues.Dequeue();
                    await task.Invoke();
                    progress = (float)i / totalQueueCount;
                }
                
                await Task.Delay(1000);
                
                EditorUtility.ClearProgressBar();
            }
            catch (Exception e)
            {
                // Errors are not rethrown here; Upload checks the build and export success flags
                // instead.
                Debug.LogError(e);
                EditorUtility.ClearProgressBar();
                EditorUtility.DisplayDialog("VketCloudSDK", "Export process was failed!", "Close");
            }
                finally
            {
                // Setup after uploading
                IPreview[] buildShowPreviewObjects = GetPreviewObjects();
                foreach (IPreview preview in buildShowPreviewObjects)
                {
                    preview.OnBuildShowPreviewObject();
                }

                // Rebuilds the preview from the cache taken at the start, on both success and
                // failure.
                scenePreviewPreserver.CreateScenePreviewFromCache();
                
                PlayerPrefs.SetInt(_UPLOADING_FLAG, 0);
                PlayerPrefs.Save();
            }
            
        }

        /// <summary>
        /// Collects IPreview components by walking down from each root object, so each component is
        /// found once. Starting from every object would list a child again under each of its
        /// ancestors. Both find calls here skip inactive objects.
        /// </summary>
        private static IPreview[] GetPreviewObjects()
        {
            GameObject[] objects = GameObject.FindObjectsOfType<GameObject>();

            List<IPreview> previews = new List<IPreview>();
            foreach (GameObject obj in objects)
            {
                if (obj.transform.parent == null)
                {
                    previews.AddRange(obj.GetComponentsInChildren<IPreview>());
                }
            }
            
            return previews.ToArray();
        }
        
        /// <summary>
        /// Opens the authorize page in the system browser. With the out-of-band redirect the code
        /// is displayed to the user, and GetRefreshTokenAsync exchanges it for tokens. The openid
        /// scope asks for an ID token along with the access token.
        /// </summary>
        internal static void ShowLoginPage()
        {
            _lastLoginedState = Guid.NewGuid().ToString();

            string responseType = "code";
            string clientId = AssetUploader.VketAccountClientId;
            string endpoint = AssetUploader.VketCloudBaseUrl + "/oauth/authorize"; 
            string scope                             = "openid+default";
            
            string redirect = AssetUploader.VketAccountRedirect;

            string url = endpoint        + "?response_type="       + responseType   +
                            "&scope="       + scope   + 
                            "&state="       + _lastLoginedState +
                            "&client_id="   + clientId +
                            "&redirect_uri="   + redirect;
            
            Application.OpenURL(url);
        }

        /// <summary>
        /// Trades an authorization code for tokens. On failure it logs the cause and returns null,
        /// so callers must check for null.
        /// </summary>
        internal static async Task<AccessTokenProvider.Result> GetRefreshTokenAsync(string oauthUri, string clientId, string redirectUri, string code)
        {
            AccessTokenProvider tokenProvider = new AccessTokenProvider(oauthUri, clientId, redirectUri);

            AssetUploader.ProvideHandle<AccessTokenProvider.Result> handle = await tokenProvider.ProvideRefreshTokenAsync(code);

            if (handle.IsFailed)
            {
                AssetUploader.ErrorMessage("Login failed. Failed to get refresh token.\n" + handle.OperationException.Message);
                return null;
            }

            return handle.Result;
        }

        /// <summary>
        /// Works like GetRefreshTokenAsync but uses the refresh_token grant. GetIdToken relies on
        /// its null return to detect failure.
        /// </summary>
        public static async Task<AccessTokenProvider.Result> GetAccessTokenAsync(string oauthUri, string clientId, string redirectUri, string refreshToken)
        {
            AccessTokenProvider tokenProvider = new AccessTokenProvider(oauthUri, clientId, redirectUri);
            
            AssetUploader.ProvideHandle<AccessTokenProvider.Result> handle = await tokenProvider.ProvideAccessTokenAsync(refreshToken);

            if (handle.IsFailed)
            {
                ErrorMessage("Login failed. Failed to get access token.\n" + handle.OperationException.Message);
                return null;
            }
            
            return handle.Result;
        }

        private static async Task<AccessTokenProvider.Result> GetWorldListAsync(string oauthUri, string clientId, string redirectUri, string refreshToken)
        {
            AccessTokenProvider tokenProvider = new AccessTokenProvider(oauthUri, clientId, redirectUri);
            
            AssetUploader.ProvideHandle<AccessTokenProvider.Result> handle = await tokenProvider.ProvideAccessTokenAsync(refreshToken);

            if (handle.IsFailed)
            {
                ErrorMessage("Login failed. Failed to get access token.\n" + handle.OperationException.Message);
                return null;
            }

            return handle.Result;
        }
        
        /// <summary>
        /// Fetches the profile for an access token, logging and returning null on failure.
        /// </summary>
        private static async Task<Profile.Result> GetProfileAsync(string oauthUri, string accessToken)
        {
            Profile provider = new Profile(oauthUri, accessToken);
            
            AssetUploader.ProvideHandle<Profile.Result> handle = await provider.GetAsync();

            if (handle.IsFailed)
            {
                AssetUploader.ErrorMessage("Failed to get profile.\n" + handle.OperationException.Message);
                return null;
            }
            
            return handle.Result;
        }

        /// <summary>
        /// Uploads in three steps and stops at the first failure: it checks the file, registers the
        /// asset to get an upload URL, then PUTs the zip, whose file name becomes the asset name. A
        /// failure in the first two steps, or a PUT code other than 200, logs an error and returns
        /// null. A network error during the PUT throws NetworkException instead.
        /// </summary>
        private static async Task<ZipUploader.Result> UploadZipPackageAsync(string oauthUri, string idToken, string localZipPath, string worldname)
        {
            if (!File.Exists(Path.GetFullPath(localZipPath)))
            {
                AssetUploader.ErrorMessage("Build result files do not exist.\n[" + localZipPath + "]");
                return null;
            }

            ZipUploader uploader = new ZipUploader(oauthUri, idToken);

            AssetUploader.ProvideHandle<ZipUploader.Result> presignedUrlHandle = await uploader.FetchPresignedUrl(Path.GetFileName(localZipPath),worldname);
            
            if (presignedUrlHandle.IsFailed)
            {
                ErrorMessage("Failed to get presigned url.\n" + presignedUrlHandle.OperationException.Message);
                return null;
            }

            long responseCode = await uploader.PutZipPackage(presignedUrlHandle.Result.PresignedUrl, localZipPath);

            // Only a response code of exactly 200 counts as success here.
            if (responseCode != 200)
            {
                ErrorMessage($"Upload failed.\nResponce Code:{responseCode}");
                return null;
            }

            // Returns the registration response, so the asset and version details are those from
            // before the PUT and are not re-read.
            return presignedUrlHandle.Result;
        }

        /// <summary>
        /// Reads an asset record back by id using the ID token, logging and returning null on
        /// failure.
        /// </summary>
        private static async Task<ZipUploader.Result.AssetResult> GetUploadedAssetInformationAsync(
            string oauthUri, string idToken, int assetId)
        {
            ZipUploader uploader = new ZipUploader(oauthUri, idToken);

            ProvideHandle<ZipUploader.Result.AssetResult> handle = await uploader.GetUploadedAssetInformation(assetId);

            if (handle.IsFailed)
            {
                ErrorMessage("Failed to get asset information.\n" + handle.OperationException.Message);
                return null;
            }
            
            return handle.Result;
        }
    }
}
