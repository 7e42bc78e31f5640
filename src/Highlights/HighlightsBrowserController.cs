/*
 * Drives a highlight browser screen by gathering filtered rows from the local highlights library
 * on every refresh, optionally fetching rows from the remote API, combining the two lists
 * according to the chosen mode, and rebuilding one card per row with a selected row shown in the
 * preview panel. Search text, sort choice, filter panel, match id and refresh buttons all lead to
 * RefreshResultsOnly, which bumps a token so that only the newest remote response is applied.
 * Merging keys rows by id, file path or a title-and-time fingerprint and fills blank remote fields
 * from the matching local row. Selecting a row may swap in a copy hydrated from a local row with a
 * clip on disk. Deletes remove the YouTube video, the server row and the local row in that order,
 * stopping at the first failure that is not a not-found.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using JalriTor.Core.YouTube;
using JalriTor.Highlights.Remote;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace JalriTor.Highlights
{
    /// <summary>
    /// Main controller for High Lights - Sports Highlights Browser.
    ///
    /// HYBRID MODE
    /// -----------
    /// Default behaviour:
    ///   * Server-uploaded clips (remote registry) are the SOURCE OF TRUTH.
    ///   * This device's local highlights library is used only for visual
    ///     hydration (local file paths, descriptions/tags, YouTube metadata)
    ///     when an entry already exists there.
    ///
    /// Behaviour in the four browser modes:
    ///   * LocalOnly             -> Legacy local database view (never touches the API).
    ///   * RemoteOnly            -> API is the source of truth; local cache is NEVER merged in.
    ///   * HybridMerged          -> API + local database merge.
    ///   * HybridPreferRemote    -> API if it has anything, otherwise local DB only.
    ///
    /// Delete behaviour (single-highlight delete only):
    ///   * Remote-capable modes / remote records      -> delete server highlight + local row.
    ///   * LocalOnly without remote identity           -> legacy local-only delete.
    ///   * If the record was uploaded to YouTube, the uploaded video is also deleted.
    /// </summary>
    public class HighlightsBrowserController : MonoBehaviour
    {
        /// <summary>
        /// Selects where rows come from; ComposeVisibleResults shows how each value combines the
        /// two lists. The numbers are explicit because Unity stores a serialized enum field as its
        /// integer, so renumbering would change the mode already chosen in existing scenes.
        /// </summary>
        private enum HighlightBrowserMode
        {
            LocalOnly = 0,
            RemoteOnly = 1,
            HybridMerged = 2,
            HybridPreferRemote = 3
        }

        [Header("UI References")]
        [SerializeField] private TMP_InputField searchInput;
        [SerializeField] private TMP_Dropdown sortDropdown;
        [SerializeField] private TMP_Text resultsCountText;
        [SerializeField] private Transform cardsContainer;
        [SerializeField] private HighlightCardUI cardPrefab;
        [SerializeField] private HighlightPreviewPanel previewPanel;
        [SerializeField] private HighlightFilterPanel filterPanel;
        [SerializeField] private GameObject emptyStateRoot;

        [Header("Initial State")]
        [SerializeField] private bool populateOnLoad = false;

        [Header("Remote")]
        [SerializeField] private JalriTorHighlightsApiClient apiClient;
        [SerializeField] private YouTubeApi youTubeApi;
        /// <summary>
        /// Sent with every remote search; SetMatchId replaces it and refreshes. Local rows are not
        /// filtered by it in this class.
        /// </summary>
        [SerializeField] private string matchId = "";
        [SerializeField] private HighlightBrowserMode browserMode = HighlightBrowserMode.HybridMerged;
        /// <summary>
        /// When false, no remote search and no remote delete happen in any mode: HybridMerged and
        /// HybridPreferRemote then show only local rows, and RemoteOnly shows an empty list.
        /// </summary>
        [SerializeField] private bool preferRemoteServer = true;

        private HighlightsLibraryService _library;
        /// <summary>
        /// Cards currently in the container; ClearCards destroys them and
        /// UpdateCardSelectionVisuals walks them.
        /// </summary>
        private readonly List<HighlightCardUI> _spawnedCards = new List<HighlightCardUI>();
        /// <summary>
        /// Rows from the last applied remote response after client-side filtering; MergeResults
        /// writes local values into these same objects.
        /// </summary>
        private readonly List<HighlightRecord> _remoteResults = new List<HighlightRecord>();
        /// <summary>
        /// Filtered local rows, gathered again on every refresh; also the pool that
        /// FindMatchingLocalRecord searches when a row is selected.
        /// </summary>
        private readonly List<HighlightRecord> _localResults = new List<HighlightRecord>();
        private HighlightFilterState _filter = new HighlightFilterState();
        /// <summary>
        /// Selected row, which may be a hydrated copy rather than the object behind a card;
        /// RebuildCards uses its id to keep the selection across refreshes.
        /// </summary>
        private HighlightRecord _selected;
        private bool _eventsWired = false;
        /// <summary>
        /// Incremented on every refresh and by InitializeEmptyBrowserState; remote callbacks
        /// compare the value they captured against it and return early if a newer refresh has
        /// started, so a slow response cannot overwrite newer results.
        /// </summary>
        private int _refreshToken = 0;

        /// <summary>
        /// Creates the library before Start uses it. Without an assigned client the first one in
        /// the scene is used; if there is none, apiClient stays null and ShouldFetchRemote and
        /// ShouldDeleteRemote keep every server call off.
        /// </summary>
        private void Awake()
        {
            _library = new HighlightsLibraryService();

            if (apiClient == null)
            {
                apiClient = FindFirstObjectByType<JalriTorHighlightsApiClient>();
            }
        }

        private void Start()
        {
            // The guard keeps listeners from being added twice, which would run each refresh twice
            // per edit.
            if (!_eventsWired)
            {
                WireEvents();
                _eventsWired = true;
            }

            PopulateSortDropdown();
            // The index is loaded before the filter panel is initialized, since the panel is
            // handed the library it builds its options from.
            _library.LoadIndex();

            if (filterPanel != null)
            {
                filterPanel.Initialize(_library, OnFiltersChanged);
            }

            if (populateOnLoad)
            {
                RefreshResultsOnly();
            }
            else
            {
                InitializeEmptyBrowserState();
            }
        }

        private void WireEvents()
        {
            if (searchInput != null)
            {
                searchInput.onValueChanged.AddListener(OnSearchChanged);
            }

            if (sortDropdown != null)
            {
                sortDropdown.onValueChanged.AddListener(OnSortChanged);
            }
        }

        /// <summary>
        /// Full reload: reloads the library index, rebuilds the filter panel's options from it,
        /// then reruns the query. The refresh button, deletes and preview changes use this path,
        /// while search, sort and filter edits call only RefreshResultsOnly.
        /// </summary>
        public void RefreshAll()
        {
            _library.LoadIndex();

            if (filterPanel != null)
            {
                filterPanel.RefreshOptions(_library);
            }

            RefreshResultsOnly();
        }

        public void OnRefreshButtonPressed()
        {
            RefreshAll();
        }

        public void SetMatchId(string value)
        {
            // Null becomes an empty string before the remote search receives it.
            matchId = value ?? string.Empty;
            RefreshResultsOnly();
        }

        private void OnSearchChanged(string value)
        {
            _filter.textQuery = value ?? "";
            RefreshResultsOnly();
        }

        private void OnSortChanged(int index)
        {
            // The dropdown index is cast straight to HighlightSortMode, so the option order in
            // PopulateSortDropdown has to follow the enum's values.
            _filter.sortMode = (HighlightSortMode)index;
            RefreshResultsOnly();
        }

        private void OnFiltersChanged(HighlightFilterState state)
        {
            // The panel's state replaces the whole filter object, so the text query and sort mode
            // are copied back from their own controls afterwards rather than taken from the panel
            // state.
            _filter = state ?? new HighlightFilterState();

            if (searchInput != null)
            {
                _filter.textQuery = searchInput.text;
            }

            if (sortDropdown != null)
            {
                _filter.sortMode = (HighlightSortMode)sortDropdown.value;
            }

            RefreshResultsOnly();
        }

        private void InitializeEmptyBrowserState()
        {
            // Bumping the token here discards any remote response still in flight, so it cannot
            // fill the list after it has been emptied.
            _refreshToken++;
            _remoteResults.Clear();
            _localResults.Clear();
            _selected = null;

            ClearCards();

            if (resultsCountText != null)
            {
                resultsCountText.text = "0 highlight(s)";
            }

            if (emptyStateRoot != null)
            {
                emptyStateRoot.SetActive(true);
            }

            if (previewPanel != null)
            {
                previewPanel.Clear();
            }
        }

        /// <summary>
        /// Central refresh path. Local rows are gathered synchronously every time. When a remote
        /// fetch is due, cards are rebuilt only inside its callback, so the previous cards stay on
        /// screen until the response arrives; without a fetch, remote rows are cleared and cards
        /// are rebuilt at once.
        /// </summary>
        private void RefreshResultsOnly()
        {
            _refreshToken++;
            // Captured per request so each callback can tell whether it still belongs to the
            // newest refresh.
            int requestToken = _refreshToken;

            // Local cache is always gathered so it can hydrate remote rows (or serve
            // LocalOnly / server-offline fallback modes).
            _localResults.Clear();
            _localResults.AddRange(_library.GetFiltered(_filter, true));

            for (int i = 0; i < _localResults.Count; i++)
            {
                HighlightRecord record = _localResults[i];
                if (record == null) continue;

                record.isLocalRecord = true;
                // Copying the server id into a blank highlightId gives the local row the same
                // "hid:" merge key as the remote row MapApi builds from that id, so HybridMerged
                // folds the two into one card instead of showing both. Example: a local row with
                // an empty highlightId and serverRegistryId "abc" gets key "hid:abc", the key of
                // the matching remote row.
                if (string.IsNullOrWhiteSpace(record.highlightId) && !string.IsNullOrWhiteSpace(record.serverRegistryId))
                {
                    record.highlightId = record.serverRegistryId;
                }
            }

            if (ShouldFetchRemote())
            {
                StartCoroutine(apiClient.SearchHighlights(
                    matchId,
                    _filter.textQuery,
                    response =>
                    {
                        // A response for a superseded refresh is dropped unseen.
                        if (requestToken != _refreshToken)
                        {
                            return;
                        }

                        OnApiHighlightsLoaded(response);
                    },
                    error =>
                    {
                        if (requestToken != _refreshToken)
                        {
                            return;
                        }

                        Debug.LogError("[HighlightsBrowserController] SearchHighlights failed: " + error);

                        // Remote is unreachable. Never surface stale remote rows;
                        // hybrid modes fall back to the local cache.
                        _remoteResults.Clear();
                        // The rebuild still happens on failure, so RemoteOnly shows an empty list
                        // rather than the previous cards.
                        RebuildCards(ComposeVisibleResults());
                    }));
                return;
            }

            // Clearing here means a refresh that skips the fetch, such as after preferRemoteServer
            // is turned off, drops rows kept from an earlier fetch.
            _remoteResults.Clear();
            RebuildCards(ComposeVisibleResults());
        }

        /// <summary>
        /// True only when remote use is enabled, a client exists and the mode is one of the three
        /// remote-capable ones; LocalOnly never fetches.
        /// </summary>
        private bool ShouldFetchRemote()
        {
            if (!preferRemoteServer)
            {
                return false;
            }

            if (apiClient == null)
            {
                return false;
            }

            return browserMode == HighlightBrowserMode.RemoteOnly
                   || browserMode == HighlightBrowserMode.HybridMerged
                   || browserMode == HighlightBrowserMode.HybridPreferRemote;
        }

        private void OnApiHighlightsLoaded(SearchHighlightsResponse response)
        {
            // A null response, success false or null items leave the remote set empty, which
            // HybridPreferRemote treats as the signal to show local rows.
            _remoteResults.Clear();

            if (response != null && response.success && response.items != null)
            {
                foreach (RemoteHighlightRecord dto in response.items)
                {
                    HighlightRecord record = MapApi(dto);
                    // The text query is checked again on the client, so remote rows are held to
                    // the same fields as PassesTextFilter whatever the server matched; the
                    // server takes no panel filters, so they are applied here.
                    if (!PassesTextFilter(record, _filter.textQuery) || !HighlightsLibraryService.PassesPanelFilters(record, _filter))
                    {
                        continue;
                    }

                    _remoteResults.Add(record);
                }
            }

            RebuildCards(ComposeVisibleResults());
        }

        /// <summary>
        /// Turns the two lists into the rows to display. Only HybridMerged sorts by the chosen
        /// mode; the other branches keep the order in which the rows were gathered.
        /// HybridPreferRemote picks one whole list and never mixes them, so a single remote row
        /// hides every local row.
        /// </summary>
        private List<HighlightRecord> ComposeVisibleResults()
        {
            switch (browserMode)
            {
                case HighlightBrowserMode.LocalOnly:
                    return CloneList(_localResults);

                case HighlightBrowserMode.RemoteOnly:
                    // Source of truth is the server. DO NOT show local DB results,
                    // no merge, and remote rows are never overwritten by local rows.
                    return CloneList(_remoteResults);

                case HighlightBrowserMode.HybridPreferRemote:
                    if (_remoteResults.Count > 0)
                    {
                        return CloneList(_remoteResults);
                    }
                    return CloneList(_localResults);

                case HighlightBrowserMode.HybridMerged:
                // Any value not listed above also lands here.
                default:
                    return MergeResults(_localResults, _remoteResults);
            }
        }

        /// <summary>
        /// Returns a new list without nulls so callers cannot alter the member lists; the records
        /// themselves are shared, not copied.
        /// </summary>
        private static List<HighlightRecord> CloneList(List<HighlightRecord> source)
        {
            if (source == null)
            {
                return new List<HighlightRecord>();
            }
            return new List<HighlightRecord>(source.Where(r => r != null));
        }

        /// <summary>
        /// Remote rows go in first, so on a key collision the remote record is kept and only its
        /// blank fields are filled from the local one; among remote rows sharing a key the first
        /// wins. A local row with an unmatched key is added as-is, and a later local row sharing a
        /// key with an earlier local row only fills that earlier row's gaps. Keys compare ignoring
        /// case.
        /// </summary>
        private List<HighlightRecord> MergeResults(List<HighlightRecord> local, List<HighlightRecord> remote)
        {
            Dictionary<string, HighlightRecord> merged = new Dictionary<string, HighlightRecord>(StringComparer.OrdinalIgnoreCase);

            if (remote != null)
            {
                for (int i = 0; i < remote.Count; i++)
                {
                    HighlightRecord record = remote[i];
                    if (record == null) continue;

                    string key = GetMergeKey(record);
                    if (!merged.ContainsKey(key))
                    {
                        merged[key] = record;
                    }
                }
            }

            if (local != null)
            {
                for (int i = 0; i < local.Count; i++)
                {
                    HighlightRecord localRecord = local[i];
                    if (localRecord == null) continue;

                    string key = GetMergeKey(localRecord);

                    if (merged.TryGetValue(key, out HighlightRecord existing))
                    {
                        MergeLocalVisualsIntoRemote(existing, localRecord);
                    }
                    else
                    {
                        merged[key] = localRecord;
                    }
                }
            }

            // Sorting happens here because dictionary order is not a meaningful display order.
            return ApplySort(merged.Values.ToList(), _filter.sortMode);
        }

        /// <summary>
        /// Fills each blank string, empty list or false flag on the first record from the second;
        /// values already present on the first are never overwritten, and the boolean flags can
        /// only turn on. Lists are copied so later edits to one record do not show in the other.
        /// Example: a remote row with no videoFilePath merged with a local row that has one now
        /// plays the local file.
        /// </summary>
        private static void MergeLocalVisualsIntoRemote(HighlightRecord remoteRecord, HighlightRecord localRecord)
        {
            if (remoteRecord == null || localRecord == null)
            {
                return;
            }

            if (string.IsNullOrWhiteSpace(remoteRecord.videoFilePath) && !string.IsNullOrWhiteSpace(localRecord.videoFilePath))
                remoteRecord.videoFilePath = localRecord.videoFilePath;

            if (string.IsNullOrWhiteSpace(remoteRecord.remoteClipUrl) && !string.IsNullOrWhiteSpace(localRecord.remoteClipUrl))
                remoteRecord.remoteClipUrl = localRecord.remoteClipUrl;

            if (string.IsNullOrWhiteSpace(remoteRecord.thumbnailFilePath) && !string.IsNullOrWhiteSpace(localRecord.thumbnailFilePath))
                remoteRecord.thumbnailFilePath = localRecord.thumbnailFilePath;

            if (string.IsNullOrWhiteSpace(remoteRecord.description) && !string.IsNullOrWhiteSpace(localRecord.description))
                remoteRecord.description = localRecord.description;

            if ((remoteRecord.tags == null || remoteRecord.tags.Count == 0) && localRecord.tags != null && localRecord.tags.Count > 0)
                remoteRecord.tags = new List<string>(localRecord.tags);

            if ((remoteRecord.players == null || remoteRecord.players.Count == 0) && localRecord.players != null && localRecord.players.Count > 0)
                remoteRecord.players = new List<string>(localRecord.players);

            if (!remoteRecord.uploadedToYouTube && localRecord.uploadedToYouTube)
                remoteRecord.uploadedToYouTube = true;

            if (string.IsNullOrWhiteSpace(remoteRecord.youtubeVideoId) && !string.IsNullOrWhiteSpace(localRecord.youtubeVideoId))
                remoteRecord.youtubeVideoId = localRecord.youtubeVideoId;

            if (string.IsNullOrWhiteSpace(remoteRecord.youtubeVideoUrl) && !string.IsNullOrWhiteSpace(localRecord.youtubeVideoUrl))
                remoteRecord.youtubeVideoUrl = localRecord.youtubeVideoUrl;

            if (string.IsNullOrWhiteSpace(remoteRecord.youtubePrivacyStatus) && !string.IsNullOrWhiteSpace(localRecord.youtubePrivacyStatus))
                remoteRecord.youtubePrivacyStatus = localRecord.youtubePrivacyStatus;

            if (string.IsNullOrWhiteSpace(remoteRecord.uploadStatus) && !string.IsNullOrWhiteSpace(localRecord.uploadStatus))
                remoteRecord.uploadStatus = localRecord.uploadStatus;

            if (string.IsNullOrWhiteSpace(remoteRecord.uploadError) && !string.IsNullOrWhiteSpace(localRecord.uploadError))
                remoteRecord.uploadError = localRecord.uploadError;

            if (!remoteRecord.featureRequestedOnPriveNor && localRecord.featureRequestedOnPriveNor)
                remoteRecord.featureRequestedOnPriveNor = true;

            if (string.IsNullOrWhiteSpace(remoteRecord.featureRequestedUtc) && !string.IsNullOrWhiteSpace(localRecord.featureRequestedUtc))
                remoteRecord.featureRequestedUtc = localRecord.featureRequestedUtc;

            if (string.IsNullOrWhiteSpace(remoteRecord.featureRequestStatus) && !string.IsNullOrWhiteSpace(localRecord.featureRequestStatus))
                remoteRecord.featureRequestStatus = localRecord.featureRequestStatus;

            remoteRecord.isLocalRecord = remoteRecord.isLocalRecord || localRecord.isLocalRecord;
        }

        /// <summary>
        /// Builds a key from the first identity present, in order: highlightId, serverRegistryId,
        /// video file path, and otherwise a fingerprint of title, source video id and clip times
        /// rounded to two decimals. The prefixes keep equal text in different fields from
        /// colliding. Example: highlightId " ABC " gives "hid:abc"; a row with no ids or path,
        /// title "Goal", source "v1" and start 12.3456 uses 12.35 in its "soft:goal|v1|" key. A
        /// null record gets a random key that matches nothing.
        /// </summary>
        private static string GetMergeKey(HighlightRecord record)
        {
            if (record == null)
            {
                return Guid.NewGuid().ToString("N");
            }

            if (!string.IsNullOrWhiteSpace(record.highlightId))
                return "hid:" + record.highlightId.Trim().ToLowerInvariant();

            if (!string.IsNullOrWhiteSpace(record.serverRegistryId))
                return "sid:" + record.serverRegistryId.Trim().ToLowerInvariant();

            if (!string.IsNullOrWhiteSpace(record.videoFilePath))
                return "file:" + record.videoFilePath.Trim().ToLowerInvariant();

            return "soft:" +
                   (record.title ?? string.Empty).Trim().ToLowerInvariant() + "|" +
                   (record.sourceVideoId ?? string.Empty).Trim().ToLowerInvariant() + "|" +
                   Math.Round(record.clipStartSeconds, 2) + "|" +
                   Math.Round(record.clipEndSeconds, 2);
        }

        /// <summary>
        /// LINQ ordering is stable, so rows with equal sort keys keep the order they had in the
        /// merged list. Sport A-Z compares the enum names as text, then titles.
        /// </summary>
        private static List<HighlightRecord> ApplySort(List<HighlightRecord> source, HighlightSortMode mode)
        {
            if (source == null)
            {
                return new List<HighlightRecord>();
            }

            IEnumerable<HighlightRecord> query = source;

            switch (mode)
            {
                case HighlightSortMode.OldestFirst:
                    query = query.OrderBy(r => ParseDate(r.createdUtc));
                    break;
                case HighlightSortMode.TitleAZ:
                    query = query.OrderBy(r => r.title);
                    break;
                case HighlightSortMode.TitleZA:
                    query = query.OrderByDescending(r => r.title);
                    break;
                case HighlightSortMode.DurationShortest:
                    query = query.OrderBy(r => r.durationSeconds);
                    break;
                case HighlightSortMode.DurationLongest:
                    query = query.OrderByDescending(r => r.durationSeconds);
                    break;
                case HighlightSortMode.SportAZ:
                    query = query.OrderBy(r => r.sportType.ToString()).ThenBy(r => r.title);
                    break;
                // Any mode without its own case sorts by creation date, newest first.
                default:
                    query = query.OrderByDescending(r => ParseDate(r.createdUtc));
                    break;
            }

            return query.ToList();
        }

        /// <summary>
        /// Unparseable, empty or null dates become DateTime.MinValue, so those rows go last when
        /// sorting newest first and first when sorting oldest first.
        /// </summary>
        private static DateTime ParseDate(string utc)
        {
            if (DateTime.TryParse(utc, out DateTime value))
            {
                return value;
            }

            return DateTime.MinValue;
        }

        /// <summary>
        /// Destroys and recreates every card, updates the count and the empty state, then
        /// reselects. The old selection is found again by highlightId, or by id when highlightId is
        /// null; if it is gone the first row is selected, and with no rows the preview is cleared.
        /// Reselection goes through SelectRecord, so the preview is bound again on every rebuild.
        /// </summary>
        private void RebuildCards(List<HighlightRecord> results)
        {
            results = results ?? new List<HighlightRecord>();

            // Only a null highlightId falls back to id; an empty one stays empty, which skips the
            // lookup below and selects the first row instead.
            string previouslySelectedId = _selected == null ? null : (_selected.highlightId ?? _selected.id);

            ClearCards();

            if (cardPrefab == null || cardsContainer == null)
            {
                return;
            }

            foreach (HighlightRecord record in results)
            {
                if (record == null) continue;

                // Each card is parented under the container and handed OnCardSelected as its
                // callback.
                HighlightCardUI card = Instantiate(cardPrefab, cardsContainer);
                card.Bind(record, OnCardSelected);
                _spawnedCards.Add(card);
            }

            if (resultsCountText != null)
            {
                resultsCountText.text = $"{results.Count} highlight(s)";
            }

            if (emptyStateRoot != null)
            {
                emptyStateRoot.SetActive(results.Count == 0);
            }

            HighlightRecord selection = null;

            if (!string.IsNullOrWhiteSpace(previouslySelectedId))
            {
                selection = results.Find(r => string.Equals(
                    r.highlightId ?? r.id, previouslySelectedId, StringComparison.OrdinalIgnoreCase));
            }

            if (selection == null && results.Count > 0)
            {
                selection = results[0];
            }

            if (selection != null)
            {
                SelectRecord(selection);
                return;
            }

            _selected = null;
            if (previewPanel != null)
            {
                previewPanel.Clear();
            }
        }

        /// <summary>
        /// Converts a server record into a HighlightRecord. The server id fills id, highlightId and
        /// serverRegistryId alike, so merge keys, selection and delete all see one identity; a
        /// missing id is replaced by a new GUID on each mapping. The single player and team become
        /// players and teamA, match_id fills both matchId and matchTitle, and created_at fills both
        /// createdUtc and remoteSubmittedUtc. isRemoteRecord is set, so HasConfirmedRemoteIdentity
        /// is true for every mapped row.
        /// </summary>
        private static HighlightRecord MapApi(RemoteHighlightRecord dto)
        {
            List<string> players = new List<string>();

            if (!string.IsNullOrWhiteSpace(dto.player))
            {
                players.Add(dto.player);
            }

            string stableId = string.IsNullOrWhiteSpace(dto.highlight_id)
                ? Guid.NewGuid().ToString("N")
                : dto.highlight_id;

            return new HighlightRecord
            {
                id = stableId,
                highlightId = stableId,
                serverRegistryId = stableId,

                isRemoteRecord = true,
                isLocalRecord = false,

                sportType = ParseSport(dto.sport),
                eventType = dto.event_type ?? string.Empty,
                title = dto.title ?? "Highlight",
                description = string.Empty,

                matchId = dto.match_id ?? string.Empty,
                matchTitle = dto.match_id ?? string.Empty,
                competitionName = string.Empty,
                venueName = string.Empty,

                teamA = dto.team ?? string.Empty,
                teamB = string.Empty,
                players = players,
                tags = dto.tags ?? new List<string>(),

                clipStartSeconds = dto.start_seconds,
                clipEndSeconds = dto.end_seconds,
                durationSeconds = dto.duration_seconds,
                createdUtc = dto.created_at ?? string.Empty,

                sourceVideoId = dto.source_video_id ?? string.Empty,
                sourceVideoUrl = dto.source_watch_url ?? string.Empty,

                remoteThumbnailUrl = dto.remote_thumbnail_url ?? string.Empty,
                remoteSubmittedUtc = dto.created_at ?? string.Empty
            };
        }

        /// <summary>
        /// Case-insensitive substring test over title, event type, both teams, players, tags,
        /// source video id and description; a null record or blank query passes. The query is
        /// trimmed but the fields are not. Example: query " Goal " becomes "goal" and matches a tag
        /// "Late goal".
        /// </summary>
        private static bool PassesTextFilter(HighlightRecord record, string query)
        {
            if (record == null || string.IsNullOrWhiteSpace(query))
            {
                return true;
            }

            query = query.Trim().ToLowerInvariant();

            bool title = !string.IsNullOrWhiteSpace(record.title) && record.title.ToLowerInvariant().Contains(query);
            bool eventType = !string.IsNullOrWhiteSpace(record.eventType) && record.eventType.ToLowerInvariant().Contains(query);
            bool teamA = !string.IsNullOrWhiteSpace(record.teamA) && record.teamA.ToLowerInvariant().Contains(query);
            bool teamB = !string.IsNullOrWhiteSpace(record.teamB) && record.teamB.ToLowerInvariant().Contains(query);
            bool sourceVideo = !string.IsNullOrWhiteSpace(record.sourceVideoId) && record.sourceVideoId.ToLowerInvariant().Contains(query);
            bool description = !string.IsNullOrWhiteSpace(record.description) && record.description.ToLowerInvariant().Contains(query);

            bool players = false;
            if (record.players != null)
            {
                for (int i = 0; i < record.players.Count; i++)
                {
                    string p = record.players[i];
                    if (!string.IsNullOrWhiteSpace(p) && p.ToLowerInvariant().Contains(query))
                    {
                        players = true;
                        break;
                    }
                }
            }

            bool tags = false;
            if (record.tags != null)
            {
                for (int i = 0; i < record.tags.Count; i++)
                {
                    string t = record.tags[i];
                    if (!string.IsNullOrWhiteSpace(t) && t.ToLowerInvariant().Contains(query))
                    {
                        tags = true;
                        break;
                    }
                }
            }

            return title || eventType || teamA || teamB || players || tags || sourceVideo || description;
        }

        /// <summary>
        /// Matches enum names ignoring case; null, empty or unknown text gives SportType.Unknown.
        /// </summary>
        private static SportType ParseSport(string value)
        {
            if (Enum.TryParse(value, true, out SportType parsed))
            {
                return parsed;
            }
            return SportType.Unknown;
        }

        /// <summary>
        /// A card click selects and also starts playback, whereas reselection during RebuildCards
        /// only selects.
        /// </summary>
        private void OnCardSelected(HighlightRecord record)
        {
            SelectRecord(record);

            if (previewPanel != null)
            {
                previewPanel.PlaySelected();
            }
        }

        /// <summary>
        /// The preview is bound to the resolved record, which may be a copy hydrated from a local
        /// row, so it can play a local file while the card shows a remote row.
        /// </summary>
        private void SelectRecord(HighlightRecord record)
        {
            HighlightRecord resolved = ResolvePreferredLocalRecord(record);
            _selected = resolved ?? record;

            UpdateCardSelectionVisuals();

            if (previewPanel != null)
            {
                previewPanel.Bind(_selected, OnFavoriteClicked, OnDeleteClicked, OnPreviewRecordChanged);
            }
        }

        /// <summary>
        /// Returns the record unchanged when it is a local one with a clip file on disk or when no
        /// local match exists; otherwise it returns a merged copy. A remote row whose clip came
        /// from the merge still takes the local ids.
        /// </summary>
        private HighlightRecord ResolvePreferredLocalRecord(HighlightRecord record)
        {
            if (record == null)
            {
                return null;
            }

            if (HasUsableLocalClip(record) && !record.isRemoteRecord)
            {
                return record;
            }

            HighlightRecord localMatch = FindMatchingLocalRecord(record);
            if (localMatch == null)
            {
                return record;
            }

            // Working on a copy keeps the row held in the result lists and behind the card
            // unchanged by selection.
            HighlightRecord merged = CloneForSelection(record);
            if (merged == null)
            {
                return localMatch;
            }

            MergeLocalVisualsIntoRemote(merged, localMatch);

            // Local ids replace the remote ones when present, so a delete started from the preview
            // finds the local index entry by id; match id, match title and event type go the other
            // way and only fill blanks.
            merged.id = string.IsNullOrWhiteSpace(localMatch.id) ? merged.id : localMatch.id;
            merged.highlightId = string.IsNullOrWhiteSpace(localMatch.highlightId) ? merged.highlightId : localMatch.highlightId;
            merged.serverRegistryId = string.IsNullOrWhiteSpace(localMatch.serverRegistryId) ? merged.serverRegistryId : localMatch.serverRegistryId;
            merged.matchId = string.IsNullOrWhiteSpace(merged.matchId) ? localMatch.matchId : merged.matchId;
            merged.matchTitle = string.IsNullOrWhiteSpace(merged.matchTitle) ? localMatch.matchTitle : merged.matchTitle;
            merged.eventType = string.IsNullOrWhiteSpace(merged.eventType) ? localMatch.eventType : merged.eventType;

            return merged;
        }

        /// <summary>
        /// Scans local rows that have a file on disk, in list order, and returns the first that
        /// matches by highlightId, by id, or by clip times within 0.2 seconds at both ends together
        /// with any one of match id, title or source video id. All rules are tried on one row
        /// before moving on. Times are rounded to one decimal first: a start of 10.04 becomes 10.0
        /// and matches a local 10.12 (10.1) but not 10.36 (10.4).
        /// </summary>
        private HighlightRecord FindMatchingLocalRecord(HighlightRecord record)
        {
            if (record == null || _localResults == null || _localResults.Count == 0)
            {
                return null;
            }

            string normalizedTitle = NormalizeText(record.title);
            string normalizedMatchId = NormalizeText(record.matchId);
            string normalizedSourceVideoId = NormalizeText(record.sourceVideoId);

            double roundedStart = Math.Round(record.clipStartSeconds, 1);
            double roundedEnd = Math.Round(record.clipEndSeconds, 1);

            for (int i = 0; i < _localResults.Count; i++)
            {
                HighlightRecord local = _localResults[i];
                if (local == null || !HasUsableLocalClip(local))
                {
                    continue;
                }

                if (!string.IsNullOrWhiteSpace(record.highlightId) &&
                    string.Equals(record.highlightId, local.highlightId, StringComparison.OrdinalIgnoreCase))
                {
                    return local;
                }

                if (!string.IsNullOrWhiteSpace(record.id) &&
                    string.Equals(record.id, local.id, StringComparison.OrdinalIgnoreCase))
                {
                    return local;
                }

                bool matchIdMatches = !string.IsNullOrWhiteSpace(normalizedMatchId) &&
                                      string.Equals(normalizedMatchId, NormalizeText(local.matchId), StringComparison.OrdinalIgnoreCase);

                bool titleMatches = !string.IsNullOrWhiteSpace(normalizedTitle) &&
                                    string.Equals(normalizedTitle, NormalizeText(local.title), StringComparison.OrdinalIgnoreCase);

                bool sourceVideoMatches = !string.IsNullOrWhiteSpace(normalizedSourceVideoId) &&
                                          string.Equals(normalizedSourceVideoId, NormalizeText(local.sourceVideoId), StringComparison.OrdinalIgnoreCase);

                bool timeMatches =
                    Math.Abs(roundedStart - Math.Round(local.clipStartSeconds, 1)) <= 0.2 &&
                    Math.Abs(roundedEnd - Math.Round(local.clipEndSeconds, 1)) <= 0.2;

                if ((matchIdMatches && timeMatches) || (titleMatches && timeMatches) || (sourceVideoMatches && timeMatches))
                {
                    return local;
                }
            }

            return null;
        }

        /// <summary>
        /// Checks the file system on each call, so a row whose file was removed after indexing
        /// counts as having no clip.
        /// </summary>
        private static bool HasUsableLocalClip(HighlightRecord record)
        {
            return record != null &&
                   !string.IsNullOrWhiteSpace(record.videoFilePath) &&
                   System.IO.File.Exists(record.videoFilePath);
        }

        /// <summary>
        /// Field-by-field copy with fresh player and tag lists, so hydrating the copy leaves the
        /// source untouched; a field added to HighlightRecord is not carried over unless it is
        /// listed here.
        /// </summary>
        private static HighlightRecord CloneForSelection(HighlightRecord source)
        {
            if (source == null)
            {
                return null;
            }

            return new HighlightRecord
            {
                id = source.id,
                highlightId = source.highlightId,

                sportType = source.sportType,
                eventType = source.eventType,
                title = source.title,
                description = source.description,

                matchId = source.matchId,
                matchTitle = source.matchTitle,
                competitionName = source.competitionName,
                venueName = source.venueName,

                teamA = source.teamA,
                teamB = source.teamB,
                players = source.players != null ? new List<string>(source.players) : new List<string>(),
                tags = source.tags != null ? new List<string>(source.tags) : new List<string>(),

                sourceSceneName = source.sourceSceneName,
                sourceModuleName = source.sourceModuleName,

                videoFilePath = source.videoFilePath,
                thumbnailFilePath = source.thumbnailFilePath,

                clipStartSeconds = source.clipStartSeconds,
                clipEndSeconds = source.clipEndSeconds,
                durationSeconds = source.durationSeconds,
                createdUtc = source.createdUtc,

                isFavorite = source.isFavorite,

                uploadedToYouTube = source.uploadedToYouTube,
                youtubeVideoId = source.youtubeVideoId,
                youtubeVideoUrl = source.youtubeVideoUrl,
                youtubeChannelId = source.youtubeChannelId,
                youtubeChannelTitle = source.youtubeChannelTitle,
                youtubePrivacyStatus = source.youtubePrivacyStatus,

                uploadedByUserId = source.uploadedByUserId,
                uploadedByDisplayName = source.uploadedByDisplayName,
                uploadedUtc = source.uploadedUtc,

                serverRegistryId = source.serverRegistryId,
                isRemoteRecord = source.isRemoteRecord,
                isLocalRecord = source.isLocalRecord,

                featureRequestedOnPriveNor = source.featureRequestedOnPriveNor,
                featureRequestedUtc = source.featureRequestedUtc,
                featureRequestStatus = source.featureRequestStatus,

                uploadStatus = source.uploadStatus,
                uploadError = source.uploadError,

                sourceVideoId = source.sourceVideoId,
                sourceVideoUrl = source.sourceVideoUrl,

                remoteJobId = source.remoteJobId,
                remoteProcessingStatus = source.remoteProcessingStatus,
                remoteClipUrl = source.remoteClipUrl,
                remoteThumbnailUrl = source.remoteThumbnailUrl,
                remoteError = source.remoteError,
                remoteSubmittedUtc = source.remoteSubmittedUtc,
                remoteCompletedUtc = source.remoteCompletedUtc
            };
        }

        private static string NormalizeText(string value)
        {
            // Blank or null becomes empty; otherwise the text is trimmed and lowercased before the
            // case-insensitive comparisons.
            return string.IsNullOrWhiteSpace(value) ? string.Empty : value.Trim().ToLowerInvariant();
        }

        private void OnPreviewRecordChanged()
        {
            // Full reload after the preview reports a change, so filter options also reflect the
            // edited record.
            RefreshAll();
        }

        private void OnFavoriteClicked(HighlightRecord record)
        {
            // Intentionally disabled.
        }

        /// <summary>
        /// Chooses between the hybrid coroutine and a local-only delete. A row with no remote role,
        /// no YouTube video and no local index entry is left as it is.
        /// </summary>
        private void OnDeleteClicked(HighlightRecord record)
        {
            if (record == null)
            {
                return;
            }

            // A remote row may have NO local copy. The server row must still be
            // deleted, so do NOT require a matching local index entry.
            bool hasRemoteIdentity = HasConfirmedRemoteIdentity(record);
            // Decided up front and passed on as deleteLocalAfterRemote, so the local row is
            // removed only if the index held it when the delete began.
            bool localExists = !string.IsNullOrWhiteSpace(record.id) && _library.ContainsId(record.id, false);

            Debug.Log("[HighlightsBrowserController] DELETE DEBUG => mode=" + browserMode +
                      ", highlightId=" + (record.highlightId ?? "<null>") +
                      ", id=" + (record.id ?? "<null>") +
                      ", serverRegistryId=" + (record.serverRegistryId ?? "<null>") +
                      ", localExists=" + localExists +
                      ", isRemoteRecord=" + record.isRemoteRecord +
                      ", isLocalRecord=" + record.isLocalRecord +
                      ", sourceVideoId=" + (record.sourceVideoId ?? "<null>") +
                      ", matchId=" + (record.matchId ?? "<null>"));

            bool deleteRemote = ShouldDeleteRemote(record, hasRemoteIdentity);
            // The YouTube step ignores the mode and preferRemoteServer, so an uploaded video is
            // deleted even in LocalOnly with server use off.
            bool deleteYouTube = HasUploadedYouTubeVideo(record);

            // Remote-capable record OR an uploaded YouTube video -> hybrid delete.
            if (deleteRemote || deleteYouTube)
            {
                StartCoroutine(DeleteHybrid(record, localExists, deleteRemote, deleteYouTube));
                return;
            }

            // Pure legacy local-only behaviour (local delete only, no server calls).
            if (localExists)
            {
                _library.Delete(record.id, true, true);
                RefreshAll();
            }
        }

        /// <summary>
        /// A server delete needs remote use on, a client and a remote identity; given those, every
        /// mode except LocalOnly deletes remotely, and LocalOnly does so only for rows mapped from
        /// the server.
        /// </summary>
        private bool ShouldDeleteRemote(HighlightRecord record, bool hasRemoteIdentity)
        {
            if (!preferRemoteServer || apiClient == null || !hasRemoteIdentity)
            {
                return false;
            }

            // Source of truth is the server in these modes.
            if (browserMode == HighlightBrowserMode.RemoteOnly ||
                browserMode == HighlightBrowserMode.HybridMerged ||
                browserMode == HighlightBrowserMode.HybridPreferRemote)
            {
                return true;
            }

            // LocalOnly, but the record itself carries remote metadata.
            return record.isRemoteRecord;
        }

        /// <summary>
        /// Any one marker counts: the remote flag, a server id, remote timestamps or URLs, or an
        /// upload status of "Uploaded" in any case. Local rows that carry a serverRegistryId
        /// therefore qualify as well.
        /// </summary>
        private static bool HasConfirmedRemoteIdentity(HighlightRecord record)
        {
            if (record == null)
            {
                return false;
            }

            return record.isRemoteRecord
                || !string.IsNullOrWhiteSpace(record.serverRegistryId)
                || !string.IsNullOrWhiteSpace(record.remoteSubmittedUtc)
                || !string.IsNullOrWhiteSpace(record.remoteCompletedUtc)
                || !string.IsNullOrWhiteSpace(record.remoteClipUrl)
                || !string.IsNullOrWhiteSpace(record.remoteThumbnailUrl)
                || string.Equals(record.uploadStatus, "Uploaded", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Runs the steps in order: YouTube video, server row, local row, then a full refresh. A
        /// not-found on either remote step counts as done; any other failure ends the coroutine
        /// before the later steps, leaving the local row and the list unchanged.
        /// </summary>
        private IEnumerator DeleteHybrid(
            HighlightRecord record,
            bool deleteLocalAfterRemote,
            bool deleteRemote,
            bool deleteYouTube)
        {
            if (deleteYouTube)
            {
                if (youTubeApi == null)
                {
                    youTubeApi = YouTubeApiRuntime.ResolveOrCreate();
                }

                if (youTubeApi == null)
                {
                    Debug.LogError("[HighlightsBrowserController] Failed to resolve YouTube API for video delete.");
                    yield break;
                }

                // The task is polled once per frame, so the coroutine waits without blocking the
                // main thread; no token is passed, so this code never cancels it.
                Task<bool> deleteVideoTask = youTubeApi.DeleteVideoAsync(record.youtubeVideoId, CancellationToken.None);

                while (!deleteVideoTask.IsCompleted)
                {
                    yield return null;
                }

                if (deleteVideoTask.IsCanceled)
                {
                    Debug.LogError("[HighlightsBrowserController] YouTube delete was cancelled.");
                    yield break;
                }

                if (deleteVideoTask.IsFaulted)
                {
                    // GetBaseException unwraps the task's aggregate exception so the not-found
                    // check reads the underlying message.
                    string ytError = deleteVideoTask.Exception?.GetBaseException()?.Message ?? "Unknown YouTube delete error.";

                    // The video may already be gone. Treat not-found as success so
                    // the server + local copies still get deleted.
                    if (IsNotFoundError(ytError))
                    {
                        Debug.LogWarning("[HighlightsBrowserController] Uploaded YouTube video was already missing; continuing local/remote delete.");
                    }
                    else
                    {
                        Debug.LogError("[HighlightsBrowserController] Failed to delete uploaded YouTube video: " + ytError);
                        yield break;
                    }
                }
            }

            // YouTube-only path: no server call is made, the local row goes if it existed, and the
            // list reloads.
            if (!deleteRemote)
            {
                if (deleteLocalAfterRemote && !string.IsNullOrWhiteSpace(record.id))
                {
                    _library.Delete(record.id, true, true);
                }

                RefreshAll();
                yield break;
            }

            bool finished = false;
            string error = null;

            // Yielding the returned enumerator makes Unity run the request as a nested coroutine
            // and resume here once it ends; the callbacks set the flags read below.
            yield return apiClient.DeleteHighlight(
                record,
                _ =>
                {
                    finished = true;
                },
                err =>
                {
                    error = err;
                    finished = true;
                });

            // If neither callback ran, the server outcome is unknown, so the local row is kept and
            // no refresh happens.
            if (!finished)
            {
                yield break;
            }

            if (!string.IsNullOrWhiteSpace(error))
            {
                // Server row already gone (404) is success-equivalent: still clear local.
                if (IsNotFoundError(error))
                {
                    Debug.LogWarning("[HighlightsBrowserController] Remote highlight was already missing; deleting local copy.");
                }
                else
                {
                    Debug.LogError("[HighlightsBrowserController] Failed to delete remote highlight: " + error);
                    yield break;
                }
            }

            // Reached only after the server delete succeeded or reported not-found.
            if (deleteLocalAfterRemote && !string.IsNullOrWhiteSpace(record.id))
            {
                _library.Delete(record.id, true, true);
            }

            RefreshAll();
        }

        private static bool HasUploadedYouTubeVideo(HighlightRecord record)
        {
            if (record == null)
            {
                return false;
            }

            // Either the flag or a video id counts; the id is what DeleteVideoAsync receives.
            return record.uploadedToYouTube || !string.IsNullOrWhiteSpace(record.youtubeVideoId);
        }

        private static bool IsNotFoundError(string error)
        {
            if (string.IsNullOrWhiteSpace(error))
            {
                return false;
            }

            // Loose text match on "404" or "not found" in any case, shared by the YouTube and
            // server error paths.
            return error.IndexOf("404", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   error.IndexOf("not found", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private void UpdateCardSelectionVisuals()
        {
            foreach (HighlightCardUI card in _spawnedCards)
            {
                if (card == null) continue;

                // Compares highlightId, or id when that is null, ignoring case, because _selected
                // may be a copy rather than the card's own record object.
                bool selected =
                    _selected != null &&
                    card.Record != null &&
                    string.Equals(
                        card.Record.highlightId ?? card.Record.id,
                        _selected.highlightId ?? _selected.id,
                        StringComparison.OrdinalIgnoreCase);

                card.SetSelected(selected);
            }
        }

        /// <summary>
        /// Unity removes destroyed objects at the end of the frame, but the list is emptied at once
        /// so new cards never mix with old ones.
        /// </summary>
        private void ClearCards()
        {
            for (int i = 0; i < _spawnedCards.Count; i++)
            {
                if (_spawnedCards[i] != null) Destroy(_spawnedCards[i].gameObject);
            }

            _spawnedCards.Clear();
        }

        private void PopulateSortDropdown()
        {
            if (sortDropdown == null)
            {
                return;
            }

            // Options already set in the editor are kept; the built-in list is used only for an
            // empty dropdown.
            if (sortDropdown.options.Count > 0)
            {
                return;
            }

            // This order must follow HighlightSortMode's values, because OnSortChanged casts the
            // selected index to that enum.
            sortDropdown.options = new List<TMP_Dropdown.OptionData>
            {
                new TMP_Dropdown.OptionData("Newest"),
                new TMP_Dropdown.OptionData("Oldest"),
                new TMP_Dropdown.OptionData("Title A-Z"),
                new TMP_Dropdown.OptionData("Title Z-A"),
                new TMP_Dropdown.OptionData("Shortest"),
                new TMP_Dropdown.OptionData("Longest"),
                new TMP_Dropdown.OptionData("Sport A-Z")
            };
        }
    }
}
