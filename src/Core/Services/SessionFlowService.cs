/*
 * Persists a single record of the match in progress, its sport and the scene to return to, as JSON
 * under one PlayerPrefs key. Every public method loads the record, reads or changes it, and saves
 * it straight back. As a result only one match is tracked at a time, and a new matchId overwrites
 * the previous one. The flags for recovery and for opening a match on the next scene load live in
 * the same record and are tied to its matchId.
 */
using UnityEngine;

namespace JalriTor.Core.Services
{
    public static class SessionFlowService
    {
        public const string SportCricket = "Cricket";
        public const string SportFootball = "Football";
        public const string SportNetball = "Netball";
        public const string SportBasketball = "Basketball";
        public const string SportRoadTennis = "RoadTennis";

        /// <summary>
        /// The one PlayerPrefs key that holds the whole record; Clear deletes it.
        /// </summary>
        private const string StorageKey = "JALRITOR_SESSION_FLOW";

        [System.Serializable]
        private class FlowData
        {
            public string matchId;
            public string sportId;
            public string sceneName;
            public bool recoveryConsumed;
            public string openMatchOnNextSceneLoadId;
        }

        private static FlowData Load()
        {
            var raw = PlayerPrefs.GetString(StorageKey, string.Empty);
            // Missing or blank storage yields an empty record whose fields are all null or false.
            if (string.IsNullOrWhiteSpace(raw)) return new FlowData();

            try
            {
                return JsonUtility.FromJson<FlowData>(raw) ?? new FlowData();
            }
            catch
            {
                // Unparseable JSON is treated like no data rather than raising an error.
                return new FlowData();
            }
        }

        private static void Save(FlowData data)
        {
            PlayerPrefs.SetString(StorageKey, JsonUtility.ToJson(data ?? new FlowData()));
            // PlayerPrefs.Save writes the change out immediately instead of waiting for
            // application exit.
            PlayerPrefs.Save();
        }

        public static void Track(string matchId, string sportId, string sceneName)
        {
            if (string.IsNullOrWhiteSpace(matchId)) return;

            var data = Load();
            // The recovery flag carries over only when the same match is tracked again; tracking a
            // different id resets it to false.
            var keepRecoveryConsumed = string.Equals(data.matchId, matchId, System.StringComparison.Ordinal) && data.recoveryConsumed;

            data.matchId = matchId;
            // An unrecognised sport falls back to the sport already stored, read before this
            // record is saved, or to Cricket if none is stored.
            data.sportId = NormalizeSportId(sportId, GetTrackedSportOrDefault(SportCricket));
            // A blank scene name is derived from the sport; for example "football" normalizes to
            // Football and maps to the Football scene.
            data.sceneName = string.IsNullOrWhiteSpace(sceneName) ? ResolveSceneName(data.sportId) : sceneName;
            data.recoveryConsumed = keepRecoveryConsumed;
            Save(data);
        }

        public static void UpdateRoute(string sportId, string sceneName)
        {
            var data = Load();
            // Only sport and scene change; the tracked match and its flags stay as loaded.
            data.sportId = NormalizeSportId(sportId, GetTrackedSportOrDefault(SportCricket));
            data.sceneName = string.IsNullOrWhiteSpace(sceneName) ? ResolveSceneName(data.sportId) : sceneName;
            Save(data);
        }

        public static bool IsRecoveryConsumed(string matchId)
        {
            if (string.IsNullOrWhiteSpace(matchId)) return false;

            var data = Load();
            return string.Equals(data.matchId, matchId, System.StringComparison.Ordinal) && data.recoveryConsumed;
        }

        public static void ConsumeRecovery(string matchId)
        {
            if (string.IsNullOrWhiteSpace(matchId)) return;

            var data = Load();
            if (!string.Equals(data.matchId, matchId, System.StringComparison.Ordinal))
            {
                // Switching to another match id here leaves the stored sport and scene unchanged.
                data.matchId = matchId;
            }

            data.recoveryConsumed = true;
            Save(data);
        }

        public static void RequestOpenMatchOnNextSceneLoad(string matchId)
        {
            if (string.IsNullOrWhiteSpace(matchId)) return;

            var data = Load();
            if (!string.Equals(data.matchId, matchId, System.StringComparison.Ordinal))
            {
                data.matchId = matchId;
            }

            data.openMatchOnNextSceneLoadId = matchId;
            Save(data);
        }

        public static bool ConsumeOpenMatchOnNextSceneLoad(out string matchId)
        {
            var data = Load();
            matchId = data.openMatchOnNextSceneLoadId;
            // A blank request returns false, and the out value may then be null or whitespace.
            if (string.IsNullOrWhiteSpace(matchId)) return false;

            // The request is cleared on read, so it is honoured once.
            data.openMatchOnNextSceneLoadId = null;
            Save(data);
            return true;
        }

        public static bool IsTrackingMatch(string matchId)
        {
            if (string.IsNullOrWhiteSpace(matchId)) return false;

            var data = Load();
            return string.Equals(data.matchId, matchId, System.StringComparison.Ordinal);
        }

        public static string GetSceneForMatch(string matchId, string fallbackSceneName)
        {
            var data = Load();
            // The stored scene is returned only for the tracked match; otherwise the fallback is
            // returned without normalizing.
            if (string.Equals(data.matchId, matchId, System.StringComparison.Ordinal) && !string.IsNullOrWhiteSpace(data.sceneName))
            {
                return data.sceneName;
            }

            return fallbackSceneName;
        }

        public static string GetSportForMatch(string matchId, string fallbackSportId)
        {
            var data = Load();
            if (string.Equals(data.matchId, matchId, System.StringComparison.Ordinal) && !string.IsNullOrWhiteSpace(data.sportId))
            {
                return data.sportId;
            }

            // Unlike GetSceneForMatch, the fallback here is normalized, becoming Cricket when it
            // is unrecognised.
            return NormalizeSportId(fallbackSportId, SportCricket);
        }

        public static string GetTrackedSportOrDefault(string fallbackSportId)
        {
            var data = Load();
            // Ignores which match is tracked and returns whatever sport was stored last.
            if (!string.IsNullOrWhiteSpace(data.sportId))
            {
                return data.sportId;
            }

            return NormalizeSportId(fallbackSportId, SportCricket);
        }

        public static string ResolveSceneName(string sportId)
        {
            // Each recognised sport's scene has the same name as the sport constant; anything
            // unrecognised goes to the Cricket scene.
            switch (NormalizeSportId(sportId, SportCricket))
            {
                case SportFootball:
                    return SportFootball;
                case SportNetball:
                    return SportNetball;
                case SportBasketball:
                    return SportBasketball;
                case SportRoadTennis:
                    return SportRoadTennis;
                default:
                    return SportCricket;
            }
        }

        public static void Clear()
        {
            PlayerPrefs.DeleteKey(StorageKey);
            PlayerPrefs.Save();
        }

        private static string NormalizeSportId(string sportId, string fallbackSportId)
        {
            // Matching ignores case after trimming, so " Road Tennis " and "road_tennis" both give
            // RoadTennis; the fallback itself is returned without normalizing.
            switch ((sportId ?? string.Empty).Trim().ToLowerInvariant())
            {
                case "cricket":
                    return SportCricket;
                case "football":
                    return SportFootball;
                case "netball":
                    return SportNetball;
                case "basketball":
                    return SportBasketball;
                case "roadtennis":
                case "road_tennis":
                case "road tennis":
                    return SportRoadTennis;
                default:
                    return fallbackSportId;
            }
        }
    }
}
