/*
 * Builds a standalone HTML scorecard from a Match's innings and deliveries, writes it under
 * Unity's persistent data folder, and can open it in the default browser. ExportHtml checks the
 * match, makes sure the reports folder exists, then calls BuildHtml. BuildHtml puts together a
 * summary table and, for each innings, a batting card, a bowling card and a fall-of-wickets line.
 * Each of these is recomputed by walking that innings' deliveries in order, so the same list is
 * read several times and nothing is cached between calls. Player and team IDs become names only at
 * render time, with "Player" or "Team" when no match is found.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using JalriTor.Core.Model;
using UnityEngine;

namespace JalriTor.Core.Services
{
    /// <summary>
    /// Generates a single self-contained HTML scorecard for a COMPLETED match:
    /// Match header + Result, then for each innings: Batting & Bowling card.
    /// Output: persistentDataPath/reports/{MatchId}_scorecard.html
    ///
    /// Notes:
    /// - HTML-only for now (no PDF dependencies for WebGL).
    /// - Names are resolved from Match.TeamA/B.Players.
    /// - Uses only info we track in Delivery + Innings.
    /// </summary>
    public static class MatchScorecardExporter
    {
        /// <summary>
        /// Subfolder name placed under Application.persistentDataPath.
        /// </summary>
        private const string ReportsFolderName = "reports";

        /// <summary>
        /// Recomputed on every access; persistentDataPath is Unity's per-application writable
        /// folder.
        /// </summary>
        private static string ReportsFolderPath =>
            Path.Combine(Application.persistentDataPath, ReportsFolderName);

        /// <summary>
        /// For example, matchId "m42" gives &lt;persistentDataPath&gt;/reports/m42_scorecard.html.
        /// </summary>
        public static string GetScorecardHtmlPath(string matchId) =>
            Path.Combine(ReportsFolderPath, matchId + "_scorecard.html");

        /// <summary>Writes the HTML file and returns its path.</summary>
        public static string ExportHtml(Match match)
        {
            // The MatchId becomes the file name, so null matches and blank IDs are rejected before
            // anything touches the disk.
            if (match == null) throw new ArgumentNullException(nameof(match));
            if (string.IsNullOrWhiteSpace(match.MatchId))
                throw new Exception("Match has no MatchId.");

            // CreateDirectory also builds any missing parent folders.
            if (!Directory.Exists(ReportsFolderPath))
                Directory.CreateDirectory(ReportsFolderPath);

            string html = BuildHtml(match);
            string path = GetScorecardHtmlPath(match.MatchId);

            // Overwrites any earlier scorecard for the same MatchId, so exporting again replaces
            // the previous file.
            File.WriteAllText(path, html, Encoding.UTF8);
            return path;
        }

        /// <summary>
        /// Returns quietly, without throwing, for a blank or non-existent path.
        /// </summary>
        public static void OpenHtmlInBrowser(string filePath)
        {
            if (string.IsNullOrWhiteSpace(filePath)) return;
            if (!File.Exists(filePath)) return;

            Application.OpenURL("file:///" + filePath.Replace("\\", "/"));
        }

        // ---------------- HTML BUILD ----------------

        private static string BuildHtml(Match match)
        {
            // Missing teams fall back to placeholder names so the title is never empty.
            string title = (match.TeamA?.DisplayName ?? "Team A") + " vs " + (match.TeamB?.DisplayName ?? "Team B");
            string venue = match.Venue ?? "";
            string dateIso = match.MatchDateIso ?? "";
            // An explicit ResultText wins; otherwise the text depends only on IsCompleted.
            string resultText = !string.IsNullOrWhiteSpace(match.ResultText)
                ? match.ResultText
                : (match.IsCompleted ? "Match completed." : "In progress");

            // Per-innings totals quick table
            var inningsRows = new StringBuilder();
            // A null innings list gives an empty summary table and no detail sections.
            foreach (var inn in match.Innings ?? Array.Empty<Innings>())
            {
                // Totals are computed again in the detail loop below; the two loops do not share
                // results.
                var totals = ComputeInningsTotals(inn);
                string battingName = ResolveTeamName(match, inn.BattingTeamId);
                inningsRows.AppendLine($@"
<tr>
  <td>{Escape(battingName)}</td>
  <td><b>{totals.Runs}/{totals.Wkts}</b></td>
  <td>{totals.OversText}</td>
  <td>{totals.Extras} (Wd {totals.Wides}, NB {totals.NoBalls}, B {totals.Byes}, LB {totals.LegByes}, P {totals.Penalty})</td>
</tr>");
            }

            // Detailed batting+bowling per innings
            var detail = new StringBuilder();
            foreach (var inn in match.Innings ?? Array.Empty<Innings>())
            {
                string battingName = ResolveTeamName(match, inn.BattingTeamId);
                string bowlingName = ResolveTeamName(match, inn.BowlingTeamId);

                var totals = ComputeInningsTotals(inn);

                var batTable = BuildBattingCard(match, inn);
                var bowlTable = BuildBowlingCard(match, inn);

                // Fall of wickets summary (optional but looks like Cricbuzz)
                var fow = BuildFallOfWickets(match, inn);

                // batTable, bowlTable and fow are already HTML and are inserted unescaped; only
                // names go through Escape.
                detail.AppendLine($@"
<section class='innings'>
  <div class='innings-header'>
    <div class='inn-title'>{Escape(battingName)} Innings</div>
    <div class='inn-total'>{totals.Runs}/{totals.Wkts} <span class='muted'>({totals.OversText} ov)</span></div>
  </div>
  <div class='muted sub'>vs {Escape(bowlingName)} — Extras {totals.Extras} (Wd {totals.Wides}, NB {totals.NoBalls}, B {totals.Byes}, LB {totals.LegByes}, P {totals.Penalty})</div>

  {batTable}

  {bowlTable}

  {fow}
</section>");
            }

            // CSS braces are doubled because this is an interpolated verbatim string, where single
            // braces would be read as holes. The footer time uses DateTime.Now, the local clock at
            // generation.
            return $@"
<!doctype html>
<html>
<head>
<meta charset='utf-8'>
<title>{Escape(title)} - Scorecard</title>
<style>
  :root {{
    --bg: #ffffff;
    --card: #ffffff;
    --line: #e6e6e6;
    --muted: #666;
    --text: #111;
  }}
  body {{ font-family: Arial, sans-serif; background: var(--bg); margin: 18px; color: var(--text); }}
  .wrap {{ max-width: 980px; margin: 0 auto; }}
  .top {{ display:flex; gap: 12px; align-items:flex-start; justify-content: space-between; }}
  h1 {{ margin: 0; font-size: 22px; }}
  .meta {{ color: var(--muted); margin-top: 4px; font-size: 13px; }}
  .result {{ margin-top: 10px; padding: 10px 12px; border: 1px solid var(--line); border-radius: 10px; background: var(--card); }}
  .cards {{ margin-top: 14px; padding: 12px; border: 1px solid var(--line); border-radius: 10px; background: var(--card); }}
  table {{ border-collapse: collapse; width: 100%; margin-top: 8px; }}
  th, td {{ border-bottom: 1px solid var(--line); padding: 8px 8px; text-align: left; font-size: 13px; }}
  th {{ color: var(--muted); font-weight: 600; }}
  .num {{ text-align: right; font-variant-numeric: tabular-nums; }}
  .muted {{ color: var(--muted); }}
  .sub {{ margin-top: 6px; }}
  .innings {{ margin-top: 16px; padding: 12px; border: 1px solid var(--line); border-radius: 10px; background: var(--card); }}
  .innings-header {{ display:flex; justify-content: space-between; align-items: baseline; gap: 12px; }}
  .inn-title {{ font-size: 16px; font-weight: 700; }}
  .inn-total {{ font-size: 16px; font-weight: 700; }}
  .footer {{ margin-top: 18px; color: var(--muted); font-size: 12px; }}
  .pill {{ display:inline-block; padding: 2px 8px; border: 1px solid var(--line); border-radius: 999px; font-size: 12px; color: var(--muted); }}
</style>
</head>
<body>
  <div class='wrap'>
    <div class='top'>
      <div>
        <h1>{Escape(title)}</h1>
        <div class='meta'>{Escape(venue)} — {Escape(dateIso)} — <span class='pill'>{Escape(match.MatchType.ToString())}</span></div>
        <div class='result'><b>Result:</b> {Escape(resultText)}</div>
      </div>
    </div>

    <div class='cards'>
      <b>Innings Summary</b>
      <table>
        <thead><tr><th>Batting</th><th class='num'>Score</th><th class='num'>Overs</th><th>Extras</th></tr></thead>
        <tbody>
          {inningsRows}
        </tbody>
      </table>
    </div>

    {detail}

    <div class='footer'>Generated by <b>JalriTor</b> — {Escape(DateTime.Now.ToString("yyyy-MM-dd HH:mm"))}</div>
  </div>
</body>
</html>";
        }

        /// <summary>
        /// Builds one row per player ID seen as striker, as dismissed player, or as an opening
        /// batter. The rows are then sorted by runs, so the card does not follow batting order.
        /// </summary>
        private static string BuildBattingCard(Match match, Innings inn)
        {
            // Build batter stats from deliveries
            var stats = new Dictionary<string, BatterRow>(); // playerId -> row

            foreach (var d in (inn.Deliveries ?? Array.Empty<Delivery>()))
            {
                // Deliveries with no StrikerId add nothing to batting figures but can still record
                // a dismissal below.
                if (!string.IsNullOrWhiteSpace(d.StrikerId))
                {
                    if (!stats.TryGetValue(d.StrikerId, out var row))
                        row = new BatterRow();

                    // Negative RunsOffBat values are clamped to zero and add nothing.
                    row.Runs += Mathf.Max(0, d.RunsOffBat);

                    // Legal deliveries and no-balls add to balls faced, so a wide is not counted
                    // as a ball.
                    if (d.CountsAsBallFaced) row.Balls++;

                    // Fours and sixes are counted by the exact RunsOffBat value of the delivery.
                    if (d.RunsOffBat == 4) row.Fours++;
                    if (d.RunsOffBat == 6) row.Sixes++;

                    stats[d.StrikerId] = row;
                }

                // Dismissal line
                if (d.IsWicket && !string.IsNullOrWhiteSpace(d.PlayerOutId))
                {
                    // A dismissed batter who never faced, for example a non-striker run out, still
                    // gets a row here.
                    if (!stats.TryGetValue(d.PlayerOutId, out var outRow))
                        outRow = new BatterRow();

                    outRow.IsOut = true;
                    // If one player is recorded out more than once, the last dismissal text is
                    // kept.
                    outRow.DismissalText = BuildDismissalText(match, d);

                    stats[d.PlayerOutId] = outRow;
                }
            }

            // Ensure initial batters exist even if no runs
            if (!string.IsNullOrWhiteSpace(inn.InitialStrikerId) && !stats.ContainsKey(inn.InitialStrikerId))
                stats[inn.InitialStrikerId] = new BatterRow();
            // Openers who faced no ball are added with zero figures so they still appear as "not
            // out".
            if (!string.IsNullOrWhiteSpace(inn.InitialNonStrikerId) && !stats.ContainsKey(inn.InitialNonStrikerId))
                stats[inn.InitialNonStrikerId] = new BatterRow();

            // Sort by runs, then balls faced
            var ordered = stats
                .Select(kv =>
                {
                    string name = ResolvePlayerName(match, kv.Key);
                    var r = kv.Value;
                    string how = r.IsOut ? r.DismissalText : "not out";
                    // Strike rate is runs per 100 balls, e.g. 45 runs off 30 balls gives 150.0;
                    // zero balls gives 0 instead of dividing by zero.
                    float sr = r.Balls > 0 ? (r.Runs * 100f) / r.Balls : 0f;
                    return new { name, howOut = how, r.Runs, r.Balls, r.Fours, r.Sixes, SR = sr };
                })
                .OrderByDescending(x => x.Runs)
                .ThenBy(x => x.Balls)
                .ToList();

            var sb = new StringBuilder();
            sb.AppendLine("<h3>Batting</h3>");
            sb.AppendLine(@"<table><thead><tr><th>Batter</th><th>Dismissal</th><th class='num'>R</th><th class='num'>B</th><th class='num'>4s</th><th class='num'>6s</th><th class='num'>SR</th></tr></thead><tbody>");
            foreach (var r in ordered)
            {
                sb.AppendLine($@"
<tr>
  <td>{Escape(r.name)}</td>
  <td class='muted'>{Escape(r.howOut)}</td>
  <td class='num'><b>{r.Runs}</b></td>
  <td class='num'>{r.Balls}</td>
  <td class='num'>{r.Fours}</td>
  <td class='num'>{r.Sixes}</td>
  <td class='num'>{r.SR:0.0}</td>
</tr>");
            }
            sb.AppendLine("</tbody></table>");

            return sb.ToString();
        }

        /// <summary>
        /// Builds one row per BowlerId found in the deliveries, accumulating charged runs, legal
        /// balls, wickets and wide and no-ball runs. Maidens are derived afterwards from per-over
        /// run totals.
        /// </summary>
        private static string BuildBowlingCard(Match match, Innings inn)
        {
            // bowler stats
            var stats = new Dictionary<string, BowlerRow>(); // playerId -> row

            foreach (var d in (inn.Deliveries ?? Array.Empty<Delivery>()))
            {
                // A delivery with no bowler is skipped entirely, so it affects neither overs nor
                // maidens.
                if (string.IsNullOrWhiteSpace(d.BowlerId)) continue;

                if (!stats.TryGetValue(d.BowlerId, out var row))
                    row = new BowlerRow();

                // Bowler runs use the total of each ball less byes, leg byes and penalty runs,
                // which are not charged to the bowler.
                int bowlerRuns = d.RunsChargedToBowler;
                // Unlike the other sums in this class, RunsChargedToBowler is not clamped at zero.
                row.Runs += bowlerRuns;

                // Extras logic:
                // If this delivery is a wide/noball, ExtrasRuns holds the extra-run penalty you award to bowler
                if (d.ExtrasType == ExtrasType.Wide) row.Wides += Mathf.Max(0, d.ExtrasRuns);
                if (d.ExtrasType == ExtrasType.NoBall) row.NoBalls += Mathf.Max(0, d.ExtrasRuns);

                // Legal deliveries count (overs)
                if (d.IsLegalDelivery) row.LegalBalls++;

                // Wickets
                if (d.IsWicket && d.WicketType != WicketType.RetiredHurt)
                    row.Wkts++;

                // Maiden overs: track runs per over (by bowler)
                if (!row.OverRuns.TryGetValue(d.OverNumber, out int curOverRuns)) curOverRuns = 0;
                curOverRuns += bowlerRuns;
                row.OverRuns[d.OverNumber] = curOverRuns;

                stats[d.BowlerId] = row;
            }

            // compute maidens from per-over totals
            foreach (var kv in stats)
            {
                var row = kv.Value;
                // An over counts as a maiden when its charged runs total zero; an over conceding
                // only byes still qualifies because byes are not charged.
                row.Maidens = 0;
                foreach (var kvOver in row.OverRuns)
                {
                    // A maiden = over with 0 runs by the bowler
                    if (kvOver.Value == 0) row.Maidens++;
                }
            }

            var ordered = stats
                .Select(kv =>
                {
                    string name = ResolvePlayerName(match, kv.Key);
                    var r = kv.Value;

                    string oversText = BallsToOversText(r.LegalBalls);
                    // Economy is runs per six legal balls, e.g. 27 runs in 20 balls (3.2 overs)
                    // gives 8.10.
                    float econ = r.LegalBalls > 0 ? (r.Runs * 6f) / r.LegalBalls : 0f;

                    return new
                    {
                        name,
                        oversText,
                        r.Maidens,
                        r.Runs,
                        r.Wkts,
                        r.Wides,
                        r.NoBalls,
                        Econ = econ
                    };
                })
                .OrderByDescending(x => x.Wkts)
                .ThenBy(x => x.Runs)
                .ToList();

            var sb = new StringBuilder();
            sb.AppendLine("<h3>Bowling</h3>");
            sb.AppendLine(@"<table><thead><tr><th>Bowler</th><th class='num'>O</th><th class='num'>M</th><th class='num'>R</th><th class='num'>W</th><th class='num'>Wd</th><th class='num'>NB</th><th class='num'>Econ</th></tr></thead><tbody>");
            foreach (var r in ordered)
            {
                sb.AppendLine($@"
<tr>
  <td>{Escape(r.name)}</td>
  <td class='num'>{r.oversText}</td>
  <td class='num'>{r.Maidens}</td>
  <td class='num'>{r.Runs}</td>
  <td class='num'><b>{r.Wkts}</b></td>
  <td class='num'>{r.Wides}</td>
  <td class='num'>{r.NoBalls}</td>
  <td class='num'>{r.Econ:0.00}</td>
</tr>");
            }
            sb.AppendLine("</tbody></table>");

            return sb.ToString();
        }

        /// <summary>
        /// Returns an HTML block listing the team score at each wicket, or an empty string when
        /// there are none.
        /// </summary>
        private static string BuildFallOfWickets(Match match, Innings inn)
        {
            // Walk deliveries and track cumulative team score + legal ball count, record wickets
            int teamRuns = 0;
            int wkts = 0;
            int legalBalls = 0;

            var lines = new List<string>();

            foreach (var d in (inn.Deliveries ?? Array.Empty<Delivery>()))
            {
                // The running total includes the runs off the wicket ball itself, since it is
                // added before the wicket is checked.
                teamRuns += Mathf.Max(0, d.TotalRunsThisBall);

                if (d.IsLegalDelivery) legalBalls++;

                // Retired-hurt dismissals and wickets with no PlayerOutId are left out of both the
                // count and the list.
                if (d.IsWicket && d.WicketType != WicketType.RetiredHurt && !string.IsNullOrWhiteSpace(d.PlayerOutId))
                {
                    wkts++;
                    string outName = ResolvePlayerName(match, d.PlayerOutId);

                    // Cricbuzz style: "45/1 (Batter, 7.2)" — overs.balls after delivery
                    string oversText = OverBallTextFromDelivery(d, legalBalls);

                    // For example, "45/1 (Name, 7.2)".
                    lines.Add($"{teamRuns}/{wkts} ({outName}, {oversText})");
                }
            }

            // Returning an empty string means the innings section shows no Fall of Wickets
            // heading.
            if (lines.Count == 0) return "";

            return $@"
<h3>Fall of Wickets</h3>
<div class='muted'>{Escape(string.Join(" • ", lines))}</div>";
        }

        /// <summary>
        /// Builds the over.ball text only from the delivery's stored fields: OverNumber 7 with
        /// BallInOver 1 gives "7.2".
        /// </summary>
        private static string OverBallTextFromDelivery(Delivery d, int legalBallsSoFar)
        {
            // Your Delivery uses OverNumber + BallInOver
            // BallInOver is 0-index; over text should show 1..6 for legal balls.
            int over = d.OverNumber;
            int ball = d.BallInOver; // 0..5 typically
            return $"{over}.{ball + 1}";
        }

        /// <summary>
        /// Builds short dismissal text from WicketType, with bowler and fielder names looked up by
        /// ID.
        /// </summary>
        private static string BuildDismissalText(Match match, Delivery d)
        {
            // Minimal Cricbuzz-like dismissal text without bowling stats (until you log them)
            string fielder = !string.IsNullOrWhiteSpace(d.FielderId)
                ? ResolvePlayerName(match, d.FielderId)
                : "";

            switch (d.WicketType)
            {
                case WicketType.Bowled:
                    return $"b {ResolvePlayerName(match, d.BowlerId)}";

                case WicketType.LBW:
                    return $"lbw b {ResolvePlayerName(match, d.BowlerId)}";

                case WicketType.Caught:
                    // A catch with no recorded fielder is shown as "c b Bowler".
                    return string.IsNullOrWhiteSpace(fielder)
                        ? $"c b {ResolvePlayerName(match, d.BowlerId)}"
                        : $"c {fielder} b {ResolvePlayerName(match, d.BowlerId)}";

                case WicketType.Stumped:
                    return string.IsNullOrWhiteSpace(fielder)
                        ? $"st b {ResolvePlayerName(match, d.BowlerId)}"
                        : $"st {fielder} b {ResolvePlayerName(match, d.BowlerId)}";

                // Run outs never name the bowler.
                case WicketType.RunOut:
                    return string.IsNullOrWhiteSpace(fielder)
                        ? "run out"
                        : $"run out ({fielder})";

                case WicketType.HitWicket:
                    return $"hit wicket b {ResolvePlayerName(match, d.BowlerId)}";

                case WicketType.RetiredHurt:
                    return "retired hurt";

                case WicketType.TimedOut:
                    return "timed out";

                // Any other wicket type is shown by its enum name.
                default:
                    return d.WicketType.ToString();
            }
        }

        /// <summary>
        /// Sums team runs, extras, wickets and legal balls for one innings, then formats the overs.
        /// </summary>
        private static InnTotals ComputeInningsTotals(Innings inn)
        {
            var t = new InnTotals();

            foreach (var d in (inn.Deliveries ?? Array.Empty<Delivery>()))
            {
                t.Runs += Mathf.Max(0, d.TotalRunsThisBall);
                // Extras adds ExtrasRuns from every delivery, while the switch below breaks them
                // down only for the five listed types.
                t.Extras += Mathf.Max(0, d.ExtrasRuns);

                if (d.IsLegalDelivery) t.LegalBalls++;

                // Excludes retired hurt but, unlike the fall-of-wickets count, includes wickets
                // with no PlayerOutId.
                if (d.IsWicket && d.WicketType != WicketType.RetiredHurt) t.Wkts++;

                switch (d.ExtrasType)
                {
                    case ExtrasType.Wide: t.Wides += Mathf.Max(0, d.ExtrasRuns); break;
                    case ExtrasType.NoBall: t.NoBalls += Mathf.Max(0, d.ExtrasRuns); break;
                    case ExtrasType.Byes: t.Byes += Mathf.Max(0, d.ExtrasRuns); break;
                    case ExtrasType.LegByes: t.LegByes += Mathf.Max(0, d.ExtrasRuns); break;
                    case ExtrasType.Penalty: t.Penalty += Mathf.Max(0, d.ExtrasRuns); break;
                }
            }

            t.OversText = BallsToOversText(t.LegalBalls);
            return t;
        }

        /// <summary>
        /// Converts a legal-ball count into overs.balls text, e.g. 20 balls gives "3.2"; a negative
        /// count gives "0.0".
        /// </summary>
        private static string BallsToOversText(int legalBalls)
        {
            if (legalBalls < 0) legalBalls = 0;
            int overs = legalBalls / 6;
            int balls = legalBalls % 6;
            return $"{overs}.{balls}";
        }

        /// <summary>
        /// An ID that matches neither team gives the generic "Team".
        /// </summary>
        private static string ResolveTeamName(Match match, string teamId)
        {
            if (match?.TeamA != null && match.TeamA.Id == teamId) return match.TeamA.DisplayName;
            if (match?.TeamB != null && match.TeamB.Id == teamId) return match.TeamB.DisplayName;
            return "Team";
        }

        /// <summary>
        /// TeamA is searched before TeamB, so an ID present in both teams resolves to TeamA's
        /// player.
        /// </summary>
        private static string ResolvePlayerName(Match match, string playerId)
        {
            if (string.IsNullOrWhiteSpace(playerId)) return "Player";

            // Search in both teams
            var aHit = match?.TeamA?.Players?.FirstOrDefault(x => x.Id == playerId);
            if (aHit != null) return aHit.Name;

            var bHit = match?.TeamB?.Players?.FirstOrDefault(x => x.Id == playerId);
            if (bHit != null) return bHit.Name;

            return "Player";
        }

        private static string Escape(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            // The & is replaced first so the entities added by the later replacements are not
            // escaped a second time.
            return s.Replace("&", "&amp;")
                    .Replace("<", "&lt;")
                    .Replace(">", "&gt;")
                    .Replace("\"", "&quot;");
        }

        // ---------------- INTERNAL ROW MODELS ----------------

        private class InnTotals
        {
            public int Runs, Wkts;
            public int Extras, Wides, NoBalls, Byes, LegByes, Penalty;
            public int LegalBalls;
            /// <summary>
            /// Filled by ComputeInningsTotals from LegalBalls after all deliveries are summed.
            /// </summary>
            public string OversText;
        }

        private class BatterRow
        {
            public int Runs, Balls, Fours, Sixes;
            public bool IsOut;
            /// <summary>
            /// Set only when IsOut is true; otherwise the card shows "not out".
            /// </summary>
            public string DismissalText;
        }

        private class BowlerRow
        {
            public int LegalBalls;
            public int Runs, Wkts, Wides, NoBalls;
            public int Maidens;
            /// <summary>
            /// Maps over number to runs charged to this bowler in that over; it is read only to
            /// count maidens.
            /// </summary>
            public Dictionary<int, int> OverRuns = new Dictionary<int, int>();
        }
    }
}
