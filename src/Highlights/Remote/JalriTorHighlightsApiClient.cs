/*
 * Wraps the highlights web API in coroutines built on UnityWebRequest. Each public method builds
 * its URL from the config's base URL and, where there is a body, serializes it with JsonUtility.
 * Every request goes through SendRequest, which attaches the API key header, waits for the reply
 * and passes it to HandleResponse. A 2xx status with a successful transport goes to the success
 * callback; anything else goes to the error callback as one string. The typed methods parse
 * leniently, so an empty or unparsable body becomes a default response object instead of an error.
 */
using System;
using System.Collections;
using System.Text;
using UnityEngine;
using UnityEngine.Networking;

namespace JalriTor.Highlights.Remote
{
    public class JalriTorHighlightsApiClient : MonoBehaviour
    {
        /// <summary>
        /// Set in the inspector or replaced through Initialize. BuildUrl and ApplyHeaders read it
        /// on every call, so swapping it affects every later request.
        /// </summary>
        [SerializeField] private JalriTorApiConfig config;

        public JalriTorApiConfig Config => config;

        public void Initialize(JalriTorApiConfig apiConfig)
        {
            config = apiConfig;
        }

        public IEnumerator RegisterMatch(
            RegisterMatchRequest request,
            Action<RegisterMatchResponse> onSuccess,
            Action<string> onError)
        {
            string url = BuildUrl("/api/matches/register");
            string json = JsonUtility.ToJson(request);

            yield return SendJsonRequest(
                url,
                "POST",
                json,
                (responseText) =>
                {
                    // An empty or unparsable body on a 2xx reply still reaches onSuccess, as a
                    // default object whose success is false.
                    RegisterMatchResponse response = SafeFromJson<RegisterMatchResponse>(responseText);
                    if (response == null)
                    {
                        response = new RegisterMatchResponse();
                    }

                    onSuccess?.Invoke(response);
                },
                onError);
        }

        public IEnumerator SaveHighlights(
            SaveHighlightsRequest request,
            Action<SaveHighlightsResponse> onSuccess,
            Action<string> onError)
        {
            string url = BuildUrl("/api/highlights/save");
            string json = JsonUtility.ToJson(request);

            yield return SendJsonRequest(
                url,
                "POST",
                json,
                (responseText) =>
                {
                    SaveHighlightsResponse response = SafeFromJson<SaveHighlightsResponse>(responseText);
                    if (response == null)
                    {
                        response = new SaveHighlightsResponse();
                    }

                    onSuccess?.Invoke(response);
                },
                onError);
        }

        public IEnumerator SearchHighlights(
            string matchId,
            string query,
            Action<SearchHighlightsResponse> onSuccess,
            Action<string> onError)
        {
            // Both values are URL-escaped and null becomes empty, so a null query sends "q=" with
            // no value.
            string url = BuildUrl(
                "/api/highlights/search?matchId=" +
                UnityWebRequest.EscapeURL(matchId ?? string.Empty) +
                "&q=" +
                UnityWebRequest.EscapeURL(query ?? string.Empty));

            yield return SendRequest(
                url,
                "GET",
                null,
                null,
                (responseText) =>
                {
                    SearchHighlightsResponse response = SafeFromJson<SearchHighlightsResponse>(responseText);
                    if (response == null)
                    {
                        response = new SearchHighlightsResponse();
                    }

                    onSuccess?.Invoke(response);
                },
                onError);
        }

        public IEnumerator DeleteHighlight(
            HighlightRecord record,
            Action<DeleteHighlightResponse> onSuccess,
            Action<string> onError)
        {
            if (record == null)
            {
                onError?.Invoke("DeleteHighlight called with null record.");
                yield break;
            }

            // The first non-blank ID wins, tried in the order highlightId, serverRegistryId, id.
            // For example, a blank highlightId, serverRegistryId "r7" and id "x" resolve to "r7".
            string highlightId = FirstNonEmpty(record.highlightId, record.serverRegistryId, record.id);

            if (string.IsNullOrWhiteSpace(highlightId))
            {
                Debug.LogError("[JalriTorHighlightsApiClient] Delete failed: record has no highlightId/id/serverRegistryId.");
                onError?.Invoke("Missing highlightId on record.");
                yield break;
            }

            string url = BuildUrl("/api/highlights/" + UnityWebRequest.EscapeURL(highlightId));

            Debug.Log(
                "[JalriTorHighlightsApiClient] DELETE highlight => " +
                $"highlightId={record.highlightId ?? "<null>"}, " +
                $"id={record.id ?? "<null>"}, " +
                $"serverRegistryId={record.serverRegistryId ?? "<null>"}, " +
                $"url={url}"
            );

            DeleteHighlightResponse parsedResponse = null;
            string requestError = null;

            yield return SendRequest(
                url,
                "DELETE",
                null,
                null,
                (responseText) =>
                {
                    // Any 2xx reply counts as a deletion. ParseDeleteResponse always returns an
                    // object, and success is forced to true even when the body said false.
                    parsedResponse = ParseDeleteResponse(responseText, highlightId);
                    if (parsedResponse != null)
                        parsedResponse.success = true;
                },
                (err) =>
                {
                    requestError = err;
                }
            );

            // The error is captured in the closure rather than passed straight on, so it can be
            // logged with the URL before it is forwarded.
            if (!string.IsNullOrWhiteSpace(requestError))
            {
                Debug.LogError("[JalriTorHighlightsApiClient] Delete failed: " + url + " -> " + requestError);
                onError?.Invoke(requestError);
                yield break;
            }

            onSuccess?.Invoke(parsedResponse ?? new DeleteHighlightResponse
            {
                success = true,
                highlightId = highlightId
            });
        }

        public IEnumerator DeleteHighlight(
            string highlightId,
            Action<DeleteHighlightResponse> onSuccess,
            Action<string> onError)
        {
            // The same value goes into all three ID fields, so FirstNonEmpty resolves to it. A
            // blank value ends with the "Missing highlightId" error.
            HighlightRecord tmp = new HighlightRecord
            {
                highlightId = highlightId,
                id = highlightId,
                serverRegistryId = highlightId
            };

            yield return DeleteHighlight(tmp, onSuccess, onError);
        }

        public IEnumerator UpdateHighlight(
            string highlightId,
            UpdateHighlightRequest request,
            Action<string> onSuccess,
            Action<string> onError)
        {
            // The reply is not parsed here: onSuccess receives the raw response text.
            string url = BuildUrl("/api/highlights/" + UnityWebRequest.EscapeURL(highlightId));
            string json = JsonUtility.ToJson(request);

            yield return SendJsonRequest(url, "PATCH", json, onSuccess, onError);
        }

        /// <summary>
        /// Joins base and path with exactly one slash, so base "host/" with path "/api/x" gives
        /// "host/api/x". With no config or a blank base URL, only the path is returned.
        /// </summary>
        private string BuildUrl(string path)
        {
            string baseUrl = config != null ? config.baseUrl : string.Empty;

            if (string.IsNullOrWhiteSpace(baseUrl))
            {
                return path ?? string.Empty;
            }

            if (string.IsNullOrWhiteSpace(path))
            {
                return baseUrl;
            }

            return baseUrl.TrimEnd('/') + "/" + path.TrimStart('/');
        }

        private IEnumerator SendJsonRequest(
            string url,
            string method,
            string json,
            Action<string> onSuccess,
            Action<string> onError)
        {
            // A null json sends an empty body rather than no body.
            byte[] body = Encoding.UTF8.GetBytes(json ?? string.Empty);

            yield return SendRequest(
                url,
                method,
                body,
                "application/json",
                onSuccess,
                onError);
        }

        private IEnumerator SendRequest(
            string url,
            string method,
            byte[] body,
            string contentType,
            Action<string> onSuccess,
            Action<string> onError)
        {
            // Both handlers run inside the using block, while the request and its download buffer
            // still exist. After that the request is disposed.
            using (UnityWebRequest request = new UnityWebRequest(url, method))
            {
                // GET and DELETE pass a null body, so those requests get no upload handler and no
                // Content-Type header.
                if (body != null)
                {
                    request.uploadHandler = new UploadHandlerRaw(body);

                    if (!string.IsNullOrWhiteSpace(contentType))
                    {
                        request.SetRequestHeader("Content-Type", contentType);
                    }
                }

                // A download handler is always set, so the body text is available both on success
                // and for error messages.
                request.downloadHandler = new DownloadHandlerBuffer();

                ApplyHeaders(request);

                yield return request.SendWebRequest();

                HandleResponse(request, onSuccess, onError);
            }
        }

        private void ApplyHeaders(UnityWebRequest request)
        {
            if (request == null)
            {
                return;
            }

            // The header is added only when the key is non-blank.
            if (config != null && !string.IsNullOrWhiteSpace(config.apiKey))
            {
                request.SetRequestHeader("x-api-key", config.apiKey);
            }
        }

        private void HandleResponse(
            UnityWebRequest request,
            Action<string> onSuccess,
            Action<string> onError)
        {
            // Success needs both a successful transport and a 2xx status. For example, a 500 reply
            // becomes "HTTP 500: <error>", followed by a newline and the body when the body is
            // non-blank.
            bool success =
                request.result == UnityWebRequest.Result.Success &&
                request.responseCode >= 200 &&
                request.responseCode < 300;

            string responseText = (request.downloadHandler != null)
                ? request.downloadHandler.text
                : string.Empty;

            if (!success)
            {
                string error = $"HTTP {request.responseCode}: {request.error}";

                if (!string.IsNullOrWhiteSpace(responseText))
                {
                    error += "\n" + responseText;
                }

                onError?.Invoke(error);
                return;
            }

            onSuccess?.Invoke(responseText);
        }

        /// <summary>
        /// Returns null both for a blank body and for a parse exception, which is swallowed. The
        /// class constraint is what allows a null return.
        /// </summary>
        private static T SafeFromJson<T>(string json) where T : class
        {
            if (string.IsNullOrWhiteSpace(json))
            {
                return null;
            }

            try
            {
                return JsonUtility.FromJson<T>(json);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Never returns null. A missing highlightId in the parsed body is filled with the ID that
        /// was used in the URL.
        /// </summary>
        private static DeleteHighlightResponse ParseDeleteResponse(string responseText, string fallbackId)
        {
            DeleteHighlightResponse parsed = SafeFromJson<DeleteHighlightResponse>(responseText);
            if (parsed != null)
            {
                if (string.IsNullOrWhiteSpace(parsed.highlightId))
                    parsed.highlightId = fallbackId;

                return parsed;
            }

            return new DeleteHighlightResponse
            {
                success = true,
                highlightId = fallbackId
            };
        }

        /// <summary>
        /// Returns an empty string, not null, when no value qualifies; the caller's blank check
        /// catches that case.
        /// </summary>
        private static string FirstNonEmpty(params string[] values)
        {
            if (values == null) return string.Empty;

            for (int i = 0; i < values.Length; i++)
            {
                if (!string.IsNullOrWhiteSpace(values[i]))
                    return values[i];
            }

            return string.Empty;
        }
    }
}
