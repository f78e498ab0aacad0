// Stand-in for Unity's web requests (UnityEngine.WWWForm, UnityEngine.Networking): real HTTP through
// HttpClient. A form with files goes as multipart, else url-encoded. `completed` is raised on the
// context that sent the request, as the editor raises it on its main thread.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine
{
    public class WWWForm
    {
        private readonly List<(string name, string value)> _fields = new List<(string, string)>();
        private readonly List<(string name, byte[] data, string fileName, string mimeType)> _files = new List<(string, byte[], string, string)>();

        public void AddField(string fieldName, string value) => _fields.Add((fieldName, value));

        public void AddBinaryData(string fieldName, byte[] contents, string fileName, string mimeType) => _files.Add((fieldName, contents, fileName, mimeType));

        internal HttpContent ToContent()
        {
            if (_files.Count == 0)
            {
                return new FormUrlEncodedContent(_fields.Select(f => new KeyValuePair<string, string>(f.name, f.value)));
            }
            var content = new MultipartFormDataContent();
            foreach (var (name, value) in _fields)
            {
                content.Add(new StringContent(value), name);
            }
            foreach (var (name, data, fileName, mimeType) in _files)
            {
                var file = new ByteArrayContent(data);
                file.Headers.ContentType = new MediaTypeHeaderValue(mimeType);
                content.Add(file, name, fileName);
            }
            return content;
        }
    }
}

namespace UnityEngine.Networking
{
    public class DownloadHandler
    {
        public string text { get; internal set; } = "";

        public byte[] data { get; internal set; } = new byte[0];
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
    }

    public class UnityWebRequest : IDisposable
    {
        private static readonly HttpClient _client = new HttpClient();

        private readonly HttpMethod _method;
        private readonly string _url;
        private readonly HttpContent _content;
        private readonly Dictionary<string, string> _headers = new Dictionary<string, string>();

        public enum Result
        {
            InProgress,
            Success,
            ConnectionError,
            ProtocolError,
            /// <summary>
            /// This stub never sets this value: an exception gives ConnectionError and any
            /// non-success status gives ProtocolError.
            /// </summary>
            DataProcessingError,
        }

        private UnityWebRequest(HttpMethod method, string url, HttpContent content, bool withDownloadHandler = true)
        {
            _method = method;
            _url = url;
            _content = content;
            downloadHandler = withDownloadHandler ? new DownloadHandler() : null;
        }

        public Result result { get; private set; } = Result.InProgress;

        public string error { get; private set; }

        public long responseCode { get; private set; }

        public DownloadHandler downloadHandler { get; private set; }

        public static UnityWebRequest Get(string uri) => new UnityWebRequest(HttpMethod.Get, uri, null);

        public static UnityWebRequest Post(string uri, WWWForm form) => new UnityWebRequest(HttpMethod.Post, uri, form.ToContent());

        public static UnityWebRequest Put(string uri, byte[] bodyData) => new UnityWebRequest(HttpMethod.Put, uri, new ByteArrayContent(bodyData));

        public static UnityWebRequest Delete(string uri) => new UnityWebRequest(HttpMethod.Delete, uri, null, false);

        public void SetRequestHeader(string name, string value) => _headers[name] = value;

        /// <summary>
        /// Sends again on every call, unlike Unity, which refuses to send the same request a second
        /// time.
        /// </summary>
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            var operation = new UnityWebRequestAsyncOperation();
            var context = SynchronizationContext.Current;
            _ = Task.Run(async () =>
            {
                await SendAsync();
                if (context != null) context.Post(_ => operation.Complete(), null); else operation.Complete();
            });
            return operation;
        }

        private async Task SendAsync()
        {
            try
            {
                var message = new HttpRequestMessage(_method, _url) { Content = _content };
                foreach (var header in _headers)
                {
                    if (header.Key.Equals("Content-Type", StringComparison.OrdinalIgnoreCase))
                    {
                        if (_content != null && !(_content is MultipartFormDataContent)) _content.Headers.ContentType = MediaTypeHeaderValue.Parse(header.Value);
                    }
                    else
                    {
                        message.Headers.TryAddWithoutValidation(header.Key, header.Value);
                    }
                }
                var response = await _client.SendAsync(message);
                responseCode = (long)response.StatusCode;
                var body = await response.Content.ReadAsByteArrayAsync();
                if (downloadHandler != null)
                {
                    downloadHandler.data = body;
                    downloadHandler.text = System.Text.Encoding.UTF8.GetString(body);
                }
                if (response.IsSuccessStatusCode)
                {
                    result = Result.Success;
                }
                else
                {
                    result = Result.ProtocolError;
                    error = $"HTTP/1.1 {responseCode} {response.ReasonPhrase}";
                }
            }
            catch (Exception e)
            {
                result = Result.ConnectionError;
                error = e.InnerException?.Message ?? e.Message;
            }
        }

        public void Dispose() => _content?.Dispose();
    }
}
