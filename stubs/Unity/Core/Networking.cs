// Engine stand-in: UnityEngine.Networking's UnityWebRequest handed on to HttpClient. The request
// runs in the background; isDone, result, responseCode, error and the handlers are filled when it
// ends, so a coroutine that yields on it resumes on a later frame.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public class DownloadHandler : IDisposable
    {
        private byte[] m_Data;
        public byte[] data => m_Data;
        public string text => m_Data == null ? null : Encoding.UTF8.GetString(m_Data);
        public bool isDone { get; internal set; }
        /// <summary>
        /// The whole body is handed over in one call after the response has been read, unlike
        /// Unity, where DownloadHandlerScript.ReceiveData(byte[], int) is called for each chunk as
        /// it arrives.
        /// </summary>
        internal void Receive(byte[] bytes) { m_Data = bytes; ReceiveData(bytes); }
        protected virtual void ReceiveData(byte[] bytes) { }
        public void Dispose() { }
    }

    public sealed class DownloadHandlerBuffer : DownloadHandler { }

    public class UploadHandler : IDisposable
    {
        internal byte[] m_Data;
        public byte[] data => m_Data;
        public string contentType { get; set; }
        public void Dispose() { }
    }

    public sealed class UploadHandlerRaw : UploadHandler
    {
        public UploadHandlerRaw(byte[] data) { m_Data = data; }
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
        public UnityWebRequest webRequest { get; internal set; }
    }

    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }

        public const string kHttpVerbGET = "GET";
        public const string kHttpVerbPOST = "POST";

        private static readonly HttpClient Client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = true }) { Timeout = Timeout.InfiniteTimeSpan };
        private readonly Dictionary<string, string> m_Headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private Dictionary<string, string> m_ResponseHeaders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private UnityWebRequestAsyncOperation m_Operation;
        private CancellationTokenSource m_Cancel;

        public UnityWebRequest() { }

        public UnityWebRequest(string url) { this.url = url; }

        public UnityWebRequest(string url, string method) { this.url = url; this.method = method; }

        public UnityWebRequest(string url, string method, DownloadHandler downloadHandler, UploadHandler uploadHandler)
            : this(url, method)
        {
            this.downloadHandler = downloadHandler;
            this.uploadHandler = uploadHandler;
        }

        public string url { get; set; }
        public string method { get; set; } = "GET";
        public DownloadHandler downloadHandler { get; set; }
        public UploadHandler uploadHandler { get; set; }
        public int timeout { get; set; }
        public long responseCode { get; private set; }
        public Result result { get; private set; } = Result.InProgress;
        public string error { get; private set; }
        public bool isDone { get; private set; }

        public static UnityWebRequest Get(string uri)
            => new UnityWebRequest(uri, kHttpVerbGET) { downloadHandler = new DownloadHandlerBuffer() };

        public static UnityWebRequest Post(string uri, WWWForm formData)
        {
            var req = new UnityWebRequest(uri, kHttpVerbPOST) { downloadHandler = new DownloadHandlerBuffer() };
            req.uploadHandler = new UploadHandlerRaw(formData.data) { contentType = "application/x-www-form-urlencoded" };
            return req;
        }

        public static string EscapeURL(string s) => s == null ? null : Uri.EscapeDataString(s).Replace("%20", "+");

        public void SetRequestHeader(string name, string value) => m_Headers[name] = value;

        public string GetRequestHeader(string name) => m_Headers.TryGetValue(name, out string v) ? v : null;

        public string GetResponseHeader(string name) => m_ResponseHeaders.TryGetValue(name, out string v) ? v : null;

        /// <summary>
        /// A second call returns the operation from the first send, unlike Unity, which throws
        /// InvalidOperationException when the same request is sent again.
        /// </summary>
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            if (m_Operation != null) return m_Operation;
            m_Operation = new UnityWebRequestAsyncOperation { webRequest = this };
            m_Cancel = timeout > 0 ? new CancellationTokenSource(TimeSpan.FromSeconds(timeout)) : new CancellationTokenSource();
            HttpRequestMessage message = BuildMessage();
            UnityWebRequestAsyncOperation op = m_Operation;
            Task.Run(async () =>
            {
                try
                {
                    using HttpResponseMessage response = await Client.SendAsync(message, m_Cancel.Token);
                    byte[] body = await response.Content.ReadAsByteArrayAsync(m_Cancel.Token);
                    responseCode = (long)response.StatusCode;
                    m_ResponseHeaders = response.Headers.Concat(response.Content.Headers)
                        .GroupBy(h => h.Key, StringComparer.OrdinalIgnoreCase)
                        .ToDictionary(g => g.Key, g => string.Join(", ", g.First().Value), StringComparer.OrdinalIgnoreCase);
                    if (response.Headers.Location != null && !m_ResponseHeaders.ContainsKey("Location"))
                        m_ResponseHeaders["Location"] = response.Headers.Location.ToString();
                    downloadHandler?.Receive(body);
                    if (responseCode >= 400)
                    {
                        result = Result.ProtocolError;
                        error = $"HTTP/1.1 {responseCode} {response.ReasonPhrase}";
                    }
                    else
                    {
                        result = Result.Success;
                    }
                }
                catch (OperationCanceledException)
                {
                    result = Result.ConnectionError;
                    error = timeout > 0 ? "Request timeout" : "Request aborted";
                }
                catch (Exception e)
                {
                    result = Result.ConnectionError;
                    error = e is HttpRequestException ? "Cannot connect to destination host" : e.Message;
                }
                finally
                {
                    Engine.Posted.Enqueue(() =>
                    {
                        if (downloadHandler != null) downloadHandler.isDone = true;
                        isDone = true;
                        op.Complete();
                    });
                }
            });
            return op;
        }

        private HttpRequestMessage BuildMessage()
        {
            var message = new HttpRequestMessage(new HttpMethod(method ?? "GET"), url);
            if (uploadHandler?.data != null)
            {
                message.Content = new ByteArrayContent(uploadHandler.data);
                string contentType = GetRequestHeader("Content-Type") ?? uploadHandler.contentType ?? "application/octet-stream";
                message.Content.Headers.TryAddWithoutValidation("Content-Type", contentType);
            }
            foreach (KeyValuePair<string, string> header in m_Headers)
            {
                if (header.Key.Equals("Content-Type", StringComparison.OrdinalIgnoreCase)) continue;
                if (!message.Headers.TryAddWithoutValidation(header.Key, header.Value))
                    message.Content?.Headers.TryAddWithoutValidation(header.Key, header.Value);
            }
            return message;
        }

        /// <summary>
        /// Only the cancellation source is released and the handlers are not disposed, unlike
        /// Unity, which by default disposes the download and upload handlers along with the
        /// request.
        /// </summary>
        public void Dispose()
        {
            m_Cancel?.Dispose();
        }
    }

    public class WWWForm
    {
        private readonly List<KeyValuePair<string, string>> m_Fields = new List<KeyValuePair<string, string>>();

        public void AddField(string fieldName, string value) => m_Fields.Add(new KeyValuePair<string, string>(fieldName, value ?? ""));

        public byte[] data => Encoding.UTF8.GetBytes(string.Join("&", m_Fields.Select(f => Uri.EscapeDataString(f.Key) + "=" + Uri.EscapeDataString(f.Value))));
    }
}
