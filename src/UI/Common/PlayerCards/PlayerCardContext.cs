/*
 * Serializable data holder for one player as the PlayerCards views display it. FromRecord copies a
 * PlayerRecord, plus optional club and team records, into plain fields and turns nulls into empty
 * strings. GetSubtitle and GetSportsSummary derive the display lines that the card views and the
 * details modal share.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JalriTor.Core.ClubTeam;

namespace JalriTor.UI.Common.PlayerCards
{
    [Serializable]
    public class PlayerCardContext
    {
        public string playerId = string.Empty;
        public string fullName = string.Empty;
        public string clubName = string.Empty;
        public string teamName = string.Empty;
        public string primarySport = string.Empty;
        public List<string> sportsPlayed = new List<string>();
        public string profileImagePath = string.Empty;
        public int likesCount;
        public bool isKeeper;
        public string battingHand = string.Empty;
        public string bowlingHand = string.Empty;
        public string bowlingStyle = string.Empty;
        public string gender = string.Empty;
        public string dateOfBirth = string.Empty;

        /// <summary>
        /// Trims the sports list, drops blank entries and case-insensitive duplicates, keeping the
        /// first spelling and the original order, and joins the result with ", ". For example,
        /// ["Cricket", " cricket ", "", "Football"] gives "Cricket, Football".
        /// </summary>
        public string GetSportsSummary()
        {
            // With no list, the trimmed primary sport is used instead, or an empty string when
            // that is blank too.
            if (sportsPlayed == null || sportsPlayed.Count == 0)
            {
                return string.IsNullOrWhiteSpace(primarySport) ? string.Empty : primarySport.Trim();
            }

            var distinct = sportsPlayed
                .Where(s => !string.IsNullOrWhiteSpace(s))
                .Select(s => s.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            // A list holding only blank entries falls back the same way as an empty list.
            if (distinct.Count == 0)
            {
                return string.IsNullOrWhiteSpace(primarySport) ? string.Empty : primarySport.Trim();
            }

            return string.Join(", ", distinct);
        }

        /// <summary>
        /// Team "A" with club "B" gives "A • B"; only one of them set gives that one untrimmed;
        /// neither gives an empty string.
        /// </summary>
        public string GetSubtitle()
        {
            if (!string.IsNullOrWhiteSpace(teamName) && !string.IsNullOrWhiteSpace(clubName))
            {
                return $"{teamName} • {clubName}";
            }

            if (!string.IsNullOrWhiteSpace(teamName))
            {
                return teamName;
            }

            if (!string.IsNullOrWhiteSpace(clubName))
            {
                return clubName;
            }

            return string.Empty;
        }

        /// <summary>
        /// Returns null for a null player; club and team are optional and leave their names empty
        /// when omitted.
        /// </summary>
        public static PlayerCardContext FromRecord(
            PlayerRecord player,
            ClubRecord club = null,
            TeamRecord team = null)
        {
            if (player == null)
            {
                return null;
            }

            // sportsPlayed is copied into a new list, so changing the context's list leaves the
            // record's list unchanged; the record's profileImageUrl becomes profileImagePath.
            return new PlayerCardContext
            {
                playerId = player.id ?? string.Empty,
                fullName = player.GetResolvedDisplayName(),
                clubName = club?.name ?? string.Empty,
                teamName = team?.name ?? string.Empty,
                primarySport = player.sport ?? string.Empty,
                sportsPlayed = player.sportsPlayed != null
                    ? new List<string>(player.sportsPlayed)
                    : new List<string>(),
                profileImagePath = player.profileImageUrl ?? string.Empty,
                likesCount = player.likesCount,
                isKeeper = player.isKeeper,
                battingHand = player.battingHand ?? string.Empty,
                bowlingHand = player.bowlingHand ?? string.Empty,
                bowlingStyle = player.bowlingStyle ?? string.Empty,
                gender = player.gender ?? string.Empty,
                dateOfBirth = player.dateOfBirth ?? string.Empty
            };
        }
    }
}
