/*
 * Parses a TCS squad XML file into plain club, team and player records. Parse loads the document,
 * takes club fields from the first Club element or else the root, and builds teams either from
 * Team elements that contain players or by grouping loose players by their team value. Every
 * lookup goes through Named and Value, and Flag turns yes/no and hand fields into booleans.
 * TcsImportResult only holds counts and team names for a summary line.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace JalriTor.Core.ClubTeam
{
    /// <summary>
    /// Every string starts empty, and Parse fills them only through Value, which never returns
    /// null.
    /// </summary>
    [Serializable]
    public class TcsImportedClubData
    {
        public string clubName = string.Empty;
        public string country = string.Empty;
        public string region = string.Empty;
        public List<TcsImportedTeamData> teams = new List<TcsImportedTeamData>();
    }

    [Serializable]
    public class TcsImportedTeamData
    {
        public string teamName = string.Empty;
        public string shortName = string.Empty;
        public List<TcsImportedPlayerData> players = new List<TcsImportedPlayerData>();
    }

    [Serializable]
    public class TcsImportedPlayerData
    {
        public string firstName = string.Empty;
        public string lastName = string.Empty;
        public string displayName = string.Empty;
        public string picturePath = string.Empty;
        public bool keeper;
        /// <summary>
        /// The hand flags default to true, so a player with no hand field reads as right-handed.
        /// </summary>
        public bool battingRight = true;
        public bool bowlingRight = true;
        public string bowlingStyle = string.Empty;
        public string sex = string.Empty;
        public string dateOfBirth = string.Empty;
    }

    [Serializable]
    public class TcsImportResult
    {
        public string targetClubId = string.Empty;
        public string targetClubName = string.Empty;
        public int createdTeams;
        public int updatedTeams;
        public int removedPlayers;
        public int importedPlayers;
        public List<string> touchedTeamNames = new List<string>();

        public string GetSummary()
        {
            // The Teams part is added only when touchedTeamNames has entries; two names give "
            // Teams: A, B." at the end.
            return $"TCS import into {targetClubName}: {importedPlayers} players imported, teams created: {createdTeams}, updated: {updatedTeams}, previous players removed: {removedPlayers}." +
                   (touchedTeamNames.Count > 0 ? " Teams: " + string.Join(", ", touchedTeamNames) + "." : "");
        }
    }

    /// <summary>
    /// Reads a TCS squad XML file: a club with Team elements holding Player elements, or a flat
    /// list of Player elements that each name their team. Names are matched ignoring case, and
    /// each value may be an attribute or a child element.
    /// </summary>
    public static class TcsPlayersXmlImporter
    {
        public static TcsImportedClubData Parse(string filePath)
        {
            // Trims spaces and then surrounding double quotes, so a quoted pasted path still
            // resolves; a null path becomes empty and fails the existence check.
            string path = filePath?.Trim().Trim('"') ?? string.Empty;
            if (!File.Exists(path))
            {
                throw new FileNotFoundException("TCS XML file not found: " + path, path);
            }

            XElement root = XDocument.Load(path).Root;
            // Named searches the root and every descendant, so a Club element at any depth is
            // used; without one, the root supplies the club fields.
            XElement club = Named(root, "Club").FirstOrDefault() ?? root;

            var data = new TcsImportedClubData
            {
                clubName = Value(club, "ClubName", "Name"),
                country = Value(club, "Country"),
                region = Value(club, "Region", "County", "State")
            };

            // A Team element without players is a player's team field, not a squad.
            List<XElement> teams = Named(root, "Team").Where(t => Named(t, "Player").Any()).ToList();
            if (teams.Count > 0)
            {
                foreach (XElement team in teams)
                {
                    data.teams.Add(new TcsImportedTeamData
                    {
                        teamName = Value(team, "TeamName", "Name"),
                        shortName = Value(team, "ShortName", "Abbreviation"),
                        players = Named(team, "Player").Select(ParsePlayer).ToList()
                    });
                }
            }
            else
            {
                // Flat form: players are grouped by their TeamName or Team value, ignoring case,
                // in the order each team first appears, and each key keeps its first player's
                // spelling. A child Team element counts here only if it has no child elements.
                foreach (var group in Named(root, "Player").GroupBy(p => Value(p, "TeamName", "Team"), StringComparer.OrdinalIgnoreCase))
                {
                    data.teams.Add(new TcsImportedTeamData
                    {
                        teamName = string.IsNullOrWhiteSpace(group.Key) ? data.clubName : group.Key,
                        players = group.Select(ParsePlayer).ToList()
                    });
                }
            }

            return data;
        }

        private static TcsImportedPlayerData ParsePlayer(XElement player)
        {
            var parsed = new TcsImportedPlayerData
            {
                firstName = Value(player, "FirstName", "Forename", "GivenName"),
                lastName = Value(player, "LastName", "Surname", "FamilyName"),
                displayName = Value(player, "DisplayName", "Name", "FullName"),
                picturePath = Value(player, "PicturePath", "Picture", "Photo"),
                keeper = Flag(player, false, "Keeper", "WicketKeeper", "IsKeeper"),
                battingRight = Flag(player, true, "BattingRight", "BattingHand", "Bats"),
                bowlingRight = Flag(player, true, "BowlingRight", "BowlingHand", "BowlingArm"),
                bowlingStyle = Value(player, "BowlingStyle"),
                sex = Value(player, "Sex", "Gender"),
                dateOfBirth = Value(player, "DateOfBirth", "DOB", "BirthDate")
            };

            if (string.IsNullOrWhiteSpace(parsed.displayName))
            {
                // First and last name are joined by a space and trimmed, so FirstName Ann with no
                // surname gives "Ann", and both missing gives an empty name.
                parsed.displayName = $"{parsed.firstName} {parsed.lastName}".Trim();
            }

            return parsed;
        }

        private static IEnumerable<XElement> Named(XElement scope, string name)
        {
            // Compares local names only, so namespace prefixes are ignored.
            return scope.DescendantsAndSelf().Where(e => string.Equals(e.Name.LocalName, name, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// The first of the names found as an attribute, else as a direct child element; empty if none.
        /// </summary>
        private static string Value(XElement element, params string[] names)
        {
            // Each name is tried as an attribute, then as a child, before the next name, so an
            // earlier name wins over a later one.
            foreach (string name in names)
            {
                XAttribute attribute = element.Attributes().FirstOrDefault(a => string.Equals(a.Name.LocalName, name, StringComparison.OrdinalIgnoreCase));
                if (attribute != null) return attribute.Value.Trim();

                XElement child = element.Elements().FirstOrDefault(c => string.Equals(c.Name.LocalName, name, StringComparison.OrdinalIgnoreCase));
                if (child != null && !child.HasElements) return child.Value.Trim();
            }

            return string.Empty;
        }

        /// <summary>
        /// Reads true/false, 1/0, yes/no or a hand (Right/Left); anything else gives the default.
        /// </summary>
        private static bool Flag(XElement element, bool defaultValue, params string[] names)
        {
            // A missing field reads as empty and falls to the default; Bats="Left" gives false.
            switch (Value(element, names).ToLowerInvariant())
            {
                case "true": case "1": case "yes": case "y": case "right": case "r":
                    return true;
                case "false": case "0": case "no": case "n": case "left": case "l":
                    return false;
                default:
                    return defaultValue;
            }
        }
    }
}
