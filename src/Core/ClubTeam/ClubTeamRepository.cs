/*
 * Keeps the club, team and player records in one JSON file under Unity's persistent data folder,
 * with a static in-memory cache that every public method works on. Each mutator follows the same
 * path: LoadDatabase returns the cached database, the method validates its inputs, edits the lists
 * in place, then calls SaveDatabase. SaveDatabase normalizes, stamps the time, writes the whole
 * file and raises DatabaseChanged. Because callers change the cached object directly, validation
 * comes before any field is assigned wherever a throw must leave the cache as it was. The query
 * methods filter the same cache by active flags, ids, names and sport, all compared
 * case-insensitively.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace JalriTor.Core.ClubTeam
{
    /// <summary>
    /// Static and not thread-aware: every caller shares one cached database object and one file.
    /// </summary>
    public static class ClubTeamRepository
    {
        /// <summary>
        /// The file sits directly under Application.persistentDataPath; see GetFilePath.
        /// </summary>
        private const string FileName = "club_team_data.json";

        /// <summary>
        /// Null until the first LoadDatabase call, and again after ClearCache. Once set, it is the
        /// same object handed to callers, so changes they make to it are visible to later loads
        /// before any save.
        /// </summary>
        private static ClubTeamDatabase _cache;
        // Set while the file could be neither read nor copied aside; saves leave it alone then.
        private static bool _unreadableFileNotCopied;

        /// <summary>
        /// Raised after a successful write unless the caller passes notify false. It is not raised
        /// when a save is refused.
        /// </summary>
        public static event Action DatabaseChanged;

        /// <summary>
        /// Returns the cached database if there is one; otherwise it reads and normalizes the file.
        /// A missing file yields an empty database that is cached but not written, so the file
        /// appears only on the first save.
        /// </summary>
        public static ClubTeamDatabase LoadDatabase()
        {
            if (_cache != null)
            {
                return _cache;
            }

            string path = GetFilePath();
            if (!File.Exists(path))
            {
                _cache = CreateEmptyDatabase();
                return _cache;
            }

            try
            {
                string json = File.ReadAllText(path);
                // An empty or whitespace file and JSON that deserializes to null both give an
                // empty database instead of an exception.
                _cache = string.IsNullOrWhiteSpace(json)
                    ? CreateEmptyDatabase()
                    : JsonUtility.FromJson<ClubTeamDatabase>(json) ?? CreateEmptyDatabase();
            }
            catch (Exception ex)
            {
                // Load errors are logged and swallowed. The bad file is first copied aside, since
                // the next save replaces it with the empty database.
                Debug.LogWarning("ClubTeamRepository: failed to load database from '" + path + "'. " + ex.Message);
                // Built before the copy so the copy-failure branch can return it without caching
                // it.
                ClubTeamDatabase empty = CreateEmptyDatabase();
                try
                {
                    // The copy overwrites any earlier copy with the same name, so only the most
                    // recent unreadable file is kept.
                    File.Copy(path, path + ".unreadable", true);
                }
                catch (Exception copyEx)
                {
                    // When the file cannot be copied, the empty database is not cached, so the
                    // next call reads the file again, and no save overwrites the file until then.
                    Debug.LogWarning("ClubTeamRepository: failed to copy unreadable database. " + copyEx.Message);
                    _unreadableFileNotCopied = true;
                    return empty;
                }

                // Reached only after the copy succeeded. From here on, saves may overwrite the
                // original file.
                _cache = empty;
            }

            // Any path that reaches this line has a usable cache: a parsed file, an empty file, or
            // an unreadable file that has been copied aside. So the save guard is lifted.
            _unreadableFileNotCopied = false;

            // Fills null lists and ownership fields so later code can rely on non-null clubs,
            // teams and players lists.
            NormalizeDatabase(_cache);
            return _cache;
        }

        /// <summary>
        /// Replaces the cache with the given database, or with an empty one when null is passed,
        /// and writes the whole file. Nothing is merged with what is already on disk.
        /// </summary>
        public static void SaveDatabase(ClubTeamDatabase database, bool notify = true)
        {
            // The guard holds only while the unreadable file is still there. Once the file is
            // deleted, saves go ahead. A refused save changes neither the cache nor the file, and
            // DatabaseChanged is not raised.
            if (_unreadableFileNotCopied && File.Exists(GetFilePath()))
            {
                Debug.LogWarning("ClubTeamRepository: the database file could not be read or copied aside, so it is not overwritten.");
                return;
            }

            _cache = database ?? CreateEmptyDatabase();
            NormalizeDatabase(_cache);
            // The "o" format writes an ISO 8601 round-trip timestamp in UTC. It is set on every
            // save, even when no record changed.
            _cache.lastUpdatedUtc = DateTime.UtcNow.ToString("o");

            string path = GetFilePath();
            string directory = Path.GetDirectoryName(path);
            // Creates the persistent data folder if it is missing, so WriteAllText does not fail
            // on the first save.
            if (!string.IsNullOrWhiteSpace(directory) && !Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }

            // The second argument asks JsonUtility for indented output.
            string json = JsonUtility.ToJson(_cache, true);
            File.WriteAllText(path, json);

            if (notify)
            {
                DatabaseChanged?.Invoke();
            }
        }

        /// <summary>
        /// Forces the next LoadDatabase to read the file again. Objects handed out earlier keep
        /// their values but are no longer the cache.
        /// </summary>
        public static void ClearCache()
        {
            _cache = null;
        }

        /// <summary>
        /// Names are trimmed before use. "  Lions " is stored as "Lions", and a name that is only
        /// whitespace throws.
        /// </summary>
        public static ClubRecord CreateClub(string name, string country, string region, string ownershipKey = "")
        {
            string normalizedName = Safe(name);
            if (string.IsNullOrWhiteSpace(normalizedName))
            {
                throw new InvalidOperationException("Club name is required.");
            }

            ClubTeamDatabase db = LoadDatabase();
            // Uniqueness applies only among active clubs and ignores case. An inactive "lions"
            // does not block a new "Lions", but an active "LIONS" does.
            if (db.clubs.Any(c => c != null && c.isActive && string.Equals(Safe(c.name), normalizedName, StringComparison.OrdinalIgnoreCase)))
            {
                throw new InvalidOperationException("A club with that name already exists.");
            }

            // With no ownership key given, the key is the first 12 of the 32 hex digits of a new
            // GUID. The club is marked active and owned by the local client.
            var record = new ClubRecord
            {
                id = Guid.NewGuid().ToString("N"),
                name = normalizedName,
                country = Safe(country),
                region = Safe(region),
                ownershipKey = string.IsNullOrWhiteSpace(ownershipKey) ? Guid.NewGuid().ToString("N").Substring(0, 12) : Safe(ownershipKey),
                isActive = true,
                isOwnedByLocalClient = true
            };

            db.clubs.Add(record);
            SaveDatabase(db);
            return record;
        }

        /// <summary>
        /// The club is looked up by id whether it is active or not, so this can also reactivate or
        /// deactivate a club through isActive.
        /// </summary>
        public static ClubRecord UpdateClub(string clubId, string name, string country, string region, string ownershipKey = "", bool isActive = true)
        {
            ClubTeamDatabase db = LoadDatabase();
            ClubRecord record = db.clubs.FirstOrDefault(c => c != null && string.Equals(c.id, clubId, StringComparison.OrdinalIgnoreCase));
            if (record == null)
            {
                throw new InvalidOperationException("Club not found.");
            }

            string normalizedName = Safe(name);
            if (string.IsNullOrWhiteSpace(normalizedName))
            {
                throw new InvalidOperationException("Club name is required.");
            }

            // Same duplicate-name rule as CreateClub, except the club being edited is left out so
            // it can keep its own name.
            if (db.clubs.Any(c => c != null && !string.Equals(c.id, clubId, StringComparison.OrdinalIgnoreCase) && c.isActive && string.Equals(Safe(c.name), normalizedName, StringComparison.OrdinalIgnoreCase)))
            {
                throw new InvalidOperationException("A club with that name already exists.");
            }

            record.name = normalizedName;
            record.country = Safe(country);
            record.region = Safe(region);
            // A blank ownership key keeps the stored one, so the key can be changed but never
            // cleared through this method.
            record.ownershipKey = string.IsNullOrWhiteSpace(ownershipKey) ? record.ownershipKey : Safe(ownershipKey);
            record.isActive = isActive;

            SaveDatabase(db);
            return record;
        }

        /// <summary>
        /// Deletion cascades. Teams and players whose clubId matches are removed too, not just
        /// deactivated.
        /// </summary>
        public static bool DeleteClub(string clubId)
        {
            ClubTeamDatabase db = LoadDatabase();
            int original = db.clubs.Count;

            db.clubs.RemoveAll(c => c != null && string.Equals(c.id, clubId, StringComparison.OrdinalIgnoreCase));
            db.teams.RemoveAll(t => t != null && string.Equals(t.clubId, clubId, StringComparison.OrdinalIgnoreCase));
            db.players.RemoveAll(p => p != null && string.Equals(p.clubId, clubId, StringComparison.OrdinalIgnoreCase));

            // The result is decided by whether a club record was removed. Only then is the
            // database saved and true returned.
            if (db.clubs.Count == original)
            {
                return false;
            }

            SaveDatabase(db);
            return true;
        }

        /// <summary>
        /// All three inputs are trimmed before they are checked. The club must exist and be active.
        /// </summary>
        public static TeamRecord CreateTeam(string clubId, string teamName, string shortName, string sport)
        {
            string normalizedClubId = Safe(clubId);
            string normalizedTeamName = Safe(teamName);
            string normalizedSport = NormalizeSport(sport);

            if (string.IsNullOrWhiteSpace(normalizedClubId))
            {
                throw new InvalidOperationException("Select a club first.");
            }

            if (string.IsNullOrWhiteSpace(normalizedTeamName))
            {
                throw new InvalidOperationException("Team name is required.");
            }

            if (string.IsNullOrWhiteSpace(normalizedSport))
            {
                throw new InvalidOperationException("Sport is required.");
            }

            ClubTeamDatabase db = LoadDatabase();
            if (!db.clubs.Any(c => c != null && c.isActive && string.Equals(c.id, normalizedClubId, StringComparison.OrdinalIgnoreCase)))
            {
                throw new InvalidOperationException("Selected club no longer exists.");
            }

            // A team counts as a duplicate only when club, name and sport all match an active
            // team, ignoring case. The same name under another sport is allowed.
            if (db.teams.Any(t => t != null && t.isActive &&
                string.Equals(t.clubId, normalizedClubId, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(Safe(t.name), normalizedTeamName, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(NormalizeSport(t.sport), normalizedSport, StringComparison.OrdinalIgnoreCase)))
            {
                throw new InvalidOperationException("That team already exists for this club and sport.");
            }

            // New teams are owned by their own club, so ownerClubId starts equal to clubId.
            var team = new TeamRecord
            {
                id = Guid.NewGuid().ToString("N"),
                clubId = normalizedClubId,
                name = normalizedTeamName,
                shortName = Safe(shortName),
                sport = normalizedSport,
                isOwnedByClubOwner = true,
                ownerClubId = normalizedClubId,
                isActive = true
            };

            db.teams.Add(team);
            SaveDatabase(db);
            return team;
        }

        /// <summary>
        /// There is no duplicate check here and no check that the club exists. The team is found by
        /// id whether it is active or not.
        /// </summary>
        public static TeamRecord UpdateTeam(string teamId, string clubId, string teamName, string shortName, string sport, bool isActive = true)
        {
            ClubTeamDatabase db = LoadDatabase();
            TeamRecord team = db.teams.FirstOrDefault(t => t != null && string.Equals(t.id, teamId, StringComparison.OrdinalIgnoreCase));
            if (team == null)
            {
                throw new InvalidOperationException("Team not found.");
            }

            string normalizedClubId = Safe(clubId);
            string normalizedTeamName = Safe(teamName);
            string normalizedSport = NormalizeSport(sport);

            if (string.IsNullOrWhiteSpace(normalizedClubId))
            {
                throw new InvalidOperationException("Select a club first.");
            }

            if (string.IsNullOrWhiteSpace(normalizedTeamName))
            {
                throw new InvalidOperationException("Team name is required.");
            }

            if (string.IsNullOrWhiteSpace(normalizedSport))
            {
                throw new InvalidOperationException("Sport is required.");
            }

            // The four fields are assigned only after all three required values have been checked,
            // so a throw leaves the cached team as it was.
            team.clubId = normalizedClubId;
            team.name = normalizedTeamName;
            team.shortName = Safe(shortName);
            team.sport = normalizedSport;
            team.isActive = isActive;

            // Players on this team follow it to the new club. A player's sport is filled from the
            // team only when it is blank, so a player with a sport of its own keeps it.
            foreach (PlayerRecord player in db.players.Where(p => p != null && string.Equals(p.teamId, team.id, StringComparison.OrdinalIgnoreCase)))
            {
                player.clubId = normalizedClubId;
                if (string.IsNullOrWhiteSpace(player.sport))
                {
                    player.sport = normalizedSport;
                }
            }

            SaveDatabase(db);
            return team;
        }

        /// <summary>
        /// Removes the team and every player whose teamId matches, then saves only if a team record
        /// was actually removed.
        /// </summary>
        public static bool DeleteTeam(string teamId)
        {
            ClubTeamDatabase db = LoadDatabase();
            int original = db.teams.Count;
            db.teams.RemoveAll(t => t != null && string.Equals(t.id, teamId, StringComparison.OrdinalIgnoreCase));
            db.players.RemoveAll(p => p != null && string.Equals(p.teamId, teamId, StringComparison.OrdinalIgnoreCase));

            if (db.teams.Count == original)
            {
                return false;
            }

            SaveDatabase(db);
            return true;
        }

        /// <summary>
        /// The club id and sport may be left blank. They then come from the selected team, which
        /// must be active.
        /// </summary>
        public static PlayerRecord CreatePlayer(string clubId, string teamId, string sport, string firstName, string lastName, string displayName, string profileImageUrl = "")
        {
            ClubTeamDatabase db = LoadDatabase();
            string normalizedTeamId = Safe(teamId);
            string normalizedClubId = Safe(clubId);
            string normalizedSport = NormalizeSport(sport);

            if (string.IsNullOrWhiteSpace(normalizedTeamId))
            {
                throw new InvalidOperationException("Select a team first.");
            }

            // Matching is by id among active teams only, so an inactive team gives the same error
            // as a missing one.
            TeamRecord team = db.teams.FirstOrDefault(t => t != null && t.isActive && string.Equals(t.id, normalizedTeamId, StringComparison.OrdinalIgnoreCase));
            if (team == null)
            {
                throw new InvalidOperationException("Selected team no longer exists.");
            }

            // ownerClubId is always the team's club, even when a different clubId is passed and
            // stored in clubId.
            var player = new PlayerRecord
            {
                id = Guid.NewGuid().ToString("N"),
                clubId = string.IsNullOrWhiteSpace(normalizedClubId) ? team.clubId : normalizedClubId,
                teamId = team.id,
                sport = string.IsNullOrWhiteSpace(normalizedSport) ? NormalizeSport(team.sport) : normalizedSport,
                firstName = Safe(firstName),
                lastName = Safe(lastName),
                displayName = Safe(displayName),
                profileImageUrl = Safe(profileImageUrl),
                sportsPlayed = new List<string>(),
                isOwnedByClubOwner = true,
                ownerClubId = team.clubId,
                isActive = true
            };

            // The sportsPlayed list starts empty and gets the player's sport, unless that sport is
            // blank.
            AddPlayerSport(player, player.sport);

            if (string.IsNullOrWhiteSpace(player.GetResolvedDisplayName()))
            {
                throw new InvalidOperationException("Player name is required.");
            }

            string resolvedName = player.GetResolvedDisplayName();
            // Duplicates are judged by resolved display name among the team's active players,
            // ignoring case. An inactive player with the same name does not block creation.
            if (db.players.Any(p => p != null && p.isActive &&
                string.Equals(p.teamId, team.id, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(p.GetResolvedDisplayName(), resolvedName, StringComparison.OrdinalIgnoreCase)))
            {
                throw new InvalidOperationException("That player already exists in the team.");
            }

            db.players.Add(player);
            SaveDatabase(db);
            return player;
        }

        /// <summary>
        /// Brings one team and its roster in line with a list of drafts. It finds the team, or
        /// creates it, then matches each draft to an existing player by id or by name. Matched
        /// players are updated or reactivated, the rest are created, and players left out are
        /// optionally deactivated. The returned counts show what happened to each player.
        /// </summary>
        public static TeamRosterUpsertResult UpsertTeamRoster(
            string clubId,
            string teamId,
            string teamName,
            string shortName,
            string sport,
            IEnumerable<PlayerRosterEntryDraft> playerDrafts,
            bool deactivateMissingPlayers = true)
        {
            ClubTeamDatabase db = LoadDatabase();
            string normalizedClubId = Safe(clubId);
            string normalizedTeamId = Safe(teamId);
            string normalizedTeamName = Safe(teamName);
            string normalizedShortName = Safe(shortName);
            string normalizedSport = NormalizeSport(sport);

            if (string.IsNullOrWhiteSpace(normalizedClubId))
            {
                throw new InvalidOperationException("Select a club first.");
            }

            if (string.IsNullOrWhiteSpace(normalizedTeamName))
            {
                throw new InvalidOperationException("Team name is required.");
            }

            if (string.IsNullOrWhiteSpace(normalizedSport))
            {
                throw new InvalidOperationException("Sport is required.");
            }

            ClubRecord club = db.clubs.FirstOrDefault(c => c != null && c.isActive && string.Equals(c.id, normalizedClubId, StringComparison.OrdinalIgnoreCase));
            if (club == null)
            {
                throw new InvalidOperationException("Selected club no longer exists.");
            }

            // Empty drafts are rejected before the team is created or changed in memory, so a
            // rejected call leaves the cache as it was.
            List<PlayerRosterEntryDraft> draftList = NormalizeRosterDrafts(playerDrafts).ToList();
            // The count is taken after normalization, so a list made only of nulls, blank names or
            // repeats of one name still reduces to its usable entries.
            if (draftList.Count <= 0)
            {
                throw new InvalidOperationException("Add at least one player to the roster.");
            }

            // The team is found first by id, whether active or not. If none matches, the search
            // falls back to club, name and sport, so a roster sent without an id still reaches the
            // team that already has that name.
            TeamRecord team = db.teams.FirstOrDefault(t => t != null && string.Equals(t.id, normalizedTeamId, StringComparison.OrdinalIgnoreCase));
            if (team == null)
            {
                team = db.teams.FirstOrDefault(t => t != null &&
                    string.Equals(t.clubId, normalizedClubId, StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(Safe(t.name), normalizedTeamName, StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(NormalizeSport(t.sport), normalizedSport, StringComparison.OrdinalIgnoreCase));
            }

            // No match at all means a new active team owned by the club. It is added to the list
            // here and is saved with the players at the end.
            if (team == null)
            {
                team = new TeamRecord
                {
                    id = Guid.NewGuid().ToString("N"),
                    clubId = normalizedClubId,
                    name = normalizedTeamName,
                    shortName = normalizedShortName,
                    sport = normalizedSport,
                    isOwnedByClubOwner = true,
                    ownerClubId = normalizedClubId,
                    isActive = true
                };
                db.teams.Add(team);
            }
            else
            {
                // The conflict check leaves out the matched team, so it can keep its name. It
                // fails only when another active team of the same club already has the new name
                // and sport.
                if (db.teams.Any(t => t != null &&
                    !string.Equals(t.id, team.id, StringComparison.OrdinalIgnoreCase) &&
                    t.isActive &&
                    string.Equals(t.clubId, normalizedClubId, StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(Safe(t.name), normalizedTeamName, StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(NormalizeSport(t.sport), normalizedSport, StringComparison.OrdinalIgnoreCase)))
                {
                    throw new InvalidOperationException("That team already exists for this club and sport.");
                }

                // An existing team is always reactivated and its owner is reset to the club, even
                // if it was found only by id under another club.
                team.clubId = normalizedClubId;
                team.name = normalizedTeamName;
                team.shortName = normalizedShortName;
                team.sport = normalizedSport;
                team.ownerClubId = normalizedClubId;
                team.isOwnedByClubOwner = true;
                team.isActive = true;
            }

            // The club and team fields are filled now. The five player counters start at their
            // defaults and are raised in the loop below.
            TeamRosterUpsertResult result = new TeamRosterUpsertResult
            {
                clubId = club.id,
                clubName = club.name,
                teamId = team.id,
                teamName = team.name
            };

            // This snapshot of the team's players is taken before any draft is applied or created,
            // so newly created players are never considered for deactivation.
            List<PlayerRecord> existingPlayers = db.players
                .Where(p => p != null && string.Equals(p.teamId, team.id, StringComparison.OrdinalIgnoreCase))
                .ToList();

            // Players without an id are left out. Only this team's players are in the map, so a
            // draft whose playerId belongs to another team falls back to matching by name.
            Dictionary<string, PlayerRecord> existingById = existingPlayers
                .Where(p => !string.IsNullOrWhiteSpace(p.id))
                .ToDictionary(p => p.id, p => p, StringComparer.OrdinalIgnoreCase);

            // When several players on the team share a resolved name, ignoring case, only the
            // first in list order can be matched by name.
            Dictionary<string, PlayerRecord> existingByName = existingPlayers
                .Where(p => !string.IsNullOrWhiteSpace(p.GetResolvedDisplayName()))
                .GroupBy(p => p.GetResolvedDisplayName(), StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

            // The two sets drive deactivation: a player stays untouched if it was matched or if
            // its name is among the draft names.
            HashSet<string> processedPlayerIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            HashSet<string> desiredPlayerNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (PlayerRosterEntryDraft draft in draftList)
            {
                string resolvedName = draft.GetResolvedDisplayName();
                desiredPlayerNames.Add(resolvedName);

                PlayerRecord matchedPlayer = null;
                // Id matching is tried first. It lets a draft rename a player, because the old
                // name does not have to match.
                if (!string.IsNullOrWhiteSpace(draft.playerId))
                {
                    existingById.TryGetValue(draft.playerId, out matchedPlayer);
                }

                if (matchedPlayer == null)
                {
                    existingByName.TryGetValue(resolvedName, out matchedPlayer);
                }

                if (matchedPlayer != null)
                {
                    processedPlayerIds.Add(matchedPlayer.id);
                    bool wasActiveBefore = matchedPlayer.isActive;
                    bool changed = ApplyRosterDraftToPlayer(matchedPlayer, draft, club.id, team.id, normalizedSport);
                    // Each matched player is counted once. Reactivated takes precedence over
                    // updated: a player that goes from inactive to active counts as reactivated
                    // even if other fields changed too.
                    if (!wasActiveBefore && matchedPlayer.isActive)
                    {
                        result.reactivatedPlayers++;
                    }
                    else if (changed)
                    {
                        result.updatedPlayers++;
                    }
                    else
                    {
                        result.unchangedPlayers++;
                    }

                    continue;
                }

                // The draft decides whether a new player starts active. New players always take
                // the team's normalized sport, not a sport of their own.
                PlayerRecord createdPlayer = new PlayerRecord
                {
                    id = Guid.NewGuid().ToString("N"),
                    clubId = club.id,
                    teamId = team.id,
                    sport = normalizedSport,
                    firstName = Safe(draft.firstName),
                    lastName = Safe(draft.lastName),
                    displayName = Safe(draft.displayName),
                    profileImageUrl = Safe(draft.profileImageUrl),
                    sportsPlayed = new List<string>(),
                    isOwnedByClubOwner = true,
                    ownerClubId = club.id,
                    isActive = draft.isActive
                };
                AddPlayerSport(createdPlayer, createdPlayer.sport);
                db.players.Add(createdPlayer);
                result.createdPlayers++;
            }

            // With deactivation on, an active player that no draft matched and whose name no draft
            // uses is set inactive. Players are never removed. Example: existing active A and C,
            // inactive B; drafts A unchanged, B active, D. Then A counts unchanged, B reactivated,
            // D created and C deactivated.
            if (deactivateMissingPlayers)
            {
                foreach (PlayerRecord existingPlayer in existingPlayers)
                {
                    string existingName = existingPlayer.GetResolvedDisplayName();
                    bool isProcessed = processedPlayerIds.Contains(existingPlayer.id);
                    bool matchesDesiredName = !string.IsNullOrWhiteSpace(existingName) && desiredPlayerNames.Contains(existingName);
                    if (!isProcessed && !matchesDesiredName && existingPlayer.isActive)
                    {
                        existingPlayer.isActive = false;
                        result.deactivatedPlayers++;
                    }
                }
            }

            // One save covers the team and all player changes, so DatabaseChanged is raised once
            // per call.
            SaveDatabase(db);
            return result;
        }

        /// <summary>
        /// The player is found by id whether active or not. Club, team and sport are stored as
        /// given, after trimming, without checking that they exist.
        /// </summary>
        public static PlayerRecord UpdatePlayer(string playerId, string clubId, string teamId, string sport, string firstName, string lastName, string displayName, string profileImageUrl = "", bool isActive = true)
        {
            ClubTeamDatabase db = LoadDatabase();
            PlayerRecord player = db.players.FirstOrDefault(p => p != null && string.Equals(p.id, playerId, StringComparison.OrdinalIgnoreCase));
            if (player == null)
            {
                throw new InvalidOperationException("Player not found.");
            }

            // The check comes before the fields are set, so a throw leaves the cached record as it was.
            PlayerRecord nameCheck = new PlayerRecord { firstName = Safe(firstName), lastName = Safe(lastName), displayName = Safe(displayName) };
            if (string.IsNullOrWhiteSpace(nameCheck.GetResolvedDisplayName()))
            {
                throw new InvalidOperationException("Player name is required.");
            }

            // The caller's values replace every field, including a blank sport. sportsPlayed only
            // ever grows, so earlier sports stay listed.
            player.clubId = Safe(clubId);
            player.teamId = Safe(teamId);
            player.sport = NormalizeSport(sport);
            player.firstName = Safe(firstName);
            player.lastName = Safe(lastName);
            player.displayName = Safe(displayName);
            player.profileImageUrl = Safe(profileImageUrl);
            player.isActive = isActive;
            EnsurePlayerSportsList(player);
            AddPlayerSport(player, player.sport);

            SaveDatabase(db);
            return player;
        }

        /// <summary>
        /// Removes the player record outright. The result is false and nothing is saved when no id
        /// matched.
        /// </summary>
        public static bool DeletePlayer(string playerId)
        {
            ClubTeamDatabase db = LoadDatabase();
            int original = db.players.Count;
            db.players.RemoveAll(p => p != null && string.Equals(p.id, playerId, StringComparison.OrdinalIgnoreCase));

            if (db.players.Count == original)
            {
                return false;
            }

            SaveDatabase(db);
            return true;
        }

        /// <summary>
        /// Imports one club's teams and players from a TCS XML file. Every imported team is treated
        /// as a cricket team. Parsing happens before the database is loaded, so a file that yields
        /// no data or no teams throws without touching the cache.
        /// </summary>
        public static TcsImportResult ImportTcsPlayersXml(string filePath, string preferredClubId = "")
        {
            TcsImportedClubData parsed = TcsPlayersXmlImporter.Parse(filePath);
            if (parsed == null)
            {
                throw new InvalidOperationException("No import data was found in the selected TCS XML file.");
            }

            if (parsed.teams == null || parsed.teams.Count <= 0)
            {
                throw new InvalidOperationException("No teams were found in the selected TCS XML file.");
            }

            ClubTeamDatabase db = LoadDatabase();
            TcsImportResult result = new TcsImportResult();
            ClubRecord targetClub = null;

            // The target club is chosen in order: the preferred id, whether active or not; then an
            // existing club with the imported name; then a new club.
            string normalizedPreferredClubId = Safe(preferredClubId);
            if (!string.IsNullOrWhiteSpace(normalizedPreferredClubId))
            {
                targetClub = db.clubs.FirstOrDefault(c => c != null && string.Equals(c.id, normalizedPreferredClubId, StringComparison.OrdinalIgnoreCase));
            }

            if (targetClub == null)
            {
                string importedClubName = Safe(parsed.clubName);
                if (!string.IsNullOrWhiteSpace(importedClubName))
                {
                    targetClub = db.clubs.FirstOrDefault(c => c != null && string.Equals(Safe(c.name), importedClubName, StringComparison.OrdinalIgnoreCase));
                }
            }

            // A new club is named "Imported Club" when the file gives no club name. It gets no
            // ownership key here, so NormalizeDatabase marks it owned by the local client at save.
            if (targetClub == null)
            {
                targetClub = new ClubRecord
                {
                    id = Guid.NewGuid().ToString("N"),
                    name = string.IsNullOrWhiteSpace(Safe(parsed.clubName)) ? "Imported Club" : Safe(parsed.clubName),
                    country = Safe(parsed.country),
                    region = Safe(parsed.region),
                    isActive = true,
                    isOwnedByLocalClient = true
                };
                db.clubs.Add(targetClub);
            }
            else
            {
                // For an existing club only blank country and region are filled from the file.
                // Values already set are kept, and the club is reactivated.
                if (string.IsNullOrWhiteSpace(targetClub.country) && !string.IsNullOrWhiteSpace(parsed.country))
                {
                    targetClub.country = Safe(parsed.country);
                }

                if (string.IsNullOrWhiteSpace(targetClub.region) && !string.IsNullOrWhiteSpace(parsed.region))
                {
                    targetClub.region = Safe(parsed.region);
                }

                targetClub.isActive = true;
            }

            result.targetClubId = targetClub.id;
            result.targetClubName = targetClub.name;

            // Parsed teams that are null or have a blank name are skipped silently and do not
            // appear in the counts or in touchedTeamNames.
            foreach (TcsImportedTeamData parsedTeam in parsed.teams)
            {
                if (parsedTeam == null)
                {
                    continue;
                }

                string teamName = Safe(parsedTeam.teamName);
                if (string.IsNullOrWhiteSpace(teamName))
                {
                    continue;
                }

                // An existing team matches on club, name and a sport of "Cricket", ignoring case.
                // A same-named team under another sport is left alone and a new cricket team is
                // created beside it.
                TeamRecord team = db.teams.FirstOrDefault(t =>
                    t != null &&
                    string.Equals(t.clubId, targetClub.id, StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(NormalizeSport(t.sport), ClubTeamRepository.NormalizeSport("Cricket"), StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(Safe(t.name), teamName, StringComparison.OrdinalIgnoreCase));

                if (team == null)
                {
                    team = new TeamRecord
                    {
                        id = Guid.NewGuid().ToString("N"),
                        clubId = targetClub.id,
                        name = teamName,
                        shortName = Safe(parsedTeam.shortName),
                        sport = "Cricket",
                        isOwnedByClubOwner = true,
                        ownerClubId = targetClub.id,
                        isActive = true
                    };
                    db.teams.Add(team);
                    result.createdTeams++;
                }
                else
                {
                    // A blank short name in the file keeps the stored one. Matched teams are
                    // counted as updated even if nothing changed.
                    team.shortName = string.IsNullOrWhiteSpace(Safe(parsedTeam.shortName)) ? team.shortName : Safe(parsedTeam.shortName);
                    team.sport = "Cricket";
                    team.isActive = true;
                    result.updatedTeams++;
                }

                // Unlike the roster upsert, the import replaces players rather than merging: every
                // player on the team, active or not, is removed and counted before the file's
                // players are added. If two parsed teams share a name, the second finds the team
                // the first produced and replaces its players again.
                List<PlayerRecord> existingPlayers = db.players.Where(p => p != null && string.Equals(p.teamId, team.id, StringComparison.OrdinalIgnoreCase)).ToList();
                result.removedPlayers += existingPlayers.Count;
                db.players.RemoveAll(p => p != null && string.Equals(p.teamId, team.id, StringComparison.OrdinalIgnoreCase));

                HashSet<string> seenPlayerNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (TcsImportedPlayerData parsedPlayer in parsedTeam.players ?? Enumerable.Empty<TcsImportedPlayerData>())
                {
                    if (parsedPlayer == null)
                    {
                        continue;
                    }

                    string displayName = Safe(parsedPlayer.displayName);
                    // Within one team the first player with a given display name wins, ignoring
                    // case. Players with blank display names are dropped.
                    if (string.IsNullOrWhiteSpace(displayName) || !seenPlayerNames.Add(displayName))
                    {
                        continue;
                    }

                    // The file's right-hand flags map to "Right" when true and "Left" when false
                    // for both batting and bowling. picturePath is stored as the profile image
                    // URL.
                    PlayerRecord player = new PlayerRecord
                    {
                        id = Guid.NewGuid().ToString("N"),
                        clubId = targetClub.id,
                        teamId = team.id,
                        sport = "Cricket",
                        firstName = Safe(parsedPlayer.firstName),
                        lastName = Safe(parsedPlayer.lastName),
                        displayName = displayName,
                        profileImageUrl = Safe(parsedPlayer.picturePath),
                        isActive = true,
                        isKeeper = parsedPlayer.keeper,
                        battingHand = parsedPlayer.battingRight ? "Right" : "Left",
                        bowlingHand = parsedPlayer.bowlingRight ? "Right" : "Left",
                        bowlingStyle = Safe(parsedPlayer.bowlingStyle),
                        gender = Safe(parsedPlayer.sex),
                        dateOfBirth = Safe(parsedPlayer.dateOfBirth),
                        sportsPlayed = new List<string>(),
                        isOwnedByClubOwner = true,
                        ownerClubId = targetClub.id
                    };
                    AddPlayerSport(player, player.sport);
                    db.players.Add(player);
                    result.importedPlayers++;
                }

                // The stored team name is recorded, so an existing team keeps the casing it
                // already had.
                result.touchedTeamNames.Add(team.name);
            }

            SaveDatabase(db);
            return result;
        }

        /// <summary>
        /// Clubs with blank names are hidden even when active. Sorting uses the default string
        /// comparison on name.
        /// </summary>
        public static List<ClubRecord> GetActiveClubs()
        {
            ClubTeamDatabase db = LoadDatabase();
            return db.clubs.Where(c => c != null && c.isActive && !string.IsNullOrWhiteSpace(c.name)).OrderBy(c => c.name).ToList();
        }

        public static List<TeamRecord> GetActiveTeams()
        {
            ClubTeamDatabase db = LoadDatabase();
            return db.teams.Where(t => t != null && t.isActive && !string.IsNullOrWhiteSpace(t.name)).OrderBy(t => t.name).ToList();
        }

        /// <summary>
        /// A blank sport means any sport. Otherwise the team's trimmed sport must match, ignoring
        /// case.
        /// </summary>
        public static List<TeamRecord> GetTeamsForClub(string clubId, string sport = "")
        {
            ClubTeamDatabase db = LoadDatabase();
            string normalizedClubId = Safe(clubId);
            string normalizedSport = NormalizeSport(sport);

            return db.teams
                .Where(t => t != null && t.isActive)
                .Where(t => string.Equals(t.clubId, normalizedClubId, StringComparison.OrdinalIgnoreCase))
                .Where(t => string.IsNullOrWhiteSpace(normalizedSport) || string.Equals(NormalizeSport(t.sport), normalizedSport, StringComparison.OrdinalIgnoreCase))
                .OrderBy(t => t.name)
                .ToList();
        }

        /// <summary>
        /// The team id is trimmed before matching, and only active players are returned, sorted by
        /// resolved display name.
        /// </summary>
        public static List<PlayerRecord> GetPlayersForTeam(string teamId)
        {
            ClubTeamDatabase db = LoadDatabase();
            string normalizedTeamId = Safe(teamId);
            return db.players
                .Where(p => p != null && p.isActive)
                .Where(p => string.Equals(p.teamId, normalizedTeamId, StringComparison.OrdinalIgnoreCase))
                .OrderBy(p => p.GetResolvedDisplayName())
                .ToList();
        }

        /// <summary>
        /// Counts distinct non-blank resolved names, ignoring case, so two active players named
        /// "Sam" on one team count once.
        /// </summary>
        public static int GetActivePlayerCountForTeam(string teamId)
        {
            return GetPlayersForTeam(teamId)
                .Select(p => p.GetResolvedDisplayName())
                .Where(n => !string.IsNullOrWhiteSpace(n))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Count();
        }

        /// <summary>
        /// Lists the teams ready to play a sport: each must be active, belong to an active club and
        /// have enough distinct player names. A blank sport matches only teams whose sport is
        /// blank.
        /// </summary>
        public static List<EligibleManagedTeam> GetEligibleTeamsForSport(string sport, int minimumPlayers, bool requireExactPlayerCount = false)
        {
            sport = NormalizeSport(sport);
            ClubTeamDatabase db = LoadDatabase();

            // Only active clubs are in the map, so a team whose club is inactive or missing fails
            // the lookup below and is skipped.
            Dictionary<string, ClubRecord> clubsById = db.clubs
                .Where(c => c != null && c.isActive)
                .ToDictionary(c => c.id ?? string.Empty, c => c);

            List<TeamRecord> teams = db.teams
                .Where(t => t != null && t.isActive)
                .Where(t => string.Equals(NormalizeSport(t.sport), sport, StringComparison.OrdinalIgnoreCase))
                .ToList();

            List<PlayerRecord> players = db.players
                .Where(p => p != null && p.isActive)
                .ToList();

            List<EligibleManagedTeam> options = new List<EligibleManagedTeam>();
            foreach (TeamRecord team in teams)
            {
                if (string.IsNullOrWhiteSpace(team.id))
                {
                    continue;
                }

                if (!clubsById.TryGetValue(team.clubId ?? string.Empty, out ClubRecord club))
                {
                    continue;
                }

                // Players with a blank sport count toward any sport. Names are de-duplicated
                // ignoring case and sorted, so the list can be shown as it is.
                List<string> playerNames = players
                    .Where(p => string.Equals(p.teamId, team.id, StringComparison.OrdinalIgnoreCase))
                    .Where(p => string.Equals(NormalizeSport(p.sport), sport, StringComparison.OrdinalIgnoreCase) || string.IsNullOrWhiteSpace(p.sport))
                    .Select(p => p.GetResolvedDisplayName())
                    .Where(n => !string.IsNullOrWhiteSpace(n))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .Select(n => n)
                    .OrderBy(n => n)
                    .ToList();

                // With the exact flag, minimumPlayers is the only count accepted. Example with
                // minimumPlayers 11: a team with 12 names passes normally but is dropped when the
                // exact flag is set.
                if (requireExactPlayerCount)
                {
                    if (playerNames.Count != minimumPlayers)
                    {
                        continue;
                    }
                }
                else if (playerNames.Count < minimumPlayers)
                {
                    continue;
                }

                options.Add(new EligibleManagedTeam
                {
                    teamId = team.id,
                    teamName = team.name?.Trim() ?? string.Empty,
                    shortName = team.shortName?.Trim() ?? string.Empty,
                    clubId = club.id,
                    clubName = club.name?.Trim() ?? string.Empty,
                    sport = sport,
                    playerCount = playerNames.Count,
                    playerNames = playerNames
                });
            }

            // Sorted by club name and then team name, using the trimmed names stored on each
            // option.
            return options.OrderBy(t => t.clubName).ThenBy(t => t.teamName).ToList();
        }

        /// <summary>
        /// Reports the first missing setup step, in order: no named active club, no named active
        /// team of any sport, no such team for this sport, then no team eligible under the player
        /// rule. Ready comes only after all four checks pass.
        /// </summary>
        public static ClubTeamSetupReadiness GetSetupReadiness(string sport, int minimumPlayers, bool requireExactPlayerCount = false)
        {
            sport = NormalizeSport(sport);
            ClubTeamDatabase db = LoadDatabase();

            int activeClubs = db.clubs.Count(c => c != null && c.isActive && !string.IsNullOrWhiteSpace(c.name));
            if (activeClubs <= 0)
            {
                return ClubTeamSetupReadiness.NoClubs;
            }

            int activeTeams = db.teams.Count(t => t != null && t.isActive && !string.IsNullOrWhiteSpace(t.name));
            if (activeTeams <= 0)
            {
                return ClubTeamSetupReadiness.NoTeams;
            }

            int teamsForSport = db.teams.Count(t => t != null && t.isActive && !string.IsNullOrWhiteSpace(t.name) && string.Equals(NormalizeSport(t.sport), sport, StringComparison.OrdinalIgnoreCase));
            if (teamsForSport <= 0)
            {
                return ClubTeamSetupReadiness.NoTeamsForSport;
            }

            // The sport passed on has already been normalized, and GetEligibleTeamsForSport
            // normalizes it again with the same result.
            List<EligibleManagedTeam> eligible = GetEligibleTeamsForSport(sport, minimumPlayers, requireExactPlayerCount);
            if (eligible.Count <= 0)
            {
                return ClubTeamSetupReadiness.NoEligibleTeams;
            }

            return ClubTeamSetupReadiness.Ready;
        }

        public static string GetFilePath()
        {
            return Path.Combine(Application.persistentDataPath, FileName);
        }

        /// <summary>
        /// Only trims and turns blank into empty; case is kept. "  Cricket " becomes "Cricket", and
        /// comparisons elsewhere ignore case.
        /// </summary>
        public static string NormalizeSport(string sport)
        {
            return string.IsNullOrWhiteSpace(sport) ? string.Empty : sport.Trim();
        }

        private static void EnsurePlayerSportsList(PlayerRecord player)
        {
            if (player == null)
            {
                return;
            }

            if (player.sportsPlayed == null)
            {
                player.sportsPlayed = new List<string>();
            }
        }

        /// <summary>
        /// Adds the sport once, ignoring case, and keeps whichever casing was added first. A blank
        /// sport leaves the list as it is, but still ensures the list exists.
        /// </summary>
        private static void AddPlayerSport(PlayerRecord player, string sport)
        {
            if (player == null)
            {
                return;
            }

            EnsurePlayerSportsList(player);
            string normalizedSport = NormalizeSport(sport);
            if (string.IsNullOrWhiteSpace(normalizedSport))
            {
                return;
            }

            if (!player.sportsPlayed.Any(s => string.Equals(Safe(s), normalizedSport, StringComparison.OrdinalIgnoreCase)))
            {
                player.sportsPlayed.Add(normalizedSport);
            }
        }

        /// <summary>
        /// A lazy iterator, run once when UpsertTeamRoster calls ToList. It copies each draft with
        /// trimmed fields. Nulls, drafts whose resolved name is blank and later drafts repeating an
        /// earlier name, ignoring case, are dropped, so the first of "Ana" and "ana" is the one
        /// kept.
        /// </summary>
        private static IEnumerable<PlayerRosterEntryDraft> NormalizeRosterDrafts(IEnumerable<PlayerRosterEntryDraft> playerDrafts)
        {
            HashSet<string> seenNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (PlayerRosterEntryDraft draft in playerDrafts ?? Enumerable.Empty<PlayerRosterEntryDraft>())
            {
                if (draft == null)
                {
                    continue;
                }

                PlayerRosterEntryDraft normalized = new PlayerRosterEntryDraft
                {
                    draftId = Safe(draft.draftId),
                    playerId = Safe(draft.playerId),
                    firstName = Safe(draft.firstName),
                    lastName = Safe(draft.lastName),
                    displayName = Safe(draft.displayName),
                    profileImageUrl = Safe(draft.profileImageUrl),
                    isActive = draft.isActive
                };

                string resolvedName = normalized.GetResolvedDisplayName();
                if (string.IsNullOrWhiteSpace(resolvedName) || !seenNames.Add(resolvedName))
                {
                    continue;
                }

                yield return normalized;
            }
        }

        /// <summary>
        /// The change flag is computed from the old values before anything is overwritten. Text
        /// fields are compared ignoring case, so a draft that only recases a name is reported as
        /// unchanged although the new casing is still written.
        /// </summary>
        private static bool ApplyRosterDraftToPlayer(PlayerRecord player, PlayerRosterEntryDraft draft, string clubId, string teamId, string sport)
        {
            if (player == null || draft == null)
            {
                return false;
            }

            bool changed =
                !string.Equals(Safe(player.clubId), Safe(clubId), StringComparison.OrdinalIgnoreCase) ||
                !string.Equals(Safe(player.teamId), Safe(teamId), StringComparison.OrdinalIgnoreCase) ||
                !string.Equals(NormalizeSport(player.sport), NormalizeSport(sport), StringComparison.OrdinalIgnoreCase) ||
                !string.Equals(Safe(player.firstName), Safe(draft.firstName), StringComparison.OrdinalIgnoreCase) ||
                !string.Equals(Safe(player.lastName), Safe(draft.lastName), StringComparison.OrdinalIgnoreCase) ||
                !string.Equals(Safe(player.displayName), Safe(draft.displayName), StringComparison.OrdinalIgnoreCase) ||
                !string.Equals(Safe(player.profileImageUrl), Safe(draft.profileImageUrl), StringComparison.OrdinalIgnoreCase) ||
                player.isActive != draft.isActive;

            player.clubId = Safe(clubId);
            player.teamId = Safe(teamId);
            player.sport = NormalizeSport(sport);
            player.firstName = Safe(draft.firstName);
            player.lastName = Safe(draft.lastName);
            player.displayName = Safe(draft.displayName);
            player.profileImageUrl = Safe(draft.profileImageUrl);
            player.isActive = draft.isActive;
            // Ownership fields and sportsPlayed are set without affecting the returned flag.
            player.ownerClubId = Safe(clubId);
            player.isOwnedByClubOwner = true;
            EnsurePlayerSportsList(player);
            AddPlayerSport(player, player.sport);

            return changed;
        }

        /// <summary>
        /// All three lists are created, so callers can add to them without null checks.
        /// </summary>
        private static ClubTeamDatabase CreateEmptyDatabase()
        {
            return new ClubTeamDatabase
            {
                clubs = new List<ClubRecord>(),
                teams = new List<TeamRecord>(),
                players = new List<PlayerRecord>(),
                lastUpdatedUtc = string.Empty
            };
        }

        /// <summary>
        /// Runs on every load and save. It repairs null lists and back-fills ownership fields from
        /// the record's own club id. Clubs with an ownerClientId keep the isOwnedByLocalClient
        /// value read from the file. Every team and player ends up marked as owned by the club
        /// owner, whatever the file said.
        /// </summary>
        private static void NormalizeDatabase(ClubTeamDatabase database)
        {
            if (database == null)
            {
                return;
            }

            if (database.clubs == null)
            {
                database.clubs = new List<ClubRecord>();
            }

            if (database.teams == null)
            {
                database.teams = new List<TeamRecord>();
            }

            if (database.players == null)
            {
                database.players = new List<PlayerRecord>();
            }

            foreach (ClubRecord club in database.clubs.Where(c => c != null))
            {
                if (string.IsNullOrWhiteSpace(club.ownerClientId))
                {
                    club.isOwnedByLocalClient = true;
                }
            }

            foreach (TeamRecord team in database.teams.Where(t => t != null))
            {
                if (string.IsNullOrWhiteSpace(team.ownerClubId))
                {
                    team.ownerClubId = team.clubId;
                }

                team.isOwnedByClubOwner = true;
            }

            // Each player's current sport is added to sportsPlayed here, so records saved without
            // it gain it on the next load or save.
            foreach (PlayerRecord player in database.players.Where(p => p != null))
            {
                if (string.IsNullOrWhiteSpace(player.ownerClubId))
                {
                    player.ownerClubId = player.clubId;
                }

                player.isOwnedByClubOwner = true;
                EnsurePlayerSportsList(player);
                AddPlayerSport(player, player.sport);
            }
        }

        /// <summary>
        /// Same rule as NormalizeSport: null, empty and whitespace become an empty string; anything
        /// else is trimmed.
        /// </summary>
        private static string Safe(string value)
        {
            return string.IsNullOrWhiteSpace(value) ? string.Empty : value.Trim();
        }
    }
}
