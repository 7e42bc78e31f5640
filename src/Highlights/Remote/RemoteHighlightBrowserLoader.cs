/*
 * Loads every highlight of one match by calling the client's search with an empty query. The
 * results are collected through closures, and the item list or the error is forwarded once the
 * request coroutine ends.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace JalriTor.Highlights.Remote
{
    public class RemoteHighlightBrowserLoader : MonoBehaviour
    {
        [SerializeField] private JalriTorHighlightsApiClient apiClient;

        public IEnumerator LoadMatchHighlights(
            string matchId,
            Action<List<RemoteHighlightRecord>> onSuccess,
            Action<string> onError)
        {
            SearchHighlightsResponse response = null;
            string error = null;

            yield return apiClient.SearchHighlights(
                matchId,
                "",
                (r) => { response = r; },
                (e) => { error = e; });

            if (!string.IsNullOrWhiteSpace(error))
            {
                onError?.Invoke(error);
                yield break;
            }

            // A null response is turned into an empty list, so onSuccess always gets a list object
            // in that case.
            onSuccess?.Invoke(response != null ? response.items : new List<RemoteHighlightRecord>());
        }
    }
}
