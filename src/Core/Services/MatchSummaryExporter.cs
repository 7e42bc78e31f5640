/*
 * Writes a match scorecard as an HTML page to a reports folder under the app's persistent data
 * path, and can open that page in the system browser. ExportHtml checks the match, makes sure the
 * folder exists and writes what BuildHtml returns. BuildHtml walks the innings twice: once through
 * ComputeInningsStats for the summary rows, and once through BuildBattingTable and
 * BuildBowlingTable for the per-player tables. Each of these re-reads the innings' deliveries and
 * resolves team and player ids against both teams, with fixed fallback labels. The class keeps no
 * state, so every export is rebuilt from the Match passed in.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using JalriTor.Core.Model;
using UnityEngine;

namespace JalriTor.Core.Services
{
    public static class MatchSummaryExporter
    {
        private const string ReportsFolderName = "reports";

        /// <summary>
        /// Recomputed on every access from Application.persistentDataPath, so the path stays under
        /// the platform's writable data folder.
        /// </summary>
        private static string ReportsFolderPath
        {
            get
            {
                return Path.Combine(Application.persistentDataPath, ReportsFolderName);
            }
        }

        /// <summary>
        /// The id goes into the file name unchanged, so "m42" gives reports/m42_summary.html. This
        /// is the same path ExportHtml writes, so a caller can find an existing report without
        /// exporting again.
        /// </summary>
        public static string GetSummaryHtmlPath(string matchId)
        {
            return Path.Combine(ReportsFolderPath, matchId + "_summary.html");
        }

        /// <summary>
        /// Returns the full path it wrote, overwriting any earlier report for the same id. A null
        /// match raises ArgumentNullException and a blank MatchId raises a plain Exception. Errors
        /// from creating the folder or writing the file reach the caller.
        /// </summary>
        public static string ExportHtml(Match match)
        {
            if (match == null)
                throw new ArgumentNullException("match");

            if (string.IsNullOrWhiteSpace(match.MatchId))
                throw new Exception("Match has no MatchId.");

            // File.WriteAllText does not create missing folders, so this has to run before the
            // write.
            if (!Directory.Exists(ReportsFolderPath))
                Directory.CreateDirectory(ReportsFolderPath);

            string html = BuildHtml(match);
            string outPath = GetSummaryHtmlPath(match.MatchId);

            File.WriteAllText(outPath, html, Encoding.UTF8);
            return outPath;
        }

        public static void OpenHtmlInBrowser(string filePath)
        {
            if (string.IsNullOrWhiteSpace(filePath))
                return;

            if (!File.Exists(filePath))
                return;

            Application.OpenURL("file:///" + filePath.Replace("\\", "/"));
        }

        private static string BuildHtml(Match match)
        {
            Team a = match.TeamA;
            Team b = match.TeamB;

            string title = (a?.DisplayName ?? "Team A") + " vs " + (b?.DisplayName ?? "Team B");
            string venue = match.Venue ?? "";
            string date = match.MatchDateIso ?? "";
            // A non-blank ResultText always wins; otherwise IsCompleted chooses between the two
            // fixed texts.
            string result = !string.IsNullOrWhiteSpace(match.ResultText) ? match.ResultText : (match.IsCompleted ? "Match completed." : "In progress");

            var inningsRows = new System.Collections.Generic.List<string>();
            // A null Innings list gives an empty summary table and no player sections.
            foreach (Innings inn in match.Innings ?? Array.Empty<Innings>())
            {
                var s = ComputeInningsStats(match, inn);
                string batName = ResolveTeamName(match, inn.BattingTeamId);

                inningsRows.Add($@"
<tr>
  <td>{Escape(batName)}</td>
  <td>{s.Runs}/{s.Wickets}</td>
  <td>{s.OversText}</td>
  <td>{s.Extras} (W {s.Wides}, NB {s.NoBalls}, B {s.Byes}, LB {s.LegByes})</td>
</tr>");
            }

            var playerTables = new StringBuilder();
            foreach (Innings inn in match.Innings ?? Array.Empty<Innings>())
            {
                string batTeam = ResolveTeamName(match, inn.BattingTeamId);
                string bowlTeam = ResolveTeamName(match, inn.BowlingTeamId);

                string batHtml = BuildBattingTable(match, inn);
                string bowlHtml = BuildBowlingTable(match, inn);

                playerTables.AppendLine($@"
<h2>{Escape(batTeam)} Innings</h2>
<div class='sub'>vs {Escape(bowlTeam)}</div>
{batHtml}
{bowlHtml}
<hr/>");
            }

            // The CSS braces are doubled because this is an interpolated verbatim string, where a
            // single brace would open a hole. The footer time comes from DateTime.Now, so it is
            // local time.
            return $@"
<!doctype html>
<html>
<head>
<meta charset='utf-8'>
<title>{Escape(title)} - Match Summary</title>
<style>
  body {{ font-family: Arial, sans-serif; margin: 24px; color: #111; }}
  h1 {{ margin: 0 0 6px 0; }}
  .meta {{ margin: 0 0 16px 0; color: #444; }}
  .result {{ padding: 10px 12px; background: #f3f4f6; border-radius: 8px; margin: 12px 0 18px 0; }}
  table {{ border-collapse: collapse; width: 100%; margin: 12px 0 18px 0; }}
  th, td {{ border: 1px solid #ddd; padding: 8px; text-align: left; }}
  th {{ background: #fafafa; }}
  .sub {{ color: #555; margin-top: -6px; margin-bottom: 10px; }}
  hr {{ border: none; border-top: 1px solid #eee; margin: 22px 0; }}
  .small {{ font-size: 12px; color: #666; }}
</style>
</head>
<body>
  <h1>{Escape(title)}</h1>
  <div class='meta'>{Escape(venue)} � {Escape(date)} � {Escape(match.MatchType.ToString())}</div>
  <div class='result'><b>Result:</b> {Escape(result)}</div>

  <h2>Innings Summary</h2>
  <table>
    <thead>
      <tr><th>Batting</th><th>Score</th><th>Overs</th><th>Extras</th></tr>
    </thead>
    <tbody>
      {string.Join("\n", inningsRows)}
    </tbody>
  </table>

  {playerTables}

  <div class='small'>Generated by RALNELIX Control / JalriTor � {Escape(DateTime.Now.ToString("yyyy-MM-dd HH:mm"))}</div>
</body>
</html>";
        }

        /// <summary>
        /// Totals for one innings, filled by ComputeInningsStats. OversText is derived from
        /// LegalBalls.
        /// </summary>
        private sealed class InningsStats
        {
            public int Runs;
            public int Wickets;
            public int Extras;
            public int Wides;
            public int NoBalls;
            public int Byes;
            public int LegByes;
            public int LegalBalls;
            public string OversText;
        }

        /// <summary>
        /// Runs sums TotalRunsThisBall and does not add ExtrasRuns on top. Runs and Extras clamp
        /// negative per-ball values to zero, while the four per-type counters add ExtrasRuns as
        /// stored.
        /// </summary>
        private static InningsStats ComputeInningsStats(Match match, Innings inn)
        {
            var s = new InningsStats();

            foreach (Delivery d in inn.Deliveries ?? Array.Empty<Delivery>())
            {
                s.Runs += Mathf.Max(0, d.TotalRunsThisBall);
                s.Extras += Mathf.Max(0, d.ExtrasRuns);

                // An ExtrasType other than these four adds to Extras but to no counter here, so
                // the four counters need not sum to Extras.
                switch (d.ExtrasType)
                {
                    case ExtrasType.Wide: s.Wides += d.ExtrasRuns; break;
                    case ExtrasType.NoBall: s.NoBalls += d.ExtrasRuns; break;
                    case ExtrasType.Byes: s.Byes += d.ExtrasRuns; break;
                    case ExtrasType.LegByes: s.LegByes += d.ExtrasRuns; break;
                }

                if (d.IsWicket) s.Wickets++;
                // Only deliveries flagged IsLegalDelivery advance the overs count. Wickets count
                // every delivery with IsWicket set.
                if (d.IsLegalDelivery) s.LegalBalls++;
            }

            s.OversText = BallsToOversText(s.LegalBalls);

            return s;
        }

        /// <summary>
        /// Overs use six-ball notation, not decimals: 23 legal balls give 3 overs and 5 balls,
        /// shown as "3.5". A negative count shows as "0.0".
        /// </summary>
        private static string BallsToOversText(int legalBalls)
        {
            if (legalBalls < 0) legalBalls = 0;
            int overs = legalBalls / 6;
            int balls = legalBalls % 6;
            return $"{overs}.{balls}";
        }

        /// <summary>
        /// Compares the id with TeamA and then TeamB. With no match, or with both teams null, it
        /// returns "Team".
        /// </summary>
        private static string ResolveTeamName(Match match, string teamId)
        {
            if (match?.TeamA != null && match.TeamA.Id == teamId) return match.TeamA.DisplayName;
            if (match?.TeamB != null && match.TeamB.Id == teamId) return match.TeamB.DisplayName;
            return "Team";
        }

        /// <summary>
        /// The first player with that id wins, with TeamA searched before TeamB. Every unknown id
        /// shows as the same "Player" label.
        /// </summary>
        private static string ResolvePlayerName(Match match, string playerId)
        {
            if (match?.TeamA?.Players != null)
            {
                var p = match.TeamA.Players.FirstOrDefault(x => x.Id == playerId);
                if (p != null) return p.Name;
            }
            if (match?.TeamB?.Players != null)
            {
                var p = match.TeamB.Players.FirstOrDefault(x => x.Id == playerId);
                if (p != null) return p.Name;
            }
            return "Player";
        }

        /// <summary>
        /// Groups by StrikerId and skips deliveries with a blank striker. Balls count only when
        /// CountsAsBallFaced is set, and the strike rate uses that count: 30 runs off 24 balls
        /// gives 125.0. A 4 or 6 off the bat counts as a boundary by value alone. Rows go by runs,
        /// highest first; ties keep the dictionary's order.
        /// </summary>
        private static string BuildBattingTable(Match match, Innings inn)
        {
            var byId = new System.Collections.Generic.Dictionary<string, (int runs, int balls, int fours, int sixes)>();

            foreach (Delivery d in inn.Deliveries ?? Array.Empty<Delivery>())
            {
                if (string.IsNullOrWhiteSpace(d.StrikerId)) continue;

                // The tuple is a value type, so cur is a copy and has to be stored back into the
                // dictionary after the updates.
                if (!byId.TryGetValue(d.StrikerId, out var cur))
                    cur = (0, 0, 0, 0);

                cur.runs += Mathf.Max(0, d.RunsOffBat);
                if (d.CountsAsBallFaced) cur.balls++;

                if (d.RunsOffBat == 4) cur.fours++;
                if (d.RunsOffBat == 6) cur.sixes++;

                byId[d.StrikerId] = cur;
            }

            var rows = byId
                .OrderByDescending(kv => kv.Value.runs)
                .Select(kv =>
                {
                    string name = ResolvePlayerName(match, kv.Key);
                    var v = kv.Value;
                    float sr = v.balls > 0 ? (v.runs * 100.0f / v.balls) : 0.0f;

                    return $@"<tr><td>{Escape(name)}</td><td>{v.runs}</td><td>{v.balls}</td><td>{v.fours}</td><td>{v.sixes}</td><td>{sr:0.0}</td></tr>";
                });

            return $@"
<h3>Batting</h3>
<table>
  <thead><tr><th>Batter</th><th>R</th><th>B</th><th>4s</th><th>6s</th><th>SR</th></tr></thead>
  <tbody>
    {string.Join("\n", rows)}
  </tbody>
</table>";
        }

        /// <summary>
        /// Economy is runs per six legal balls: 27 runs from 20 balls gives 8.10 and overs of
        /// "3.2". Rows go by wickets, most first, and then by fewest runs.
        /// </summary>
        private static string BuildBowlingTable(Match match, Innings inn)
        {
            var byId = new System.Collections.Generic.Dictionary<string, (int legalBalls, int runs, int wickets)>();

            foreach (Delivery d in inn.Deliveries ?? Array.Empty<Delivery>())
            {
                if (string.IsNullOrWhiteSpace(d.BowlerId)) continue;

                if (!byId.TryGetValue(d.BowlerId, out var cur))
                    cur = (0, 0, 0);

                // Bowlers are charged every run on the ball except byes, leg byes and penalty runs.
                cur.runs += d.RunsChargedToBowler;
                if (d.IsLegalDelivery) cur.legalBalls++;
                if (d.IsWicket) cur.wickets++;

                byId[d.BowlerId] = cur;
            }

            var rows = byId
                .OrderByDescending(kv => kv.Value.wickets)
                .ThenBy(kv => kv.Value.runs)
                .Select(kv =>
                {
                    string name = ResolvePlayerName(match, kv.Key);
                    var v = kv.Value;
                    string ov = BallsToOversText(v.legalBalls);
                    float econ = v.legalBalls > 0 ? (v.runs * 6.0f / v.legalBalls) : 0.0f;

                    return $@"<tr><td>{Escape(name)}</td><td>{ov}</td><td>{v.runs}</td><td>{v.wickets}</td><td>{econ:0.00}</td></tr>";
                });

            return $@"
<h3>Bowling</h3>
<table>
  <thead><tr><th>Bowler</th><th>O</th><th>R</th><th>W</th><th>Econ</th></tr></thead>
  <tbody>
    {string.Join("\n", rows)}
  </tbody>
</table>";
        }

        /// <summary>
        /// Handles null or empty as "". The ampersand is replaced first so the entities added
        /// afterwards are not escaped a second time.
        /// </summary>
        private static string Escape(string s)
        {
            if (string.IsNullOrEmpty(s))
                return "";

            return s.Replace("&", "&amp;")
                    .Replace("<", "&lt;")
                    .Replace(">", "&gt;")
                    .Replace("\"", "&quot;");
        }
    }
}
