// Stand-in for UnityEngine.Networking (real HTTP through HttpClient) and UnityEngine.SceneManagement
// (scene loads go to the loader that the host registers with EngineHost).
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public class UploadHandler
    {
        internal byte[] data;
    }

    public class UploadHandlerRaw : UploadHandler
    {
        public UploadHandlerRaw(byte[] data) { this.data = data; }
    }

    public class DownloadHandler
    {
        public string text { get; internal set; } = "";
    }

    public class DownloadHandlerBuffer : DownloadHandler { }

    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
        volatile bool done;
        public override bool isDone { get => done; internal set => done = value; }
    }

    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError }

        /// <summary>
        /// The 30-second limit comes from HttpClient here; Unity's UnityWebRequest has no timeout
        /// by default (timeout 0).
        /// </summary>
        static readonly HttpClient client = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };

        readonly string url, method;
        readonly Dictionary<string, string> headers = new Dictionary<string, string>();
        public UploadHandler uploadHandler;
        public DownloadHandler downloadHandler;
        public Result result { get; private set; } = Result.InProgress;
        public string error { get; private set; }
        public long responseCode { get; private set; }

        public UnityWebRequest(string url, string method)
        {
            this.url = url;
            this.method = method;
        }

        public static UnityWebRequest Get(string uri) => new UnityWebRequest(uri, "GET") { downloadHandler = new DownloadHandlerBuffer() };

        public static UnityWebRequest Delete(string uri) => new UnityWebRequest(uri, "DELETE");

        public static UnityWebRequest PostWwwForm(string uri, string form)
        {
            var request = new UnityWebRequest(uri, "POST")
            {
                uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(form ?? "")),
                downloadHandler = new DownloadHandlerBuffer()
            };
            request.SetRequestHeader("Content-Type", "application/x-www-form-urlencoded");
            return request;
        }

        public void SetRequestHeader(string name, string value) => headers[name] = value;

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            var operation = new UnityWebRequestAsyncOperation();
            // This stub fails at once, without sending anything, when
            // Application.internetReachability reports NotReachable; Unity's SendWebRequest does
            // not consult internetReachability and simply attempts the request.
            if (Application.internetReachability == NetworkReachability.NotReachable)
            {
                Fail("Cannot connect to destination host");
                operation.isDone = true;
                return operation;
            }
            Task.Run(async () =>
            {
                try
                {
                    var message = new HttpRequestMessage(new HttpMethod(method), url);
                    if (uploadHandler != null) message.Content = new ByteArrayContent(uploadHandler.data);
                    foreach (var header in headers)
                    {
                        if (header.Key.Equals("Content-Type", StringComparison.OrdinalIgnoreCase))
                        {
                            if (message.Content != null) message.Content.Headers.TryAddWithoutValidation(header.Key, header.Value);
                        }
                        else message.Headers.TryAddWithoutValidation(header.Key, header.Value);
                    }
                    using HttpResponseMessage response = await client.SendAsync(message);
                    string body = await response.Content.ReadAsStringAsync();
                    if (downloadHandler != null) downloadHandler.text = body;
                    responseCode = (long)response.StatusCode;
                    if (responseCode >= 400)
                    {
                        error = "HTTP/1.1 " + responseCode + " " + response.ReasonPhrase;
                        result = Result.ProtocolError;
                    }
                    else result = Result.Success;
                }
                catch (TaskCanceledException) { Fail("Request timeout"); }
                catch (Exception) { Fail("Cannot connect to destination host"); }
                operation.isDone = true;
            });
            return operation;
        }

        void Fail(string message)
        {
            error = message;
            result = Result.ConnectionError;
        }

        /// <summary>
        /// Dispose does nothing here; Unity's frees the native request and, by default, its upload
        /// and download handlers.
        /// </summary>
        public void Dispose() { }
    }
}

namespace UnityEngine.SceneManagement
{
    public static class SceneManager
    {
        /// <summary>The scene changes at the end of the frame, as in the engine.</summary>
        public static void LoadScene(string sceneName)
        {
            Debug.Log("Loading scene " + sceneName);
            EngineHost.pendingScene = sceneName;
        }
    }
}
