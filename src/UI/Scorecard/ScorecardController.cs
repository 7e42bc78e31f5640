/*
 * Builds a read-only scorecard for one saved match by replaying the ball-by-ball deliveries of one
 * innings. Reload picks a match id, and ShowMatch loads that match and fills the header and the
 * innings dropdown. ShowInnings then walks the chosen innings once, tallies batting, bowling,
 * per-over and extras figures in dictionaries keyed by player id, and hands rows to the two table
 * builders. The loaded match is held in _match, which ShowInnings and PlayerName read, so
 * ShowMatch must run before either of them. The dropdown's change event calls ShowInnings
 * directly, and Close leaves through the page router.
 */
using System.Collections.Generic;
using JalriTor.Core.Model;
using JalriTor.Core.Services;
using JalriTor.Core.Utils;
using JalriTor.UI.Navigation;
using JalriTor.UI.Tables;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace JalriTor.UI.Scorecard
{
    /// <summary>
    /// Scorecard page: the batting and bowling cards of one innings of a saved match, with the
    /// innings total, extras and fall of wickets. The innings dropdown switches innings.
    /// </summary>
    public class ScorecardController : MonoBehaviour
    {
        [Header("Match")]
        [SerializeField] private TMP_Text titleText;
        [SerializeField] private TMP_Text detailText;

        [Header("Innings")]
        [SerializeField] private TMP_Dropdown inningsDropdown;
        [SerializeField] private TMP_Text inningsSummaryText;
        [SerializeField] private ScorecardTableBuilder battingTable;
        [SerializeField] private ScorecardTableBuilder bowlingTable;

        [Header("Navigation")]
        [SerializeField] private Button closeButton;
        [SerializeField] private PageRouter pageRouter;

        /// <summary>
        /// The id last asked for is kept even when loading failed, so Reload can fall back to it.
        /// </summary>
        private string _matchId;
        /// <summary>
        /// Null whenever no match could be loaded; ShowInnings checks this before it reads any
        /// innings.
        /// </summary>
        private Match _match;

        private void Awake()
        {
            // The search includes inactive objects, so a router on a hidden page is still found.
            if (pageRouter == null)
                pageRouter = FindFirstObjectByType<PageRouter>(FindObjectsInactive.Include);

            if (closeButton != null)
            {
                closeButton.onClick.RemoveAllListeners();
                closeButton.onClick.AddListener(Close);
            }

            // Picking an innings in the dropdown passes the option index straight to ShowInnings,
            // which treats it as an index into _match.Innings.
            if (inningsDropdown != null)
                inningsDropdown.onValueChanged.AddListener(ShowInnings);
        }

        private void OnEnable()
        {
            // Runs each time the page is shown, so the card reflects the latest saved state of the
            // match.
            Reload();
        }

        /// <summary>
        /// Shows the active match, else the current context match, else the one already shown.
        /// </summary>
        public void Reload()
        {
            string id = ActiveMatchService.GetActiveMatchId();
            // Blank or whitespace ids count as missing, so each source is tried in turn until one
            // gives a real id.
            if (string.IsNullOrWhiteSpace(id)) id = MatchContext.GetLastOrCurrent();
            if (string.IsNullOrWhiteSpace(id)) id = _matchId;
            ShowMatch(id);
        }

        public void ShowMatch(string matchId)
        {
            _matchId = matchId;
            // When the id is blank, TryLoadMatch is never called, so _match would keep the
            // previous match unless it is cleared below.
            if (string.IsNullOrWhiteSpace(matchId) || !MatchRepository.TryLoadMatch(matchId, out _match))
            {
                // Cleared explicitly so that ShowInnings and PlayerName never work on a stale
                // match after a failed load.
                _match = null;
                SetText(titleText, "No match selected.");
                SetText(detailText, "");
                SetText(inningsSummaryText, "");
                if (inningsDropdown != null) inningsDropdown.ClearOptions();
                battingTable?.ClearAll();
                bowlingTable?.ClearAll();
                return;
            }

            string type = _match.MatchType == MatchType.Test ? "Test" : $"{_match.LimitedOvers} overs";
            string result = !string.IsNullOrWhiteSpace(_match.ResultText)
                ? _match.ResultText
                : (_match.IsCompleted ? "Match completed." : "In progress");
            SetText(titleText, TeamDisplayNameResolver.ForMatch(_match));
            SetText(detailText, $"{_match.Venue} · {_match.MatchDateIso} · {type}\n{result}");

            var labels = new List<string>();
            for (int i = 0; i < _match.Innings.Count; i++)
            {
                // The null-conditional lets a null innings entry still get a label instead of
                // throwing.
                Team batting = _match.GetTeamById(_match.Innings[i]?.BattingTeamId);
                labels.Add($"Innings {i + 1}: {TeamDisplayNameResolver.ForTeam(batting, "Batting")}");
            }

            // Keeps the index valid for the list. For example, a current index of 3 with two
            // innings gives 1, and no innings gives Clamp(x, 0, 0) = 0, which ShowInnings then
            // reports as "No innings yet."
            int index = Mathf.Clamp(_match.CurrentInningsIndex, 0, Mathf.Max(0, labels.Count - 1));
            if (inningsDropdown != null)
            {
                inningsDropdown.ClearOptions();
                inningsDropdown.AddOptions(labels);
                // Sets the value without raising onValueChanged, so ShowInnings runs only once,
                // from the explicit call below.
                inningsDropdown.SetValueWithoutNotify(index);
                inningsDropdown.RefreshShownValue();
            }

            ShowInnings(index);
        }

        /// <summary>
        /// Batters and bowlers are listed in order of appearance. Wicket and bowler-credit rules
        /// follow the scoring page: retired hurt is not out, and run outs, handled ball, obstructing
        /// and timed out, or any wicket off a no-ball, are not the bowler's.
        /// </summary>
        private void ShowInnings(int index)
        {
            // An out-of-range index or a null innings entry both end in the empty state below.
            Innings inn = _match != null && index >= 0 && index < _match.Innings.Count ? _match.Innings[index] : null;
            if (inn == null)
            {
                SetText(inningsSummaryText, "No innings yet.");
                battingTable?.ClearAll();
                bowlingTable?.ClearAll();
                return;
            }

            var batterIds = new List<string>();
            var bowlerIds = new List<string>();
            // Each value array is created zero-filled by Get on first use and is changed in place,
            // so the counts build up across deliveries.
            var bat = new Dictionary<string, int[]>();   // runs, balls, fours, sixes
            var bowl = new Dictionary<string, int[]>();  // legal balls, runs, wickets, wides, no-balls
            // The key joins the bowler id and the over number, for example "p7:3", so each
            // bowler's overs are tallied separately for the maiden count.
            var overRuns = new Dictionary<string, int[]>(); // bowler:over -> runs, legal balls
            var howOut = new Dictionary<string, string>();
            var fallOfWickets = new List<string>();
            int runs = 0, wickets = 0, legalBalls = 0, wides = 0, noBalls = 0, byes = 0, legByes = 0, penalty = 0;

            // Batter ids are collected in order of first appearance: the openers first, then the
            // players as they turn up in deliveries, and finally whoever is at the crease now.
            AddId(batterIds, inn.InitialStrikerId);
            AddId(batterIds, inn.InitialNonStrikerId);
            foreach (Delivery d in inn.Deliveries)
            {
                if (d == null) continue;

                AddId(batterIds, d.StrikerId);
                AddId(batterIds, d.NonStrikerId);
                AddId(bowlerIds, d.BowlerId);

                int ballRuns = d.TotalRunsThisBall;
                runs += ballRuns;
                // Legal balls alone make up the overs figure, so wides and no-balls do not advance
                // it.
                if (d.IsLegalDelivery) legalBalls++;

                // Negative extras are clamped to zero before they are added to any total.
                int extra = Mathf.Max(0, d.ExtrasRuns);
                switch (d.ExtrasType)
                {
                    case ExtrasType.Wide: wides += extra; break;
                    case ExtrasType.NoBall: noBalls += extra; break;
                    case ExtrasType.Byes: byes += extra; break;
                    case ExtrasType.LegByes: legByes += extra; break;
                    case ExtrasType.Penalty: penalty += extra; break;
                }

                if (!string.IsNullOrWhiteSpace(d.StrikerId))
                {
                    int[] b = Get(bat, d.StrikerId, 4);
                    b[0] += Mathf.Max(0, d.RunsOffBat);
                    // Whether a ball counts as faced comes from the delivery itself, not from the
                    // extras type, so the balls column follows CountsAsBallFaced alone.
                    if (d.CountsAsBallFaced) b[1]++;
                    if (d.RunsOffBat == 4) b[2]++;
                    if (d.RunsOffBat == 6) b[3]++;
                }

                if (!string.IsNullOrWhiteSpace(d.BowlerId))
                {
                    int bowlerRuns = d.RunsChargedToBowler;
                    int[] w = Get(bowl, d.BowlerId, 5);
                    if (d.IsLegalDelivery) w[0]++;
                    w[1] += bowlerRuns;
                    // Wickets taken off a no-ball and non-bowling dismissals add nothing here; see
                    // CreditsBowler.
                    if (CreditsBowler(d)) w[2]++;
                    if (d.ExtrasType == ExtrasType.Wide) w[3] += extra;
                    if (d.ExtrasType == ExtrasType.NoBall) w[4] += extra;

                    int[] o = Get(overRuns, d.BowlerId + ":" + d.OverNumber, 2);
                    o[0] += bowlerRuns;
                    if (d.IsLegalDelivery) o[1]++;
                }

                // Retired hurt is recorded as a wicket on the delivery but leaves the wicket count
                // and the fall of wickets unchanged.
                if (d.IsWicket && d.WicketType != WicketType.RetiredHurt)
                {
                    wickets++;
                    if (!string.IsNullOrWhiteSpace(d.PlayerOutId))
                    {
                        // The dismissed player is added in case the striker and non-striker fields
                        // on this delivery did not already name them.
                        AddId(batterIds, d.PlayerOutId);
                        howOut[d.PlayerOutId] = Dismissal(d);
                        // The score and overs already include this ball. For example, a wicket on
                        // the fourth legal ball of the third over with 52 runs scored gives "52/3
                        // (…, 2.4)" when it is the third wicket.
                        fallOfWickets.Add($"{runs}/{wickets} ({PlayerName(d.PlayerOutId)}, {OversText(legalBalls)})");
                    }
                }

                // The new batter is added after the dismissal, so they follow the dismissed player
                // in the card's order.
                AddId(batterIds, d.ReplacementBatterId);
            }

            // Batters and the bowler who are named on the innings but have no deliveries yet are
            // appended here, so they still get a row.
            AddId(batterIds, inn.StrikerId);
            AddId(batterIds, inn.NonStrikerId);
            AddId(bowlerIds, inn.CurrentBowlerId);

            // Only the current innings of an unfinished match highlights the players now at the
            // crease and the bowler now bowling.
            bool live = !_match.IsCompleted && index == _match.CurrentInningsIndex;
            var battingRows = new List<ScorecardTableBuilder.RowData>();
            foreach (string id in batterIds)
            {
                bool atCrease = id == inn.StrikerId || id == inn.NonStrikerId;
                // A batter with no balls on strike, no dismissal and no place at the crease is
                // left out, such as a non-striker who retired hurt before facing.
                if (!bat.TryGetValue(id, out int[] b) && !howOut.ContainsKey(id) && !atCrease) continue;
                // A batter with no record, such as someone run out as non-striker before facing a
                // ball, is shown with zeros.
                b = b ?? new int[4];

                // Strike rate is runs per 100 balls faced, so 25 runs off 20 balls gives "125.0";
                // with no balls faced it shows "0.0".
                string strikeRate = b[1] > 0 ? (b[0] * 100f / b[1]).ToString("0.0") : "0.0";
                string dismissal = howOut.TryGetValue(id, out string how) ? how : "not out";
                battingRows.Add(new ScorecardTableBuilder.RowData(
                    new[] { PlayerName(id), dismissal, b[0].ToString(), b[1].ToString(), b[2].ToString(), b[3].ToString(), strikeRate },
                    live && atCrease && !howOut.ContainsKey(id)));
            }

            var bowlingRows = new List<ScorecardTableBuilder.RowData>();
            foreach (string id in bowlerIds)
            {
                // A bowler named only as the current bowler has no figures yet and gets a row of
                // zeros.
                if (!bowl.TryGetValue(id, out int[] w)) w = new int[5];

                int maidens = 0;
                foreach (var over in overRuns)
                {
                    // A maiden needs at least six legal balls with no runs charged to the bowler,
                    // so an over cut short is not counted.
                    if (over.Key.StartsWith(id + ":") && over.Value[0] == 0 && over.Value[1] >= 6) maidens++;
                }

                // Economy is runs per six legal balls, so 20 runs off 15 balls gives "8.00".
                string economy = w[0] > 0 ? (w[1] * 6f / w[0]).ToString("0.00") : "0.00";
                bowlingRows.Add(new ScorecardTableBuilder.RowData(
                    new[] { PlayerName(id), OversText(w[0]), maidens.ToString(), w[1].ToString(), w[2].ToString(), w[3].ToString(), w[4].ToString(), economy },
                    live && id == inn.CurrentBowlerId));
            }

            Team battingTeam = _match.GetTeamById(inn.BattingTeamId);
            // The extras total is the sum of the five clamped extras counts gathered in the loop.
            int extras = wides + noBalls + byes + legByes + penalty;
            string summary =
                $"{TeamDisplayNameResolver.ForTeam(battingTeam, "Batting")} {runs}/{wickets} ({OversText(legalBalls)} ov)\n" +
                $"Extras {extras} (Wd {wides}, NB {noBalls}, B {byes}, LB {legByes}, P {penalty})";
            if (fallOfWickets.Count > 0)
                summary += "\nFall of wickets: " + string.Join(" · ", fallOfWickets);
            SetText(inningsSummaryText, summary);

            if (battingTable != null)
            {
                // The header is rebuilt on every call, and its columns match the order of the cell
                // arrays built for the batting rows above.
                battingTable.BuildHeader("Batter", "Dismissal", "R", "B", "4s", "6s", "SR");
                battingTable.SetRows(battingRows);
            }

            if (bowlingTable != null)
            {
                bowlingTable.BuildHeader("Bowler", "O", "M", "R", "W", "Wd", "NB", "Econ");
                bowlingTable.SetRows(bowlingRows);
            }
        }

        /// <summary>
        /// Back to the scoring page when it lies under the scorecard, else to the start page. The
        /// scoring page is re-shown, so its own refresh on enable runs.
        /// </summary>
        private void Close()
        {
            // Without a router, the page simply hides itself.
            if (pageRouter == null)
            {
                gameObject.SetActive(false);
                return;
            }

            if (pageRouter.pageScoring != null && pageRouter.pageScoring.activeSelf)
            {
                // Unity calls OnEnable only when an object goes from inactive to active, so the
                // page is switched off first.
                pageRouter.pageScoring.SetActive(false);
                pageRouter.ShowScoring();
            }
            else
            {
                pageRouter.ShowEmpty();
            }
        }

        private static bool CreditsBowler(Delivery d)
        {
            // A no-ball cancels the credit for any dismissal type, and so does a delivery that is
            // not a wicket.
            if (!d.IsWicket || d.ExtrasType == ExtrasType.NoBall) return false;
            switch (d.WicketType)
            {
                case WicketType.Bowled:
                case WicketType.Caught:
                case WicketType.LBW:
                case WicketType.Stumped:
                case WicketType.HitWicket:
                    return true;
                default:
                    return false;
            }
        }

        private string Dismissal(Delivery d)
        {
            string bowler = PlayerName(d.BowlerId);
            // A missing fielder shows as "?" in caught and stumped entries.
            string fielder = string.IsNullOrWhiteSpace(d.FielderId) ? "?" : PlayerName(d.FielderId);
            switch (d.WicketType)
            {
                case WicketType.Bowled: return $"b {bowler}";
                case WicketType.LBW: return $"lbw b {bowler}";
                case WicketType.HitWicket: return $"hit wicket b {bowler}";
                case WicketType.Caught: return $"c {fielder} b {bowler}";
                case WicketType.Stumped: return $"st {fielder} b {bowler}";
                // A run out lacking a fielder id prints plainly, without empty brackets.
                case WicketType.RunOut: return string.IsNullOrWhiteSpace(d.FielderId) ? "run out" : $"run out ({fielder})";
                case WicketType.ObstructingField: return "obstructing the field";
                case WicketType.HandledBall: return "handled the ball";
                case WicketType.TimedOut: return "timed out";
                // Any other wicket type prints its enum name.
                default: return d.WicketType.ToString();
            }
        }

        private string PlayerName(string playerId)
        {
            // TeamA is searched first, then TeamB; both teams are reached through _match, so a
            // loaded match is required.
            Player player = _match.TeamA?.FindPlayerById(playerId) ?? _match.TeamB?.FindPlayerById(playerId);
            return player != null ? player.Name : "Player";
        }

        private static string OversText(int legalBalls)
        {
            // Integer division gives whole overs and the remainder gives the balls, so 15 legal
            // balls gives "2.3" and 0 gives "0.0".
            return $"{legalBalls / 6}.{legalBalls % 6}";
        }

        private static void AddId(List<string> ids, string id)
        {
            // Blank ids are skipped and repeats are ignored, so the first appearance fixes each
            // player's place in the list.
            if (!string.IsNullOrWhiteSpace(id) && !ids.Contains(id)) ids.Add(id);
        }

        /// <summary>
        /// Returns the stored array itself, so increments made by the caller are kept in the map.
        /// </summary>
        private static int[] Get(Dictionary<string, int[]> map, string key, int size)
        {
            if (!map.TryGetValue(key, out int[] values))
            {
                values = new int[size];
                map[key] = values;
            }

            return values;
        }

        private static void SetText(TMP_Text text, string value)
        {
            if (text != null) text.text = value;
        }
    }
}
