/*
 * Calls a remote video and highlight service from Unity coroutines. Each public method builds a
 * URL from the configured base address and hands off to SendJson, which POSTs the request as JSON,
 * or SendGet, which sends a query-string GET. Both helpers add the API key header, optionally log
 * traffic, wait for the request, then invoke the callback with a parsed response or a default
 * instance. On a failed request, the default instance gets its success and error fields set by
 * reflection. The methods return IEnumerator, so they must be started with StartCoroutine or
 * yielded from another coroutine.
 */
using System;
using System.Collections;
using System.Text;
using UnityEngine;
using UnityEngine.Networking;
using JalriTor.Highlights.Remote;

namespace JalriTor.Highlights
{
    public class PriveNorVideoRegistryClient : MonoBehaviour
    {
        /// <summary>
        /// Source of the base URL, API key and logging flag, assigned through the Unity inspector.
        /// </summary>
        [SerializeField] private JalriTor.Highlights.Remote.JalriTorApiConfig apiConfig;

        public IEnumerator RegisterVideo(VideoRegistryRegisterRequest request, Action<VideoRegistryRegisterResponse> onComplete)
        {
            yield return SendJson("/api/videos/register", request, onComplete);
        }

        public IEnumerator RequestFeature(VideoFeatureRequest request, Action<VideoFeatureResponse> onComplete)
        {
            yield return SendJson("/api/videos/request-feature", request, onComplete);
        }

        public IEnumerator SearchVideos(string q, string sport, string clubId, int page, int pageSize, Action<VideoSearchResponse> onComplete)
        {
            // The trailing slash is trimmed from the base so the path is not doubled. Null filters
            // become empty parameters, and page and pageSize are sent as given with no range
            // check.
            string url = $"{apiConfig.baseUrl.TrimEnd('/')}/api/videos/search?q={UnityWebRequest.EscapeURL(q ?? "")}&sport={UnityWebRequest.EscapeURL(sport ?? "")}&clubId={UnityWebRequest.EscapeURL(clubId ?? "")}&page={page}&pageSize={pageSize}";
            yield return SendGet(url, onComplete);
        }

        public IEnumerator SubmitHighlightJob(HighlightJobSubmitRequest request, Action<HighlightJobSubmitResponse> onComplete)
        {
            yield return SendJson("/api/highlights/jobs", request, onComplete);
        }

        public IEnumerator SearchHighlights(HighlightSearchRequest request, Action<HighlightSearchResponse> onComplete)
        {
            // A null request is replaced so the query string still builds, with page and pageSize
            // at the new object's defaults.
            if (request == null)
            {
                request = new HighlightSearchRequest();
            }

            string url = $"{apiConfig.baseUrl.TrimEnd('/')}/api/highlights/search?q={UnityWebRequest.EscapeURL(request.q ?? "")}&sport={UnityWebRequest.EscapeURL(request.sport ?? "")}&clubId={UnityWebRequest.EscapeURL(request.clubId ?? "")}&matchId={UnityWebRequest.EscapeURL(request.matchId ?? "")}&page={request.page}&pageSize={request.pageSize}";
            yield return SendGet(url, onComplete);
        }


        /// <summary>
        /// Serializes the request with JsonUtility, so only fields that JsonUtility serializes
        /// reach the body. On every completed path the callback receives a non-null TRes.
        /// </summary>
        private IEnumerator SendJson<TReq, TRes>(string relativePath, TReq request, Action<TRes> onComplete)
            where TRes : class, new()
        {
            string url = apiConfig.baseUrl.TrimEnd('/') + relativePath;
            string json = JsonUtility.ToJson(request);
            using (UnityWebRequest req = new UnityWebRequest(url, "POST"))
            {
                byte[] body = Encoding.UTF8.GetBytes(json);
                req.uploadHandler = new UploadHandlerRaw(body);
                req.downloadHandler = new DownloadHandlerBuffer();
                req.SetRequestHeader("Content-Type", "application/json");
                ApplyHeaders(req);

                if (apiConfig != null && apiConfig.logRequests)
                {
                    Debug.Log($"[PriveNorAPI] POST {url}\n{json}");
                }

                // Suspends the coroutine until the request finishes or fails.
                yield return req.SendWebRequest();

                // Any result other than Success skips parsing; the caller can tell failure apart
                // only through the success and error fields, where the response type has them.
                if (req.result != UnityWebRequest.Result.Success)
                {
                    var fail = new TRes();
                    TrySetField(fail, "success", false);
                    TrySetField(fail, "error", req.error);
                    onComplete?.Invoke(fail);
                    yield break;
                }

                string text = req.downloadHandler.text;
                if (apiConfig != null && apiConfig.logRequests)
                {
                    Debug.Log($"[PriveNorAPI] Response: {text}");
                }

                // A null parse result is replaced with a fresh instance so callers never receive
                // null.
                TRes parsed = JsonHelper.FromJsonOrNull<TRes>(text);

                if (parsed == null)
                {
                    parsed = new TRes();
                }

                onComplete?.Invoke(parsed);
            }
        }

        /// <summary>
        /// Mirrors SendJson without a body; the URL must already be complete and escaped.
        /// </summary>
        private IEnumerator SendGet<TRes>(string url, Action<TRes> onComplete)
            where TRes : class, new()
        {
            using (UnityWebRequest req = UnityWebRequest.Get(url))
            {
                ApplyHeaders(req);

                if (apiConfig != null && apiConfig.logRequests)
                {
                    Debug.Log($"[PriveNorAPI] GET {url}");
                }

                yield return req.SendWebRequest();

                if (req.result != UnityWebRequest.Result.Success)
                {
                    var fail = new TRes();
                    TrySetField(fail, "success", false);
                    TrySetField(fail, "error", req.error);
                    onComplete?.Invoke(fail);
                    yield break;
                }

                string text = req.downloadHandler.text;
                if (apiConfig != null && apiConfig.logRequests)
                {
                    Debug.Log($"[PriveNorAPI] Response: {text}");
                }

                TRes parsed = JsonHelper.FromJsonOrNull<TRes>(text);

                if (parsed == null)
                {
                    parsed = new TRes();
                }

                onComplete?.Invoke(parsed);
            }
        }

        /// <summary>
        /// The header is added only when the key is non-blank, so an unset key sends
        /// unauthenticated requests.
        /// </summary>
        private void ApplyHeaders(UnityWebRequest req)
        {
            if (apiConfig != null && !string.IsNullOrWhiteSpace(apiConfig.apiKey))
            {
                req.SetRequestHeader("x-api-key", apiConfig.apiKey);
            }
        }


        /// <summary>
        /// Looks up a public instance field on the static type T, the response type here. When no
        /// such field exists, the value is silently dropped and the object keeps its defaults.
        /// </summary>
        private static void TrySetField<T>(T target, string name, object value)
        {
            if (target == null)
            {
                return;
            }

            var field = typeof(T).GetField(name);
            if (field != null)
            {
                field.SetValue(target, value);
            }
        }
    }
}
