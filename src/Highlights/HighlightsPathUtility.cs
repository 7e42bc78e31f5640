/*
 * Builds the folder and file paths for highlights under Unity's persistentDataPath in two layouts:
 * one shared Highlights folder holding index.json, clips and thumbs, and a per-match
 * Matches/<name>/Highlights folder with the same three entries. Each property recomputes its path
 * on every access. The per-match index path is the one HighlightsLibraryService merges in
 * aggregate mode, but only for folder names starting with Match_. The EnsureFoldersExist overloads
 * create the matching layout before clips or an index are written there.
 */
using System.IO;
using UnityEngine;

namespace JalriTor.Highlights
{
    public static class HighlightsPathUtility
    {
        public static string JalriTorDataFolder
        {
            get { return Path.Combine(Application.persistentDataPath, "JalriTorData"); }
        }

        public static string MatchesFolder
        {
            get { return Path.Combine(JalriTorDataFolder, "Matches"); }
        }

        public static string RootFolder
        {
            get { return Path.Combine(JalriTorDataFolder, "Highlights"); }
        }

        public static string IndexFilePath
        {
            get { return Path.Combine(RootFolder, "index.json"); }
        }

        public static string ClipsFolder
        {
            get { return Path.Combine(RootFolder, "clips"); }
        }

        public static string ThumbsFolder
        {
            get { return Path.Combine(RootFolder, "thumbs"); }
        }


        /// <summary>
        /// matchFolderName is combined as given; Path.Combine throws ArgumentNullException when it
        /// is null, and a rooted name replaces the Matches prefix entirely.
        /// </summary>
        public static string GetMatchFolder(string matchFolderName)
        {
            return Path.Combine(MatchesFolder, matchFolderName);
        }

        public static string GetHighlightsFolder(string matchFolderName)
        {
            return Path.Combine(GetMatchFolder(matchFolderName), "Highlights");
        }

        public static string GetIndexFilePath(string matchFolderName)
        {
            return Path.Combine(GetHighlightsFolder(matchFolderName), "index.json");
        }

        public static string GetClipsFolder(string matchFolderName)
        {
            return Path.Combine(GetHighlightsFolder(matchFolderName), "clips");
        }

        public static string GetThumbsFolder(string matchFolderName)
        {
            return Path.Combine(GetHighlightsFolder(matchFolderName), "thumbs");
        }

        /// <summary>
        /// Creates the shared layout only and does not create the Matches folder; each check skips
        /// a folder that already exists.
        /// </summary>
        public static void EnsureFoldersExist()
        {
            if (!Directory.Exists(JalriTorDataFolder))
                Directory.CreateDirectory(JalriTorDataFolder);

            if (!Directory.Exists(RootFolder))
                Directory.CreateDirectory(RootFolder);

            if (!Directory.Exists(ClipsFolder))
                Directory.CreateDirectory(ClipsFolder);

            if (!Directory.Exists(ThumbsFolder))
                Directory.CreateDirectory(ThumbsFolder);
        }

        /// <summary>
        /// Creates every level from the data folder down to the match's clips and thumbs folders,
        /// parents first.
        /// </summary>
        public static void EnsureFoldersExist(string matchFolderName)
        {
            if (!Directory.Exists(JalriTorDataFolder))
                Directory.CreateDirectory(JalriTorDataFolder);

            if (!Directory.Exists(MatchesFolder))
                Directory.CreateDirectory(MatchesFolder);

            string matchFolder = GetMatchFolder(matchFolderName);
            string highlightsFolder = GetHighlightsFolder(matchFolderName);
            string clipsFolder = GetClipsFolder(matchFolderName);
            string thumbsFolder = GetThumbsFolder(matchFolderName);

            if (!Directory.Exists(matchFolder))
                Directory.CreateDirectory(matchFolder);

            if (!Directory.Exists(highlightsFolder))
                Directory.CreateDirectory(highlightsFolder);

            if (!Directory.Exists(clipsFolder))
                Directory.CreateDirectory(clipsFolder);

            if (!Directory.Exists(thumbsFolder))
                Directory.CreateDirectory(thumbsFolder);
        }
    }
}
