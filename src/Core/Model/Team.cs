/*
 * A team model that keeps its id, name, club details and players in private serialized fields
 * exposed through read-only properties. The main constructor trims its text inputs, gives the team
 * a new id and makes one Player for each non-blank name. Lookup helpers search the player list by
 * id or by name. FormatDisplayName builds a "Club -> Team" label and, through
 * NormalizeExistingDisplayName, rewrites labels that already contain "|" or "->" into the same
 * arrow form.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace JalriTor.Core.Model
{
    [System.Serializable]
    public class Team
    {
        /// <summary>
        /// SerializeField lets Unity serialize these private fields while callers see only the
        /// getters.
        /// </summary>
        [SerializeField]
        private string id;
        public string Id => id;

        [SerializeField]
        private string name;

        [SerializeField]
        private string clubId;
        public string Name => name;

        public string ClubId => clubId;

        [SerializeField]
        private string clubName;
        public string ClubName => clubName;

        public string DisplayName => FormatDisplayName(clubName, name);

        /// <summary>
        /// List of all players in this team
        /// </summary>
        [SerializeField]
        private List<Player> players = new List<Player>();
        /// <summary>
        /// Exposed as IReadOnlyList, so this property offers no way to add or remove players.
        /// </summary>
        public IReadOnlyList<Player> Players => players;

        public Team(
            string name,
            List<string> playerNames,
            string clubName = "",
            string clubId = "")
        {
            this.id = System.Guid.NewGuid().ToString("N");
            this.name = name?.Trim() ?? "";
            this.clubName = clubName?.Trim() ?? "";
            this.clubId = clubId?.Trim() ?? "";
            // Replaces the list from the field initializer, so each constructed team starts with
            // its own empty list.
            this.players = new List<Player>();

            if (playerNames != null)
            {
                foreach (var playerName in playerNames)
                {
                    if (!string.IsNullOrWhiteSpace(playerName))
                    {
                        // Blank names are skipped; other names are passed to Player exactly as
                        // given, without trimming here.
                        this.players.Add(new Player(playerName));
                    }
                }
            }
        }

        /// <summary>
        /// Leaves id, name, clubId and clubName null; only players keeps its empty list from the
        /// field initializer.
        /// </summary>
        public Team()
        {
        }

        // ---------- Helper Methods ----------

        public Player FindPlayerById(string playerId)
        {
            // Null entries are skipped and the id must match exactly; with no match Find returns
            // the default, null for a reference type.
            return players.Find(p => p != null && p.Id == playerId);
        }

        public Player FindPlayerByName(string playerName)
        {
            // Names are compared ordinally ignoring case, and the first match in list order is
            // returned.
            return players.Find(p => p != null &&
                string.Equals(p.Name, playerName, StringComparison.OrdinalIgnoreCase));
        }

        public static string FormatDisplayName(string clubName, string teamName)
        {
            string normalizedClub = clubName?.Trim() ?? "";
            string normalizedTeam = teamName?.Trim() ?? "";

            // Examples: ("", "") gives "Team" and ("Lions", "") gives "Lions".
            if (string.IsNullOrWhiteSpace(normalizedTeam))
            {
                return string.IsNullOrWhiteSpace(normalizedClub) ? "Team" : normalizedClub;
            }

            if (string.IsNullOrWhiteSpace(normalizedClub))
            {
                return NormalizeExistingDisplayName(normalizedTeam);
            }

            // A team name that already holds a separator is treated as a full label and the club
            // is ignored: ("Lions", "Lions|U12") gives "Lions -> U12".
            if (normalizedTeam.Contains("|") || normalizedTeam.Contains("->"))
            {
                return NormalizeExistingDisplayName(normalizedTeam);
            }

            // Names equal ignoring case collapse to the team spelling: ("Lions", "lions") gives
            // "lions"; otherwise ("Lions", "U12") gives "Lions -> U12".
            return string.Equals(normalizedClub, normalizedTeam, StringComparison.OrdinalIgnoreCase)
                ? normalizedTeam
                : $"{normalizedClub} -> {normalizedTeam}";
        }

        private static string NormalizeExistingDisplayName(string value)
        {
            value = value?.Trim() ?? "";

            // "|" is checked first and empty parts are dropped, so "A | B ||C" gives "A -> B ->
            // C", while "A|B->C" gives "A -> B->C".
            if (value.Contains("|"))
            {
                var parts = value.Split('|')
                    .Select(p => p.Trim())
                    .Where(p => !string.IsNullOrWhiteSpace(p));

                return string.Join(" -> ", parts);
            }

            if (value.Contains("->"))
            {
                // Splitting on the two-character string keeps single "-" intact: "A->B" gives "A
                // -> B".
                var parts = value.Split(new[] { "->" }, StringSplitOptions.None)
                    .Select(p => p.Trim())
                    .Where(p => !string.IsNullOrWhiteSpace(p));

                return string.Join(" -> ", parts);
            }

            return value;
        }
    }
}
