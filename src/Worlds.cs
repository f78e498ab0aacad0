/*
 * Holds scene properties as a string-keyed map of untyped values, initially empty.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Networking;
using Newtonsoft.Json;
using System.IO;


namespace ALVERIX.VketCloudSDK.Pipeline
{
    /// <summary>
    /// With opt-in serialization only the worlds field is mapped from JSON, so the same class
    /// serves both as the request client and as the shape of the listing reply.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class Worlds
    {
        private readonly string _oauthServer;
        private readonly string _accessToken;
        /// <summary>
        /// Exposes the deserialized array; it stays null on instances built by the constructor and
        /// when the reply carries no worlds entry.
        /// </summary>
        public World[] _worlds => worlds;
        [JsonProperty] private readonly World[] worlds = null;

        /// <summary>
        /// Constructs an instance of the Worlds class. This class is responsible for managing worlds and interactions
        /// with the OAuth server and access tokens, which are parameters specified during construction.
        /// </summary>
        /// <param name="oauthServer">The OAuth server URL used for authentication</param>
        /// <param name="accessToken">The access token required for authenticating requests</param>
        public Worlds(string oauthServer, string accessToken)
        {
            _oauthServer = oauthServer;
            _accessToken = accessToken;
        }

        /// <summary>
        /// Sends a GET to the server string with .json appended, and waits for Unity's completed
        /// callback, which feeds a TaskCompletionSource so the method can await without polling.
        /// </summary>
        public async Task<ProvideHandle<Worlds>> ProvideWorlds(string token)
        {
            var taskCompletionSource = new TaskCompletionSource<AsyncOperation>();
            using var request = UnityWebRequest.Get(_oauthServer + ".json");
            request.SetRequestHeader("Authorization", "Bearer " + token);
            request.SetRequestHeader("Content-Type", "application/json");
            // The AsyncOperation handed to the result is never read; awaiting its task only serves
            // to wait until the request has finished.
            request.SendWebRequest().completed += (x) => taskCompletionSource.SetResult(x);
            await taskCompletionSource.Task;
            // The handle is filled before it is returned, so its Completed event fires while no
            // outside code can yet have subscribed; callers read IsCompleted, IsFailed, Result or
            // OperationException instead.
            ProvideHandle<Worlds> handle = new ProvideHandle<Worlds>();
            // Only connection and protocol errors become a failed handle carrying a
            // NetworkException with the HTTP status; any other result goes on to deserialization.
            if (request.result == UnityWebRequest.Result.ConnectionError || request.result == UnityWebRequest.Result.ProtocolError)
            {
                handle.Fail(new NetworkException(request.error, request.responseCode));
                return handle;
            }
            // The reply is parsed into a separate Worlds instance whose worlds array comes from
            // the reply's worlds key; a malformed body throws from here and faults the task rather
            // than failing the handle.
            var response = JsonConvert.DeserializeObject<Worlds>(request.downloadHandler.text);
            handle.Success(response);
            return handle;
        }

        /// <summary>
        /// Builds a multipart form for a new world under the given license label and POSTs it;
        /// every failure, including a missing thumbnail or an unreadable image file, surfaces as an
        /// Exception whose message starts with "Failed to create world: ".
        /// </summary>
        public async Task CreateWorldAsync(string token, string licenseLabel, string creatorVketId, string name, string description, string thumbnailPath, List<string> additionalImagePaths = null, List<string> pcLoadingImagePaths = null, List<string> mbLoadingImagePaths = null, bool published = false, bool nsfw = false, bool canMyvketPublish = true, bool canHostPaidEvent = false)
        {
            try
            {
                // The license label is concatenated as given, with no URL escaping, so it must
                // already be a valid path segment.
                string url = _oauthServer + "/v1/admin/licenses/" + licenseLabel + "/worlds";
                WWWForm form = new WWWForm();
                form.AddField("name", name);
                form.AddField("creator_vket_id", creatorVketId);
                form.AddField("description", description);
                // Booleans go out as lowercase text: true gives "True" from ToString and then
                // "true".
                form.AddField("published", published.ToString().ToLower());
                form.AddField("nsfw", nsfw.ToString().ToLower());
                form.AddField("can_myvket_publish", canMyvketPublish.ToString().ToLower());
                form.AddField("can_host_paid_event", canHostPaidEvent.ToString().ToLower());
                // The thumbnail check runs inside the try, so its exception is logged and
                // rewrapped by the catch like any other error.
                if (!string.IsNullOrEmpty(thumbnailPath))
                {
                    // ReadAllBytes throws if the path does not exist; every file is sent as
                    // image/png whatever its real type.
                    byte[] thumbnailData = System.IO.File.ReadAllBytes(thumbnailPath);
                    form.AddBinaryData("thumbnail", thumbnailData, Path.GetFileName(thumbnailPath), "image/png");
                }
                else
                {
                    throw new Exception("Thumbnail is required");
                }

                // Form keys use the list index, and empty entries are skipped without renumbering:
                // for ["a.png", "", "c.png"] the form gets images[0] and images[2]; each sent
                // image also gets a delete flag of false.
                if (additionalImagePaths != null && additionalImagePaths.Count > 0)
                {
                    for (int i = 0; i < additionalImagePaths.Count; i++)
                    {
                        if (!string.IsNullOrEmpty(additionalImagePaths[i]))
                        {
                            byte[] imageData = System.IO.File.ReadAllBytes(additionalImagePaths[i]);
                            form.AddBinaryData($"images[{i}][image]", imageData, Path.GetFileName(additionalImagePaths[i]), "image/png");
                            form.AddField($"images[{i}][delete]", "false");
                        }
                    }
                }
                // Same indexed scheme as the additional images, under the pc_loading_images keys.
                if (pcLoadingImagePaths != null && pcLoadingImagePaths.Count > 0)
                {
                    for (int i = 0; i < pcLoadingImagePaths.Count; i++)
                    {
                        if (!string.IsNullOrEmpty(pcLoadingImagePaths[i]))
                        {
                            byte[] imageData = System.IO.File.ReadAllBytes(pcLoadingImagePaths[i]);
                            form.AddBinaryData($"pc_loading_images[{i}][image]", imageData, Path.GetFileName(pcLoadingImagePaths[i]), "image/png");
                            form.AddField($"pc_loading_images[{i}][delete]", "false");
                        }
                    }
                }
                // Same indexed scheme again, under the mb_loading_images keys.
                if (mbLoadingImagePaths != null && mbLoadingImagePaths.Count > 0)
                {
                    for (int i = 0; i < mbLoadingImagePaths.Count; i++)
                    {
                        if (!string.IsNullOrEmpty(mbLoadingImagePaths[i]))
                        {
                            byte[] imageData = System.IO.File.ReadAllBytes(mbLoadingImagePaths[i]);
                            form.AddBinaryData($"mb_loading_images[{i}][image]", imageData, Path.GetFileName(mbLoadingImagePaths[i]), "image/png");
                            form.AddField($"mb_loading_images[{i}][delete]", "false");
                        }
                    }
                }

                using UnityWebRequest request = UnityWebRequest.Post(url, form);
                // Only the Authorization header is set here; the multipart content type comes from
                // the form.
                request.SetRequestHeader("Authorization", "Bearer " + token);

                UnityWebRequestAsyncOperation asyncOperation = request.SendWebRequest();
                // Polls isDone and yields between checks, so the caller is not blocked while the
                // upload runs.
                while (!asyncOperation.isDone)
                {
                    await Task.Yield();
                }

                // The error message includes the response body, so server validation text reaches
                // both the log and the exception.
                if (request.result == UnityWebRequest.Result.ConnectionError || request.result == UnityWebRequest.Result.ProtocolError)
                {
                    string errorMessage = $"Request error: {request.error}, Response Code: {request.responseCode}, Response: {request.downloadHandler.text}";
                    Debug.LogError(errorMessage);
                    // This throw is caught by the catch below, so the final message reads "Failed
                    // to create world: Request error: ..." and the error is logged twice.
                    throw new Exception(errorMessage);
                }
                else
                {
                    Debug.Log("World created successfully.");
                }
            }
            catch (Exception ex)
            {
                string fullErrorMessage = "Failed to create world: " + ex.Message;
                Debug.LogError(fullErrorMessage);
                // The caught exception is kept as InnerException so callers can still inspect the
                // original failure.
                throw new Exception(fullErrorMessage, ex);
            }
        }

        /// <summary>
        /// Asynchronously deletes a world identified by its ID and license label using an HTTP DELETE request.
        /// </summary>
        /// <param name="token">The authorization token required to access the API.</param>
        /// <param name="licenseLabel">The label of the license associated with the world.</param>
        /// <param name="worldId">The unique identifier of the world to be deleted.</param>
        /// <returns>A task representing the asynchronous operation of deleting the world.</returns>
        /// <exception cref="Exception">
        /// Thrown when an error occurs during the network request or processing the response.
        /// </exception>
        public async Task DeleteWorldAsync(string token, string licenseLabel, int worldId)
        {
            // Same send, poll and rethrow pattern as CreateWorldAsync, but with no body; the error
            // message names the license label and world ID instead of the response text.
            try
            {
                // Built on the server passed to the constructor, as CreateWorldAsync is.
                string url = _oauthServer + "/v1/admin/licenses/" + licenseLabel + "/worlds/" + worldId.ToString();

                using UnityWebRequest request = UnityWebRequest.Delete(url);
                request.SetRequestHeader("Authorization", "Bearer " + token);

                UnityWebRequestAsyncOperation asyncOperation = request.SendWebRequest();
                while (!asyncOperation.isDone)
                {
                    await Task.Yield();
                }

                if (request.result == UnityWebRequest.Result.ConnectionError || request.result == UnityWebRequest.Result.ProtocolError)
                {
                    string errorMessage = $"Request error: {request.error}, Response Code: {request.responseCode}, LicenseLabel: {licenseLabel}, World ID: {worldId}";
                    Debug.LogError(errorMessage);
                    // As in CreateWorldAsync, this exception is caught below and wrapped, giving
                    // "Failed to delete world: Request error: ...".
                    throw new Exception(errorMessage);
                }
                else
                {
                    Debug.Log("World deleted successfully.");
                }
            }
            catch (Exception ex)
            {
                string fullErrorMessage = "Failed to delete world: " + ex.Message;
                Debug.LogError(fullErrorMessage);
                throw new Exception(fullErrorMessage, ex);
            }
        }


        /// <summary>
        /// Read-only view of one world entry; Json.NET writes the private readonly fields marked
        /// JsonProperty, matching JSON keys by field name, and the getters expose them.
        /// </summary>
        [JsonObject(MemberSerialization.OptIn)]
        public class World
        {
            public int _id => id;
            public int _license_id => license_id;
            public string _world_id => world_id;
            public string _name => name;
            public string _description => description;
            public Thumbnail _thumbnail => thumbnail;
            public License _license => license;
            public bool _uploaded => uploaded;
            public bool _published => published;
            /// <summary>
            /// Timestamps are kept as raw strings; nothing here parses them.
            /// </summary>
            public string _published_at => published_at;
            public bool _nsfw => nsfw;
            public string _updated_at => updated_at;
            public int _number_of_likes => number_of_likes;
            public int _visit_count => visit_count;
            public List<WorldImage> _images => images;

            /// <summary>
            /// The initial values here remain whenever the reply omits a key.
            /// </summary>
            [JsonProperty] private readonly int id = 0;
            [JsonProperty] private readonly int license_id = 0;
            [JsonProperty] private readonly string world_id = null;
            [JsonProperty] private readonly string name = null;
            [JsonProperty] private readonly string description = null;
            [JsonProperty] private readonly List<WorldImage> images = null;
            [JsonProperty] private readonly Thumbnail thumbnail = null;
            [JsonProperty] private readonly License license = null;
            [JsonProperty] private readonly bool uploaded = false;
            [JsonProperty] private readonly bool published = false;
            [JsonProperty] private readonly string published_at = null;
            [JsonProperty] private readonly bool nsfw = false;
            [JsonProperty] private readonly string updated_at = null;
            [JsonProperty] private readonly int number_of_likes = 0;
            [JsonProperty] private readonly int visit_count = 0;



            /// <summary>
            /// Only the url key of the thumbnail object is read.
            /// </summary>
            [JsonObject(MemberSerialization.OptIn)]
            public class Thumbnail
            {
                public string _url => url;
                [JsonProperty] private readonly string url = null;
            }
        }

        /// <summary>
        /// Represents a network-specific exception that occurs during communication with an external API or server.
        /// Inherits from the base Exception class, allowing it to encapsulate information specific to network failures.
        /// </summary>
        public class NetworkException : Exception
        {
            /// <summary>
            /// Holds the UnityWebRequest responseCode passed by ProvideWorlds; the message is the
            /// request's error text.
            /// </summary>
            public long StatusCode { get; internal set; }

            public NetworkException(string message, long statusCode) : base(message)
            {
                this.StatusCode = statusCode;
            }
        }

        /// <summary>
        /// One image entry; image is a nested object of which only url is read.
        /// </summary>
        [JsonObject(MemberSerialization.OptIn)]
        public class WorldImage
        {
            public int _id => id;
            public int _world_id => world_id;
            public UploadFileObject _image => image;
            [JsonProperty] private readonly int id = 0;
            [JsonProperty] private readonly int world_id = 0;
            [JsonProperty] private readonly UploadFileObject image = null;
            [JsonObject(MemberSerialization.OptIn)]
            public class UploadFileObject
            {
                public string _url => url;
                [JsonProperty] private readonly string url = null;
            }
        }

        /// <summary>
        /// Represents the license associated with a world and contains information about the license,
        /// including its ID, label, name, subdomain, plan details, activity status, and additional metadata.
        /// </summary>
        [JsonObject(MemberSerialization.OptIn)]
        public class License
        {
            public int _id => id;
            public string _label => label;
            public string _name => name;
            public string _license_sub_domain => license_sub_domain;
            public LicensePlan _license_plan => license_plan;
            public bool _is_active => is_active;
            public bool _deleted => deleted;
            public bool _is_internal => is_internal;
            public bool _template_world_license => template_world_license;
            public string _project_code => project_code;
            public bool _has_entry_setting => has_entry_setting;
            [JsonProperty] private readonly int id = 0;
            [JsonProperty] private readonly string label = null;
            [JsonProperty] private readonly string name = null;
            [JsonProperty] private readonly string license_sub_domain = null;
            [JsonProperty] private readonly LicensePlan license_plan = null;
            [JsonProperty] private readonly bool is_active = false;
            [JsonProperty] private readonly bool deleted = false;
            [JsonProperty] private readonly bool is_internal = false;
            [JsonProperty] private readonly bool template_world_license = false;
            [JsonProperty] private readonly string project_code = null;
            [JsonProperty] private readonly bool has_entry_setting = false;


            /// <summary>
            /// Plan details nested inside a license; the account amounts, grade and trial days are
            /// plain integers that stay 0 when absent.
            /// </summary>
            [JsonObject(MemberSerialization.OptIn)]
            public class LicensePlan
            {
                public int _id => id;
                public string _label => label;
                public string _name => name;
                public string _name_en => name_en;
                public int _owner_account_amount => owner_account_amount;
                public int _developer_account_amount => developer_account_amount;
                public int _member_account_amount => member_account_amount;
                public string _product_id => product_id;
                public string _user_product_id => user_product_id;
                public string _user_price_id => user_price_id;
                public int _grade => grade;
                public int _max_additional_developer_account_amount => max_additional_developer_account_amount;
                public int _max_additional_member_account_amount => max_additional_member_account_amount;
                public bool _ec_enable => ec_enable;
                public bool _is_invoice_payment => is_invoice_payment;
                public int _trial_period_days => trial_period_days;
                [JsonProperty] private readonly int id = 0;
                [JsonProperty] private readonly string label = null;
                [JsonProperty] private readonly string name = null;
                [JsonProperty] private readonly string name_en = null;
                [JsonProperty] private readonly int owner_account_amount = 0;
                [JsonProperty] private readonly int developer_account_amount = 0;
                [JsonProperty] private readonly int member_account_amount = 0;
                [JsonProperty] private readonly string product_id = null;
                [JsonProperty] private readonly string user_product_id = null;
                [JsonProperty] private readonly string user_price_id = null;
                [JsonProperty] private readonly int grade = 0;
                [JsonProperty] private readonly int max_additional_developer_account_amount = 0;
                [JsonProperty] private readonly int max_additional_member_account_amount = 0;
                [JsonProperty] private readonly bool ec_enable = false;
                [JsonProperty] private readonly bool is_invoice_payment = false;
                [JsonProperty] private readonly int trial_period_days = 0;
            }
        }

        /// <summary>
        /// Carries the outcome of ProvideWorlds; Success and Fail set the state before raising
        /// Completed, so handlers read final values.
        /// </summary>
        [Serializable]
        public class ProvideHandle<T>
        {
            public event Action<ProvideHandle<T>> Completed;
            public T Result { get; private set; }
            public Exception OperationException { get; private set; }
            public bool IsCompleted { get; private set; }
            public bool IsFailed { get; private set; }

            /// <summary>
            /// On a fresh handle, Success leaves IsFailed false and OperationException null.
            /// </summary>
            internal void Success(T value)
            {
                Result = value;
                IsCompleted = true;
                this.Completed?.Invoke(this);
            }

            /// <summary>
            /// Fail sets both IsCompleted and IsFailed; Result keeps its default, which is null for
            /// reference types.
            /// </summary>
            internal void Fail(Exception exception)
            {
                OperationException = exception;
                IsCompleted = true;
                IsFailed = true;
                this.Completed?.Invoke(this);
            }
        }

    }
}
