/*
 * Serializable data records for clubs, teams and players, plus a roster draft entry, a dropdown
 * entry for a managed team and counters for a roster save. Records point to each other only
 * through string ids such as TeamRecord.clubId and PlayerRecord.teamId, and nothing here checks
 * that those ids match. Each record gets a fresh id when constructed. The helper methods build
 * display text from fields that may be blank, trimming values and falling back to other fields or
 * fixed words.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace JalriTor.Core.ClubTeam
{
    [Serializable]
    public class ClubTeamDatabase
    {
        /// <summary>
        /// The three lists start empty rather than null, so a new database can be read without null
        /// checks.
        /// </summary>
        public List<ClubRecord> clubs = new List<ClubRecord>();
        public List<TeamRecord> teams = new List<TeamRecord>();
        public List<PlayerRecord> players = new List<PlayerRecord>();
        /// <summary>
        /// Held as a plain string and empty until something assigns it; no date parsing or format
        /// is enforced here.
        /// </summary>
        public string lastUpdatedUtc = string.Empty;

        public ClubTeamDatabase()
        {
        }
    }

    [Serializable]
    public class ClubRecord
    {
        /// <summary>
        /// The "N" format gives 32 hex digits without hyphens, and every new instance gets a new
        /// value.
        /// </summary>
        public string id = Guid.NewGuid().ToString("N");
        public string name = string.Empty;
        public string country = string.Empty;
        public string region = string.Empty;
        public string ownershipKey = string.Empty;
        public bool isOwnedByLocalClient = true;
        public string ownerClientId = string.Empty;
        public bool isDirty = false;
        /// <summary>
        /// Unlike the other string fields this one has no initializer, so it is null on a new
        /// record.
        /// </summary>
        public string lastSyncedUtc;
        public bool isActive = true;

        public ClubRecord() { }
    }

    [Serializable]
    public class TeamRecord
    {
        public string id = Guid.NewGuid().ToString("N");
        public string clubId = string.Empty;
        public string name = string.Empty;
        public string shortName = string.Empty;
        public string sport = string.Empty;
        public bool isOwnedByClubOwner = true;
        public string ownerClubId = string.Empty;
        public bool isActive = true;

        public TeamRecord() { }
    }

    [Serializable]
    public class PlayerRecord
    {
        public string id = Guid.NewGuid().ToString("N");
        public string clubId = string.Empty;
        public string teamId = string.Empty;
        public string sport = string.Empty;
        public string firstName = string.Empty;
        public string lastName = string.Empty;
        public string displayName = string.Empty;
        public string profileImageUrl = string.Empty;
        public bool isKeeper = false;
        public string battingHand = string.Empty;
        public string bowlingHand = string.Empty;
        public string bowlingStyle = string.Empty;
        public string gender = string.Empty;
        public string dateOfBirth = string.Empty;
        public int likesCount = 0;
        public List<string> sportsPlayed = new List<string>();
        public bool isOwnedByClubOwner = true;
        public string ownerClubId = string.Empty;
        public bool isActive = true;

        /// <summary>
        /// A non-blank displayName wins and is trimmed; otherwise first and last names are joined
        /// by one space and trimmed, so "Ann" and "" give "Ann", and two blanks give an empty
        /// string.
        /// </summary>
        public string GetResolvedDisplayName()
        {
            if (!string.IsNullOrWhiteSpace(displayName))
            {
                return displayName.Trim();
            }

            return $"{firstName} {lastName}".Trim();
        }

        public string GetSportsSummary()
        {
            // A null list skips straight to the single sport field instead of throwing.
            if (sportsPlayed != null)
            {
                // Blank entries are dropped and duplicates are removed ignoring case, keeping the
                // first spelling: ["Cricket", " cricket ", "", "Football"] becomes "Cricket,
                // Football".
                var sports = sportsPlayed
                    .Where(s => !string.IsNullOrWhiteSpace(s))
                    .Select(s => s.Trim())
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();

                if (sports.Count > 0)
                {
                    return string.Join(", ", sports);
                }
            }

            // Reached when the list is null or holds only blanks; the trimmed sport field is used,
            // or an empty string.
            return !string.IsNullOrWhiteSpace(sport)
                ? sport.Trim()
                : string.Empty;
        }
    }

    [Serializable]
    public class EligibleManagedTeam
    {
        public string teamId = string.Empty;
        public string teamName = string.Empty;
        public string shortName = string.Empty;
        public string clubId = string.Empty;
        public string clubName = string.Empty;
        public string sport = string.Empty;
        public int playerCount = 0;
        public List<string> playerNames = new List<string>();

        /// <summary>
        /// Blank club or team names are replaced by the words "Club" and "Team", so clubName "",
        /// teamName "U12" and playerCount 11 give "Club -&gt; U12 (11)".
        /// </summary>
        public string GetDropdownLabel()
        {
            string safeClub = string.IsNullOrWhiteSpace(clubName)
                ? "Club"
                : clubName.Trim();

            string safeTeam = string.IsNullOrWhiteSpace(teamName)
                ? "Team"
                : teamName.Trim();

            return $"{safeClub} -> {safeTeam} ({playerCount})";
        }
    }

    [Serializable]
    public class PlayerRosterEntryDraft
    {
        public string draftId = string.Empty;
        public string playerId = string.Empty;
        public string firstName = string.Empty;
        public string lastName = string.Empty;
        public string displayName = string.Empty;
        public string profileImageUrl = string.Empty;
        public bool isActive = true;

        /// <summary>
        /// Same fallback as PlayerRecord: trimmed displayName if it is not blank, else the trimmed
        /// first and last name.
        /// </summary>
        public string GetResolvedDisplayName()
        {
            if (!string.IsNullOrWhiteSpace(displayName))
                return displayName.Trim();

            return $"{firstName} {lastName}".Trim();
        }
    }

    [Serializable]
    public class TeamRosterUpsertResult
    {
        public string clubId = string.Empty;
        public string clubName = string.Empty;
        public string teamId = string.Empty;
        public string teamName = string.Empty;

        public int createdPlayers = 0;
        public int updatedPlayers = 0;
        public int reactivatedPlayers = 0;
        public int deactivatedPlayers = 0;
        public int unchangedPlayers = 0;

        /// <summary>
        /// Counts appear in the order added, updated, reactivated, unchanged, deactivated, which
        /// differs from the field order; teamName is inserted untrimmed and may be empty.
        /// </summary>
        public string GetSummary()
        {
            return $"Roster saved for {teamName}. Added: {createdPlayers}, updated: {updatedPlayers}, reactivated: {reactivatedPlayers}, unchanged: {unchangedPlayers}, deactivated: {deactivatedPlayers}.";
        }
    }
}
