/*
 * Stores each match as indented JSON in a matches folder, one file per MatchId, by writing a
 * .json.tmp file and moving it over the .json file. SaveMatch writes at once on the calling
 * thread. SaveMatchQueued serializes on the calling thread, keeps the JSON in PendingSaves keyed
 * by id, and starts a thread-pool worker, ProcessPendingSaves, only when none is running; the
 * worker drains the queue until it is empty. Several queued saves of one match before the worker
 * reaches it collapse to the latest one. TryLoadMatch reads the temp file when the final file is
 * missing or cannot be read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using UnityEngine;
using JalriTor.Core.Model;

namespace JalriTor.Core.Services
{
    public static class SaveService
    {
        private const string MatchesFolderName = "matches";
        private const string Extension = ".json";
        private const string TempExtension = ".tmp";
        /// <summary>
        /// Every read or write of PendingSaves and of the worker flag happens while holding this
        /// lock.
        /// </summary>
        private static readonly object PendingSaveLock = new object();
        /// <summary>
        /// Keyed by MatchId, so a newer queued save replaces an older one that has not been written
        /// yet.
        /// </summary>
        private static readonly Dictionary<string, PendingSaveRequest> PendingSaves = new Dictionary<string, PendingSaveRequest>();
        /// <summary>
        /// Set when a worker is scheduled and cleared by that worker under PendingSaveLock when it
        /// finds the queue empty. A request added meanwhile either finds the flag true and is taken
        /// by the running loop, or finds it false and starts a new worker.
        /// </summary>
        private static bool _backgroundSaveWorkerRunning;
        /// <summary>
        /// Held around every write, move and delete of a match's files, and taken before
        /// PendingSaveLock, so the worker and a save or delete on the main thread never touch the
        /// same files at once, and a queued save that an immediate save or a delete replaces is
        /// dropped rather than written afterwards.
        /// </summary>
        private static readonly object MatchFileLock = new object();

        /// <summary>
        /// A snapshot of one queued save. The JSON is captured when the save is queued, so later
        /// changes to the Match are not in it.
        /// </summary>
        private sealed class PendingSaveRequest
        {
            public string matchId;
            public string json;
            public string finalPath;
            public string tmpPath;
        }

        public static string MatchesFolderPath
        {
            get
            {
                return Path.Combine(Application.persistentDataPath, MatchesFolderName);
            }
        }

        /// <summary>
        /// "m42" maps to matches/m42.json, and ListSavedMatchIds turns the file name back into the
        /// id by removing the extension.
        /// </summary>
        public static string GetMatchFilePath(string matchId)
        {
            return Path.Combine(MatchesFolderPath, matchId + Extension);
        }

        /// <summary>
        /// "m42" maps to m42.json.tmp, which is the first step of every write.
        /// </summary>
        private static string GetMatchTempFilePath(string matchId)
        {
            return Path.Combine(MatchesFolderPath, matchId + Extension + TempExtension);
        }

        public static void EnsureFolders()
        {
            if (!Directory.Exists(MatchesFolderPath)) Directory.CreateDirectory(MatchesFolderPath);
        }

        /// <summary>
        /// Serializes outside the lock and then drops any pending queued save for this match, so an
        /// older snapshot cannot overwrite this write later. The old file is deleted before the
        /// move because File.Move fails when the target exists. Between those two steps only the
        /// temp file exists, and TryLoadMatch can read it. Failures are logged, not thrown.
        /// </summary>
        public static void SaveMatch(Match match)
        {
            if (match == null || string.IsNullOrWhiteSpace(match.MatchId))
            {
                Debug.LogWarning("SaveMatch called with null match or missing MatchId.");
                return;
            }

            EnsureFolders();

            string finalPath = GetMatchFilePath(match.MatchId);
            string tmpPath = GetMatchTempFilePath(match.MatchId);

            try
            {
                string json = JsonUtility.ToJson(match, true);
                lock (MatchFileLock)
                {
                    lock (PendingSaveLock) PendingSaves.Remove(match.MatchId);
                    File.WriteAllText(tmpPath, json);

                    if (File.Exists(finalPath)) File.Delete(finalPath);
                    File.Move(tmpPath, finalPath);
                }
            }
            catch (Exception ex)
            {
                Debug.LogError($"SaveMatch failed for {match.MatchId}: {ex}");
            }
        }

        /// <summary>
        /// The file may not exist yet when this returns. Errors in serialization are logged here,
        /// and errors in writing are logged by the worker.
        /// </summary>
        public static void SaveMatchQueued(Match match)
        {
            if (match == null || string.IsNullOrWhiteSpace(match.MatchId))
            {
                Debug.LogWarning("SaveMatchQueued called with null match or missing MatchId.");
                return;
            }

            EnsureFolders();

            try
            {
                string json = JsonUtility.ToJson(match, true);

                lock (PendingSaveLock)
                {
                    PendingSaves[match.MatchId] = new PendingSaveRequest
                    {
                        matchId = match.MatchId,
                        json = json,
                        finalPath = GetMatchFilePath(match.MatchId),
                        tmpPath = GetMatchTempFilePath(match.MatchId)
                    };

                    // The running worker will pick up the entry just stored, so no second worker
                    // is started.
                    if (_backgroundSaveWorkerRunning)
                        return;

                    _backgroundSaveWorkerRunning = true;
                }

                ThreadPool.QueueUserWorkItem(delegate
                {
                    ProcessPendingSaves();
                });
            }
            catch (Exception ex)
            {
                Debug.LogError($"SaveMatchQueued failed for {match.MatchId}: {ex}");
            }
        }

        /// <summary>
        /// If only the temp file exists, it is loaded. If the final file exists, it is tried first
        /// and the temp file only when that load fails. If neither exists, the result is false. A
        /// temp file can be left behind by an interrupted write.
        /// </summary>
        public static bool TryLoadMatch(string matchId, out Match match)
        {
            match = null;

            if (string.IsNullOrWhiteSpace(matchId))
                return false;

            EnsureFolders();

            string finalPath = GetMatchFilePath(matchId);
            string tmpPath = GetMatchTempFilePath(matchId);

            if (!File.Exists(finalPath) && File.Exists(tmpPath))
                return TryLoadFromPath(tmpPath, out match);

            if (File.Exists(finalPath))
            {
                if (TryLoadFromPath(finalPath, out match))
                    return true;

                if (File.Exists(tmpPath) && TryLoadFromPath(tmpPath, out match))
                    return true;

                return false;
            }

            return false;
        }

        /// <summary>
        /// Returns false for an empty file, for a read or parse error (logged as a warning), or
        /// when MatchId is blank. In that last case match stays set even though the result is
        /// false.
        /// </summary>
        public static bool TryLoadFromPath(string path, out Match match)
        {
            match = null;

            try
            {
                string json = File.ReadAllText(path);
                if (string.IsNullOrWhiteSpace(json))
                    return false;

                match = JsonUtility.FromJson<Match>(json);
                return match != null && !string.IsNullOrWhiteSpace(match.MatchId);
            }
            catch (Exception ex)
            {
                Debug.LogWarning("TryLoadFromPath failed (" + path + "): " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Ids are file names without their last extension. They are not checked for being
        /// loadable, and on error the list holds the ids gathered so far.
        /// </summary>
        public static List<string> ListSavedMatchIds()
        {
            EnsureFolders();

            var ids = new List<string>();
            try
            {
                string[] files = Directory.GetFiles(MatchesFolderPath, "*" + Extension, SearchOption.TopDirectoryOnly);
                foreach (string file in files)
                {
                    string fileName = Path.GetFileNameWithoutExtension(file);
                    if (!string.IsNullOrWhiteSpace(fileName)) ids.Add(fileName);
                }
            }
            catch (Exception ex)
            {
                Debug.LogWarning("ListSavedMatchIds failed: " + ex.Message);
            }

            return ids;
        }

        /// <summary>
        /// Removes any queued save first so the worker cannot recreate the file afterwards. Returns
        /// true when either file was deleted, and false when neither existed or on an error, which
        /// is logged.
        /// </summary>
        public static bool DeleteMatch(string matchId)
        {
            if (string.IsNullOrWhiteSpace(matchId))
                return false;

            EnsureFolders();

            string path = GetMatchFilePath(matchId);
            string tmpPath = GetMatchTempFilePath(matchId);

            try
            {
                bool deletedAny = false;

                lock (MatchFileLock)
                {
                    lock (PendingSaveLock) PendingSaves.Remove(matchId);

                    if (File.Exists(path))
                    {
                        File.Delete(path);
                        deletedAny = true;
                    }

                    if (File.Exists(tmpPath))
                    {
                        File.Delete(tmpPath);
                        deletedAny = true;
                    }
                }

                return deletedAny;
            }
            catch (Exception ex)
            {
                Debug.LogError($"DeleteMatch failed for {matchId}: {ex}");
                return false;
            }
        }

        /// <summary>
        /// Takes one entry per pass and holds MatchFileLock through both the take and the write, so
        /// SaveMatch and DeleteMatch wait for the write to finish. Entries come out in dictionary
        /// enumeration order. A failed write is logged and dropped, and the loop goes on.
        /// </summary>
        private static void ProcessPendingSaves()
        {
            while (true)
            {
                PendingSaveRequest request = null;

                lock (MatchFileLock)
                {
                    lock (PendingSaveLock)
                    {
                        string firstKey = null;
                        foreach (string key in PendingSaves.Keys)
                        {
                            firstKey = key;
                            break;
                        }

                        if (firstKey != null)
                        {
                            request = PendingSaves[firstKey];
                            PendingSaves.Remove(firstKey);
                        }

                        if (request == null)
                        {
                            // Clearing the flag under the same lock that found the queue empty
                            // means no request can be left without a worker.
                            _backgroundSaveWorkerRunning = false;
                            break;
                        }
                    }

                    try
                    {
                        File.WriteAllText(request.tmpPath, request.json);

                        if (File.Exists(request.finalPath))
                            File.Delete(request.finalPath);

                        File.Move(request.tmpPath, request.finalPath);
                    }
                    catch (Exception ex)
                    {
                        Debug.LogError($"Background match save failed for {request.matchId}: {ex}");
                    }
                }
            }
        }
    }
}
