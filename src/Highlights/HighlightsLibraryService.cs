using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace JalriTor.Highlights
{
    /// <summary>
    /// Holds one in-memory index plus an id-to-file map. Each public read or write usually reloads
    /// from disk first, so changes made elsewhere are seen, but unsaved in-memory state is
    /// discarded.
    /// </summary>
    public class HighlightsLibraryService
    {
        /// <summary>
        /// Empty in aggregate mode. Otherwise the single file that is loaded and saved as a whole.
        /// </summary>
        private readonly string _indexFilePath;
        /// <summary>
        /// Set once in the constructor, it picks between the merge-all-folders path and the
        /// single-file path in LoadIndex, SaveIndex and GetDefaultWritableIndexPath.
        /// </summary>
        private readonly bool _aggregateMode;
        /// <summary>
        /// Null only before the first load. After LoadIndex or EnsureLoaded it and its records list
        /// are non-null.
        /// </summary>
        private HighlightIndex _index;

        public string IndexFilePath => _indexFilePath;
        /// <summary>
        /// Returns the live list, not clones, and does not reload. A later LoadIndex replaces
        /// _index, so a list obtained earlier stops reflecting the service.
        /// </summary>
        public IReadOnlyList<HighlightRecord> AllRecords
        {
            get
            {
                EnsureLoaded();
                return _index.records;
            }
        }

        /// <summary>
        /// A null path selects aggregate mode.
        /// </summary>
        public HighlightsLibraryService()
            : this(null)
        {
        }

        /// <summary>
        /// Maps record id to the index file it belongs to, ignoring case. SaveIndex uses it to
        /// route each record back to its file and to know which files to rewrite. It is cleared on
        /// every load.
        /// </summary>
        private readonly Dictionary<string, string> _recordSourceIndexPaths = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);


        // Pass "" for aggregate mode: merge all Match_ folders into one runtime list.
        public HighlightsLibraryService(string indexFilePath)
        {
            // Null, empty and whitespace-only paths all mean aggregate mode, and the stored path
            // becomes empty.
            _aggregateMode = string.IsNullOrWhiteSpace(indexFilePath);
            _indexFilePath = _aggregateMode ? string.Empty : indexFilePath;

            // Creates the folder up front so the first save of a fresh library has somewhere to
            // write.
            if (!_aggregateMode && !string.IsNullOrWhiteSpace(_indexFilePath))
                EnsureParentFolderExists(_indexFilePath);

            // Loading in the constructor means _index is ready before any member is used.
            LoadIndex();
        }

        /// <summary>
        /// Rebuilds _index from disk and refills the id-to-file map. In aggregate mode records are
        /// cloned from each file and merged. In single-file mode the loaded records are fixed up in
        /// place.
        /// </summary>
        public void LoadIndex()
        {
            // Clearing first drops entries for records that no longer exist on disk.
            _recordSourceIndexPaths.Clear();

            if (_aggregateMode)
            {
                _index = new HighlightIndex();
                NormalizeIndex();

                // Files are read one at a time. Each record's id is mapped to the file it came
                // from.
                foreach (string path in GetAllCandidateIndexPaths())
                {
                    var loaded = HighlightsJsonUtility.LoadFromFile<HighlightIndex>(path);
                    // Missing, unreadable or empty files add no records and no map entries, so
                    // SaveIndex will not rewrite them unless told their path.
                    if (loaded == null || loaded.records == null || loaded.records.Count == 0)
                        continue;

                    foreach (var r in loaded.records)
                    {
                        if (r == null)
                            continue;

                        var c = CloneRecord(r);
                        // A blank id gets a new 32-hex-digit GUID. It lives only in memory until a
                        // save writes it, so reloading before that gives the record a different
                        // id.
                        if (string.IsNullOrWhiteSpace(c.id))
                            c.id = Guid.NewGuid().ToString("N");

                        c.isLocalRecord = true;
                        // A record known only by its server registry id takes that as its
                        // highlight id.
                        if (string.IsNullOrWhiteSpace(c.highlightId) && !string.IsNullOrWhiteSpace(c.serverRegistryId))
                            c.highlightId = c.serverRegistryId;

                        _index.records.Add(c);
                        // If two files hold the same id, both records stay in the list but the map
                        // keeps the later file, so a save writes both to that one file.
                        _recordSourceIndexPaths[c.id] = path;
                    }
                }

                // Newest first. Dates that fail to parse count as DateTime.MinValue and sort last.
                _index.records = _index.records
                    .OrderByDescending(r => ParseDate(r.createdUtc))
                    .ToList();
            }
            else
            {
                // A null result from the loader is replaced by an empty index in the next call.
                _index = HighlightsJsonUtility.LoadFromFile<HighlightIndex>(_indexFilePath);
                NormalizeIndex();

                foreach (var r in _index.records)
                {
                    // Null entries are skipped here but stay in the list.
                    if (r == null)
                        continue;

                    if (string.IsNullOrWhiteSpace(r.id))
                        r.id = Guid.NewGuid().ToString("N");

                    r.isLocalRecord = true;
                    if (string.IsNullOrWhiteSpace(r.highlightId) && !string.IsNullOrWhiteSpace(r.serverRegistryId))
                        r.highlightId = r.serverRegistryId;

                    // Every record in single-file mode maps to the one index path.
                    _recordSourceIndexPaths[r.id] = _indexFilePath;
                }
            }

            // Guarantees _index and its records are non-null on every path out of the method.
            NormalizeIndex();
        }


        /// <summary>
        /// Writes the in-memory list back to disk. It returns true if at least one file was
        /// written. In aggregate mode it returns false when there was nothing to write or every
        /// write failed.
        /// </summary>
        public bool SaveIndex(IEnumerable<string> additionalKnownPaths = null)
        {
            EnsureLoaded();

            if (_aggregateMode)
            {
                bool ok = false;

                // Records are grouped by their target file. Records whose path resolves to empty,
                // meaning no map entry and no /Highlights/ folder in their media paths, are left
                // out of every file.
                var grouped = _index.records
                    .GroupBy(r => GetIndexPathForRecord(r))
                    .Where(g => !string.IsNullOrWhiteSpace(g.Key))
                    .ToDictionary(
                        g => g.Key,
                        g => g.Select(CloneRecord).ToList(),
                        StringComparer.OrdinalIgnoreCase);

                var pathsToWrite = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                // Every file records were loaded from is rewritten even if no record points to it
                // any more. That is how a file is emptied.
                foreach (string p in _recordSourceIndexPaths.Values)
                {
                    if (!string.IsNullOrWhiteSpace(p))
                        pathsToWrite.Add(p);
                }

                foreach (string p in grouped.Keys)
                    pathsToWrite.Add(p);

                // Lets a caller add a file that no longer has any map entry, as Delete does for
                // the file of the record it removed.
                if (additionalKnownPaths != null)
                {
                    foreach (string p in additionalKnownPaths)
                    {
                        if (!string.IsNullOrWhiteSpace(p))
                            pathsToWrite.Add(p);
                    }
                }

                foreach (string path in pathsToWrite)
                {
                    EnsureParentFolderExists(path);

                    // A path with no remaining records is written with an empty list, clearing
                    // that file.
                    var tempIndex = new HighlightIndex
                    {
                        records = grouped.TryGetValue(path, out var list)
                            ? list
                            : new List<HighlightRecord>()
                    };

                    if (HighlightsJsonUtility.SaveToFile(path, tempIndex, true))
                        ok = true;
                }

                return ok;
            }

            // Single-file mode writes the whole index to its one path.
            EnsureParentFolderExists(_indexFilePath);
            return HighlightsJsonUtility.SaveToFile(_indexFilePath, _index, true);
        }

        /// <summary>
        /// Returns a copy, or null when no record has that id. The match is exact and
        /// case-sensitive, unlike ContainsId.
        /// </summary>
        public HighlightRecord GetById(string recordId, bool reload = true)
        {
            if (reload)
                LoadIndex();
            else
                EnsureLoaded();

            var found = _index.records.FirstOrDefault(r => r.id == recordId);
            if (found == null)
                return null;

            return CloneRecord(found);
        }

        /// <summary>
        /// Returns copies, so callers can change them without touching the stored list.
        /// </summary>
        public List<HighlightRecord> GetAll(bool reload = true)
        {
            if (reload)
                LoadIndex();
            else
                EnsureLoaded();

            return _index.records.Select(CloneRecord).ToList();
        }

        /// <summary>
        /// Inserts or replaces by id and then saves. A null record does nothing. With
        /// reloadBeforeWrite left true, any unsaved in-memory changes are thrown away before the
        /// write.
        /// </summary>
        public void AddOrUpdate(HighlightRecord record, bool reloadBeforeWrite = true)
        {
            if (record == null)
                return;

            if (reloadBeforeWrite)
                LoadIndex();
            else
                EnsureLoaded();

            // Storing a copy keeps the caller's object out of the list. A GUID generated below is
            // not written back to the caller's record.
            var clone = CloneRecord(record);

            if (string.IsNullOrWhiteSpace(clone.id))
                clone.id = Guid.NewGuid().ToString("N");

            clone.isLocalRecord = true;

            // The id match is case-sensitive. A new record goes to the end of the list and is
            // placed by date only on the next aggregate load.
            int idx = _index.records.FindIndex(r => r.id == clone.id);
            if (idx >= 0)
                _index.records[idx] = clone;
            else
                _index.records.Add(clone);

            // In aggregate mode a record with no known file and no /Highlights/ folder in its
            // media paths gets no map entry, and SaveIndex then writes it nowhere.
            string targetPath = GetIndexPathForRecord(clone);
            if (!string.IsNullOrWhiteSpace(targetPath))
                _recordSourceIndexPaths[clone.id] = targetPath;

            // The save result is not returned to the caller.
            SaveIndex();
        }

        /// <summary>
        /// A null clip does nothing. Otherwise the clip is converted to a record and passed to
        /// AddOrUpdate.
        /// </summary>
        public void AddClip(HighlightClip clip, bool reloadBeforeWrite = true)
        {
            if (clip == null)
                return;

            AddOrUpdate(ConvertClipToRecord(clip), reloadBeforeWrite);
        }

        public void AddClip(HighlightRecord record, bool reloadBeforeWrite = true)
        {
            AddOrUpdate(record, reloadBeforeWrite);
        }

        /// <summary>
        /// Returns true only when a record with that exact id was found and removed. A blank id
        /// returns false without loading.
        /// </summary>
        public bool Delete(string recordId, bool deleteFiles = false, bool reloadBeforeWrite = true)
        {
            if (string.IsNullOrWhiteSpace(recordId))
                return false;

            if (reloadBeforeWrite)
                LoadIndex();
            else
                EnsureLoaded();

            var found = _index.records.FirstOrDefault(r => r.id == recordId);
            if (found == null)
                return false;

            if (deleteFiles)
            {
                // Media files are deleted before the index entry is removed. Delete failures are
                // only logged, so the record is still removed.
                TryDeleteFile(found.videoFilePath);
                TryDeleteFile(found.thumbnailFilePath);
            }

            bool removed = _index.records.Remove(found);

            if (removed)
            {
                string foundPath;
                // The file path is read before the map entry is removed. It is then passed to
                // SaveIndex so that file is rewritten even when this was its last record.
                _recordSourceIndexPaths.TryGetValue(recordId, out foundPath);
                _recordSourceIndexPaths.Remove(recordId);
                SaveIndex(string.IsNullOrWhiteSpace(foundPath) ? null : new[] { foundPath });
            }

            return removed;
        }

        /// <summary>
        /// A null filter returns every record unsorted, in load order. With a filter, records are
        /// narrowed by the panel criteria, then the text query, then sorted by the filter's sort
        /// mode.
        /// </summary>
        public List<HighlightRecord> GetFiltered(HighlightFilterState filter, bool reload = true)
        {
            if (reload)
                LoadIndex();
            else
                EnsureLoaded();

            IEnumerable<HighlightRecord> query = _index.records;

            if (filter != null)
            {
                query = query.Where(r => PassesPanelFilters(r, filter));

                // The text query is a case-insensitive substring match on any of these fields or
                // on any tag. For example "ind" matches a competitionName of "India Cup".
                if (!string.IsNullOrWhiteSpace(filter.textQuery))
                {
                    query = query.Where(r =>
                        SafeContains(r.title, filter.textQuery) ||
                        SafeContains(r.description, filter.textQuery) ||
                        SafeContains(r.matchTitle, filter.textQuery) ||
                        SafeContains(r.competitionName, filter.textQuery) ||
                        SafeContains(r.youtubeChannelTitle, filter.textQuery) ||
                        SafeContains(r.uploadedByDisplayName, filter.textQuery) ||
                        SafeContains(r.sourceVideoId, filter.textQuery) ||
                        (r.tags != null && r.tags.Any(t => SafeContains(t, filter.textQuery))));
                }

                query = ApplySort(query, filter.sortMode);
            }

            return query.Select(CloneRecord).ToList();
        }

        /// <summary>
        /// The filter panel's criteria, which the browser also applies to server rows: sport and
        /// event type (ignoring case) match exactly, competition, team and player as substrings;
        /// a blank criterion passes every record.
        /// </summary>
        internal static bool PassesPanelFilters(HighlightRecord r, HighlightFilterState filter)
        {
            // Each clause passes when its criterion is blank. Unknown sport, a blank string or a
            // false favoritesOnly all pass. A player query rejects records whose players list is
            // null.
            return (filter.sportType == SportType.Unknown || r.sportType == filter.sportType)
                   && (string.IsNullOrWhiteSpace(filter.eventType) || string.Equals(r.eventType, filter.eventType, StringComparison.OrdinalIgnoreCase))
                   && (string.IsNullOrWhiteSpace(filter.competitionName) || SafeContains(r.competitionName, filter.competitionName))
                   && (string.IsNullOrWhiteSpace(filter.teamQuery) || SafeContains(r.teamA, filter.teamQuery) || SafeContains(r.teamB, filter.teamQuery))
                   && (string.IsNullOrWhiteSpace(filter.playerQuery) || (r.players != null && r.players.Any(p => SafeContains(p, filter.playerQuery))))
                   && (!filter.favoritesOnly || r.isFavorite);
        }

        /// <summary>
        /// Returns the distinct non-blank event types, optionally only for one sport. Duplicates
        /// differing only in case keep the first spelling seen. The result is sorted with the
        /// default string comparer.
        /// </summary>
        public List<string> GetDistinctEventTypes(SportType sportFilter = SportType.Unknown, bool reload = true)
        {
            if (reload)
                LoadIndex();
            else
                EnsureLoaded();

            IEnumerable<HighlightRecord> query = _index.records;

            if (sportFilter != SportType.Unknown)
                query = query.Where(r => r.sportType == sportFilter);

            return query
                .Select(r => r.eventType)
                .Where(s => !string.IsNullOrWhiteSpace(s))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(s => s)
                .ToList();
        }

        /// <summary>
        /// Returns the distinct non-blank competition names. Case duplicates collapse as in
        /// GetDistinctEventTypes.
        /// </summary>
        public List<string> GetDistinctCompetitions(bool reload = true)
        {
            if (reload)
                LoadIndex();
            else
                EnsureLoaded();

            return _index.records
                .Select(r => r.competitionName)
                .Where(s => !string.IsNullOrWhiteSpace(s))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(s => s)
                .ToList();
        }

        /// <summary>
        /// Unlike the other readers, it does not reload by default. It compares ids ignoring case,
        /// so "ABC" finds a record with id "abc" that GetById would not.
        /// </summary>
        public bool ContainsId(string recordId, bool reload = false)
        {
            if (string.IsNullOrWhiteSpace(recordId))
                return false;

            if (reload)
                LoadIndex();
            else
                EnsureLoaded();

            return _index.records.Any(r => string.Equals(r.id, recordId, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Loads on first use. Afterwards it only makes sure the index and its list are non-null,
        /// without reading disk.
        /// </summary>
        private void EnsureLoaded()
        {
            if (_index == null)
                LoadIndex();
            else
                NormalizeIndex();
        }

        /// <summary>
        /// Replaces a null index or null records list with empty ones so later code can enumerate
        /// without checks.
        /// </summary>
        private void NormalizeIndex()
        {
            if (_index == null)
                _index = new HighlightIndex();

            if (_index.records == null)
                _index.records = new List<HighlightRecord>();
        }


        private IEnumerable<string> GetAllCandidateIndexPaths()
        {
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            string matchesRoot = HighlightsPathUtility.MatchesFolder;

            if (!Directory.Exists(matchesRoot))
                yield break;

            string[] matchFolders = Directory.GetDirectories(matchesRoot, "Match_*", SearchOption.TopDirectoryOnly);

            foreach (string matchFolder in matchFolders)
            {
                // Only this fixed layout is searched, so an index file placed elsewhere in a match
                // folder is ignored.
                string indexPath = Path.Combine(matchFolder, "Highlights", "index.json");

                if (File.Exists(indexPath) && seen.Add(indexPath))
                    yield return indexPath;
            }
        }

        /// <summary>
        /// Picks the file a record is saved to. The order is the file it was loaded from, then a
        /// path inferred from its video or thumbnail path, then the default path, which is empty in
        /// aggregate mode.
        /// </summary>
        private string GetIndexPathForRecord(HighlightRecord record)
        {
            if (record == null)
                return GetDefaultWritableIndexPath();

            string known;
            if (!string.IsNullOrWhiteSpace(record.id) &&
                _recordSourceIndexPaths.TryGetValue(record.id, out known) &&
                !string.IsNullOrWhiteSpace(known))
                return known;

            string fromPath = InferIndexPathFromRecordPaths(record);
            if (!string.IsNullOrWhiteSpace(fromPath))
                return fromPath;

            return GetDefaultWritableIndexPath();
        }

        /// <summary>
        /// Finds the last "/Highlights/" folder in the video path, or failing that the thumbnail
        /// path, and puts index.json there. Slashes are normalised first. For example
        /// "D:\x\Match_3\Highlights\clips\a.mp4" gives "D:\x\Match_3\Highlights\index.json" on
        /// Windows.
        /// </summary>
        private static string InferIndexPathFromRecordPaths(HighlightRecord record)
        {
            foreach (string p in new[] { record.videoFilePath, record.thumbnailFilePath })
            {
                if (string.IsNullOrWhiteSpace(p))
                    continue;

                try
                {
                    string normalized = p.Replace('\\', '/');
                    int idx = normalized.LastIndexOf("/Highlights/", StringComparison.OrdinalIgnoreCase);
                    if (idx >= 0)
                    {
                        // Keeps everything up to and including "/Highlights" and drops the
                        // trailing slash and the rest. A relative path starting with "Highlights/"
                        // has no leading slash and does not match.
                        string root = normalized.Substring(0, idx + "/Highlights".Length);
                        return Path.Combine(root.Replace('/', Path.DirectorySeparatorChar), "index.json");
                    }
                }
                catch
                {
                }
            }

            return null;
        }

        /// <summary>
        /// Only single-file mode has a fallback target. In aggregate mode an empty string tells
        /// SaveIndex not to write the record.
        /// </summary>
        private string GetDefaultWritableIndexPath()
        {
            if (!_aggregateMode && !string.IsNullOrWhiteSpace(_indexFilePath))
                return _indexFilePath;

            return string.Empty;
        }


        /// <summary>
        /// Sort modes not listed here fall back to newest first. Title and sport sorts use the
        /// default string comparer, and null titles come first in ascending order.
        /// </summary>
        private static IEnumerable<HighlightRecord> ApplySort(IEnumerable<HighlightRecord> query, HighlightSortMode mode)
        {
            switch (mode)
            {
                case HighlightSortMode.OldestFirst:
                    return query.OrderBy(r => ParseDate(r.createdUtc));

                case HighlightSortMode.TitleAZ:
                    return query.OrderBy(r => r.title);

                case HighlightSortMode.TitleZA:
                    return query.OrderByDescending(r => r.title);

                case HighlightSortMode.DurationShortest:
                    return query.OrderBy(r => r.durationSeconds);

                case HighlightSortMode.DurationLongest:
                    return query.OrderByDescending(r => r.durationSeconds);

                case HighlightSortMode.SportAZ:
                    // Sorts by the enum's name text, not its numeric value, with ties broken by
                    // title.
                    return query.OrderBy(r => r.sportType.ToString()).ThenBy(r => r.title);

                case HighlightSortMode.NewestFirst:
                default:
                    return query.OrderByDescending(r => ParseDate(r.createdUtc));
            }
        }

        /// <summary>
        /// Parses with DateTime.TryParse and the current culture. Null or unparseable text becomes
        /// DateTime.MinValue, so such records go last when newest is first and first when oldest is
        /// first.
        /// </summary>
        private static DateTime ParseDate(string utc)
        {
            if (DateTime.TryParse(utc, out DateTime dt))
                return dt;

            return DateTime.MinValue;
        }

        /// <summary>
        /// A case-insensitive substring test that is false when either side is blank. That is why
        /// filter code checks for a blank criterion before calling it.
        /// </summary>
        private static bool SafeContains(string source, string value)
        {
            if (string.IsNullOrWhiteSpace(source) || string.IsNullOrWhiteSpace(value))
                return false;

            return source.IndexOf(value, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Deletes the file if it exists. Blank paths are ignored and failures are logged, not
        /// thrown.
        /// </summary>
        private static void TryDeleteFile(string path)
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(path) && File.Exists(path))
                    File.Delete(path);
            }
            catch (Exception ex)
            {
                Debug.LogWarning($"[HighlightsLibraryService] Could not delete file: {path}{ex}");
            }
        }

        /// <summary>
        /// Creates every missing folder on the way to the file. It does nothing for a blank path or
        /// one with no folder part.
        /// </summary>
        private static void EnsureParentFolderExists(string filePath)
        {
            if (string.IsNullOrWhiteSpace(filePath))
                return;

            string folder = Path.GetDirectoryName(filePath);
            if (!string.IsNullOrWhiteSpace(folder))
                Directory.CreateDirectory(folder);
        }

        /// <summary>
        /// Builds a full record from a clip with every string field non-null. Fields the clip does
        /// not have are set to empty strings or false.
        /// </summary>
        private static HighlightRecord ConvertClipToRecord(HighlightClip clip)
        {
            string createdUtc = DateTime.UtcNow.ToString("o");
            // createdAt is read as Unix seconds. Values at or below zero, or out of range, keep
            // the current UTC time, because the conversion's exception is swallowed.
            if (clip.createdAt > 0)
            {
                try
                {
                    createdUtc = DateTimeOffset.FromUnixTimeSeconds((long)clip.createdAt).UtcDateTime.ToString("o");
                }
                catch
                {
                }
            }

            // A blank player name leaves the players list empty rather than holding a blank entry.
            var players = new List<string>();
            if (!string.IsNullOrWhiteSpace(clip.playerName))
                players.Add(clip.playerName);

            // Sport is always Cricket. Missing event type and title become "Highlight", and the
            // match title reuses the clip title.
            return new HighlightRecord
            {
                id = string.IsNullOrWhiteSpace(clip.id) ? Guid.NewGuid().ToString("N") : clip.id,
                highlightId = "",
                sportType = SportType.Cricket,
                eventType = clip.eventType ?? "Highlight",
                title = clip.title ?? "Highlight",
                description = clip.description ?? "",
                matchId = "",
                matchTitle = clip.title ?? "",
                competitionName = "",
                venueName = "",
                teamA = clip.teamName ?? "",
                teamB = "",
                players = players,
                tags = clip.tags != null ? new List<string>(clip.tags) : new List<string>(),
                sourceSceneName = "",
                sourceModuleName = "",
                videoFilePath = clip.filePath ?? "",
                thumbnailFilePath = clip.thumbnailPath ?? "",
                clipStartSeconds = clip.clipStartSeconds,
                clipEndSeconds = clip.clipEndSeconds,
                durationSeconds = clip.durationSeconds,
                createdUtc = createdUtc,
                isFavorite = false,
                uploadedToYouTube = false,
                youtubeVideoId = "",
                youtubeVideoUrl = "",
                youtubeChannelId = "",
                youtubeChannelTitle = "",
                youtubePrivacyStatus = "",
                uploadedByUserId = "",
                uploadedByDisplayName = "",
                uploadedUtc = "",
                serverRegistryId = "",
                isRemoteRecord = false,
                isLocalRecord = true,
                featureRequestedOnPriveNor = false,
                featureRequestedUtc = "",
                featureRequestStatus = "",
                uploadStatus = "",
                uploadError = "",
                sourceVideoId = "",
                sourceVideoUrl = "",
                remoteJobId = "",
                remoteProcessingStatus = "",
                remoteClipUrl = "",
                remoteThumbnailUrl = "",
                remoteError = "",
                remoteSubmittedUtc = "",
                remoteCompletedUtc = ""
            };
        }

        /// <summary>
        /// Copies every field listed here and gives the copy its own players and tags lists, so
        /// changing a clone's lists never affects the stored record. A null source gives null.
        /// </summary>
        private static HighlightRecord CloneRecord(HighlightRecord source)
        {
            if (source == null)
                return null;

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
    }
}
