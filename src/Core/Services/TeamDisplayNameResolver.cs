/*
 * Chooses the label shown for a team or for a match pairing. A team with a club name uses its own
 * DisplayName. Otherwise the team name is looked up in the club and team database: candidate teams
 * are scored by name match, club id and shared roster names, and the single best one's club is
 * used. If that fails, the bare team name is formatted, and the caller's fallback is the last
 * resort. ForMatch joins two such labels with " vs ".
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JalriTor.Core.ClubTeam;
using JalriTor.Core.Model;
using UnityEngine;

namespace JalriTor.Core.Services
{
    public static class TeamDisplayNameResolver
    {
        public static string ForTeam(Team team, string fallback)
        {
            if (team == null)
            {
                return fallback;
            }

            if (!string.IsNullOrWhiteSpace(team.ClubName))
            {
                return team.DisplayName;
            }

            // An empty string here means no single managed team was found, so the next step is
            // tried.
            var managedDisplayName = ResolveManagedTeamDisplayName(team);
            if (!string.IsNullOrWhiteSpace(managedDisplayName))
            {
                return managedDisplayName;
            }

            var formattedDisplayName = Team.FormatDisplayName("", team.Name);
            if (!string.IsNullOrWhiteSpace(formattedDisplayName))
            {
                return formattedDisplayName;
            }

            return fallback;
        }

        public static string ForMatch(Match match, string teamAFallback = "Team A", string teamBFallback = "Team B")
        {
            if (match == null)
            {
                return $"{teamAFallback} vs {teamBFallback}";
            }

            return $"{ForTeam(match.TeamA, teamAFallback)} vs {ForTeam(match.TeamB, teamBFallback)}";
        }

        private static string ResolveManagedTeamDisplayName(Team team)
        {
            // Only the last segment after "->" or "|" is matched against the database names.
            var teamName = ExtractTeamName(team?.Name);
            if (string.IsNullOrWhiteSpace(teamName))
            {
                return "";
            }

            try
            {
                var db = ClubTeamRepository.LoadDatabase();
                if (db?.teams == null || db.clubs == null)
                {
                    return "";
                }

                var candidateTeams = db.teams
                    .Where(t => t != null && t.isActive)
                    .Where(t =>
                        string.Equals(t.name?.Trim(), teamName, StringComparison.OrdinalIgnoreCase)
                        || string.Equals(t.shortName?.Trim(), teamName, StringComparison.OrdinalIgnoreCase))
                    .ToList();

                // When the team has a club id, only candidates from that club are kept, so every
                // remaining candidate also earns the 20-point club bonus below.
                var clubId = team.ClubId?.Trim() ?? "";
                if (!string.IsNullOrWhiteSpace(clubId))
                {
                    candidateTeams = candidateTeams
                        .Where(t => string.Equals(t.clubId, clubId, StringComparison.OrdinalIgnoreCase))
                        .ToList();
                }

                if (candidateTeams.Count == 0)
                {
                    return "";
                }

                // Player names from this match team, trimmed and compared ignoring case, are used
                // to measure roster overlap.
                var matchPlayers = new HashSet<string>(
                    (team.Players ?? new List<Player>())
                        .Where(p => p != null && !string.IsNullOrWhiteSpace(p.Name))
                        .Select(p => p.Name.Trim()),
                    StringComparer.OrdinalIgnoreCase);

                TeamRecord best = null;
                var bestScore = int.MinValue;
                var tie = false;

                foreach (var candidate in candidateTeams)
                {
                    // An exact name match scores 10 and a short-name match scores 5. For example,
                    // an exact match with 2 shared players scores 10 + 2 × 3 = 16 and loses to a
                    // short-name match with 4 shared players at 5 + 12 = 17.
                    var score = string.Equals(candidate.name?.Trim(), teamName, StringComparison.OrdinalIgnoreCase) ? 10 : 5;
                    if (!string.IsNullOrWhiteSpace(clubId) && string.Equals(candidate.clubId, clubId, StringComparison.OrdinalIgnoreCase))
                    {
                        score += 20;
                    }

                    if (matchPlayers.Count > 0 && db.players != null)
                    {
                        var rosterOverlap = db.players
                            .Where(p => p != null && p.isActive)
                            .Where(p => string.Equals(p.teamId, candidate.id, StringComparison.OrdinalIgnoreCase))
                            .Select(p => p.GetResolvedDisplayName())
                            .Where(n => !string.IsNullOrWhiteSpace(n) && matchPlayers.Contains(n.Trim()))
                            .Count();

                        score += rosterOverlap * 3;
                    }

                    // The tie flag refers only to the current best score: a later higher score
                    // clears it, and equal lower scores never set it.
                    if (score > bestScore)
                    {
                        best = candidate;
                        bestScore = score;
                        tie = false;
                    }
                    else if (score == bestScore)
                    {
                        tie = true;
                    }
                }

                // A shared top score is treated as ambiguous, so no managed name is returned.
                if (best == null || tie)
                {
                    return "";
                }

                // The winning team's club must also exist and be active, or the lookup returns
                // empty.
                var club = db.clubs.FirstOrDefault(c =>
                    c != null && c.isActive && string.Equals(c.id, best.clubId, StringComparison.OrdinalIgnoreCase));
                return club == null ? "" : Team.FormatDisplayName(club.name, best.name);
            }
            catch (Exception ex)
            {
                // Any failure loading or querying the database is logged as a warning and treated
                // as no match.
                Debug.LogWarning($"TeamDisplayNameResolver: failed to resolve managed team display name. {ex.Message}");
                return "";
            }
        }

        private static string ExtractTeamName(string value)
        {
            value = value?.Trim() ?? "";
            if (string.IsNullOrWhiteSpace(value))
            {
                return "";
            }

            if (value.Contains("->"))
            {
                // "->" is checked before "|", so "A|B->C" yields C.
                return value.Split(new[] { "->" }, StringSplitOptions.None).Last().Trim();
            }

            if (value.Contains("|"))
            {
                return value.Split('|').Last().Trim();
            }

            return value;
        }
    }
}
