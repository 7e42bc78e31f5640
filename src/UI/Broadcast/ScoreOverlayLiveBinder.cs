/*
 * Builds a live cricket score overlay by recounting the current innings' delivery list into score,
 * overs, extras, batter, bowler and chase labels. OnEnable draws once straight away, then Update
 * redraws at most refreshHz times per second of unscaled time. Tick walks every delivery for the
 * team totals, and static helpers walk the same list again for one batter's or one bowler's
 * figures. BuildChaseText reads the first and current innings to work out the target line. Each
 * label is optional and is skipped when it is not assigned, so any subset of them can be wired.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JalriTor.Core.Model;
using JalriTor.UI.Scoring;
using TMPro;
using UnityEngine;

namespace JalriTor.UI.Broadcast
{
    public class ScoreOverlayLiveBinder : MonoBehaviour
    {
        /// <summary>
        /// When this is unassigned, every Tick returns before writing anything, so the labels keep
        /// whatever text they already had.
        /// </summary>
        [SerializeField] private ScoringController scoringController;

        /// <summary>
        /// Sets how many redraws happen per second. Update also clamps this to at least 1, so a
        /// zero set from code cannot divide by zero; a value of 10 gives one redraw every 0.1 s.
        /// </summary>
        [Header("Refresh")]
        [Range(1, 30)]
        [SerializeField] private int refreshHz = 10;

        /// <summary>
        /// Tick tests each label with Unity's object-to-bool check, which is false for an
        /// unassigned or destroyed object, and leaves that label alone.
        /// </summary>
        [Header("Overlay UI (target)")]
        [SerializeField] private TMP_Text teamScoreText;
        [SerializeField] private TMP_Text oversText;
        [SerializeField] private TMP_Text extrasText;
        [SerializeField] private TMP_Text battersText;
        [SerializeField] private TMP_Text bowlerText;
        [SerializeField] private TMP_Text chaseText;

        /// <summary>
        /// Holds the unscaled time at which the next redraw is due; zero means the next redraw
        /// happens at once.
        /// </summary>
        private float _nextTick;

        private void OnEnable()
        {
            // Resetting this makes the first Update after re-enabling redraw at once, instead of
            // waiting out an interval left over from before the component was disabled.
            _nextTick = 0f;
            Tick(force: true);
        }

        private void Update()
        {
            // Unscaled time keeps the overlay refreshing even while Time.timeScale is zero.
            if (Time.unscaledTime < _nextTick)
            {
                return;
            }

            // The next due time is measured from now, not from the previous due time, so a slow
            // frame pushes the schedule back instead of causing catch-up redraws.
            _nextTick = Time.unscaledTime + (1f / Mathf.Max(1, refreshHz));
            Tick(force: false);
        }

        private void Tick(bool force)
        {
            if (scoringController == null)
            {
                return;
            }

            Match match = scoringController.CurrentMatch;
            if (match == null || match.CurrentInnings == null)
            {
                return;
            }

            Innings innings = match.CurrentInnings;
            if (innings == null)
            {
                return;
            }

            Team battingTeam = match.GetTeamById(innings.BattingTeamId);
            Team bowlingTeam = match.GetTeamById(innings.BowlingTeamId);

            // Every figure is rebuilt from the full delivery list on each tick, with no cached
            // totals, so any change to that list shows on the next refresh.
            int totalRuns = 0;
            int wickets = 0;
            int legalBalls = 0;
            int wideRuns = 0;
            int noBallRuns = 0;
            int byeRuns = 0;
            int legByeRuns = 0;

            // A null list is treated as empty, which displays 0/0 and 0.0 overs.
            IReadOnlyList<Delivery> deliveries = innings.Deliveries ?? new List<Delivery>();
            foreach (Delivery delivery in deliveries)
            {
                if (delivery == null)
                {
                    continue;
                }

                totalRuns += delivery.TotalRunsThisBall;
                // A delivery marked as a wicket with the retired-hurt type does not add to the
                // wickets-fallen count.
                if (delivery.IsWicket && delivery.WicketType != WicketType.RetiredHurt)
                {
                    wickets++;
                }

                if (delivery.IsLegalDelivery)
                {
                    legalBalls++;
                }

                // Extras of any other type still count toward totalRuns but are left out of the
                // extras figure.
                switch (delivery.ExtrasType)
                {
                    case ExtrasType.Wide:
                        wideRuns += delivery.ExtrasRuns;
                        break;
                    case ExtrasType.NoBall:
                        noBallRuns += delivery.ExtrasRuns;
                        break;
                    case ExtrasType.Byes:
                        byeRuns += delivery.ExtrasRuns;
                        break;
                    case ExtrasType.LegByes:
                        legByeRuns += delivery.ExtrasRuns;
                        break;
                }
            }

            int extras = wideRuns + noBallRuns + byeRuns + legByeRuns;

            // Legal balls are turned into overs-and-balls notation; for example, 20 legal balls
            // gives "3.2", meaning three overs and two balls.
            string oversText = $"{legalBalls / 6}.{legalBalls % 6}";
            if (teamScoreText)
            {
                // The team name falls back to "Batting" when no batting team was found for the
                // innings.
                teamScoreText.text = $"{battingTeam?.DisplayName ?? "Batting"} {totalRuns}/{wickets}";
            }

            if (this.oversText)
            {
                this.oversText.text = $"{oversText} ov";
            }

            if (extrasText)
            {
                extrasText.text = $"Extras {extras}";
            }

            string strikerId = innings.StrikerId;
            string nonStrikerId = innings.NonStrikerId;
            (int strikerRuns, int strikerBalls) = GetBatterRunsBalls(deliveries, strikerId);
            (int partnerRuns, int partnerBalls) = GetBatterRunsBalls(deliveries, nonStrikerId);
            // For a blank or unknown id, the name shows as "-"; a blank id also gives figures of
            // 0(0).
            string strikerName = ResolveName(battingTeam, strikerId);
            string partnerName = ResolveName(battingTeam, nonStrikerId);

            if (battersText)
            {
                battersText.text = $"{strikerName}* {strikerRuns}({strikerBalls})   {partnerName} {partnerRuns}({partnerBalls})";
            }

            string bowlerId = innings.CurrentBowlerId;
            string bowlerName = ResolveName(bowlingTeam, bowlerId);
            // The balls in the current over come from the innings' own legal-ball count, not from
            // this bowler's count.
            int currentOverBalls = legalBalls % 6;
            (int bowlerRuns, int bowlerWickets, int bowlerLegalBalls) = GetBowlerFigures(deliveries, bowlerId);
            string bowlerOversText = $"{bowlerLegalBalls / 6}.{bowlerLegalBalls % 6}";
            if (bowlerText)
            {
                // The bowler's figures are shown as wickets then runs; for example, 2 wickets for
                // 31 runs reads "2/31".
                bowlerText.text = $"{bowlerName}  this over: 0.{currentOverBalls}  |  {bowlerOversText} ov  {bowlerWickets}/{bowlerRuns}";
            }

            if (chaseText)
            {
                // BuildChaseText returns an empty string whenever no chase line applies, which
                // clears the label.
                chaseText.text = BuildChaseText(match);
            }
        }

        private static (int runs, int balls) GetBatterRunsBalls(IEnumerable<Delivery> deliveries, string batterId)
        {
            // A blank id returns zeros without scanning the list.
            if (string.IsNullOrWhiteSpace(batterId))
            {
                return (0, 0);
            }

            int runs = 0;
            int balls = 0;
            // Only deliveries where this batter was on strike are counted.
            foreach (Delivery delivery in deliveries)
            {
                if (delivery == null || delivery.StrikerId != batterId)
                {
                    continue;
                }

                runs += Mathf.Max(0, delivery.RunsOffBat);
                // Legal deliveries and no-balls count as balls faced. A wide faced by the striker
                // does not add to the ball count.
                if (delivery.CountsAsBallFaced)
                {
                    balls++;
                }
            }

            return (runs, balls);
        }

        private static (int runs, int wickets, int legalBalls) GetBowlerFigures(IEnumerable<Delivery> deliveries, string bowlerId)
        {
            if (string.IsNullOrWhiteSpace(bowlerId))
            {
                return (0, 0, 0);
            }

            int runs = 0;
            int wickets = 0;
            int balls = 0;
            foreach (Delivery delivery in deliveries)
            {
                if (delivery == null || delivery.BowlerId != bowlerId)
                {
                    continue;
                }

                // The bowler's runs are the full runs of each ball, byes, leg byes and penalty runs
                // excluded, so this figure is runs off the bat plus wides and no-balls.
                runs += delivery.RunsChargedToBowler;
                if (delivery.IsLegalDelivery)
                {
                    balls++;
                }

                // Run outs and retired-hurt dismissals are not credited to the bowler as wickets.
                if (delivery.IsWicket && delivery.WicketType != WicketType.RunOut && delivery.WicketType != WicketType.RetiredHurt)
                {
                    wickets++;
                }
            }

            return (runs, wickets, balls);
        }

        private static string ResolveName(Team team, string playerId)
        {
            if (team == null || string.IsNullOrWhiteSpace(playerId))
            {
                return "-";
            }

            // Players are matched by Id, and the first match wins if two players share the same
            // id.
            Player player = team.Players?.FirstOrDefault(x => x.Id == playerId);
            return player == null ? "-" : player.Name;
        }

        private static string BuildChaseText(Match match)
        {
            if (match == null)
            {
                return "";
            }

            // A chase line is only built for a limited-overs match that has at least two innings.
            if (match.MatchType != MatchType.LimitedOvers)
            {
                return "";
            }

            if (match.Innings == null || match.Innings.Count < 2)
            {
                return "";
            }

            // Outside the second innings (index 1), only the stored target is shown, clamped at
            // zero.
            if (match.CurrentInningsIndex != 1)
            {
                return $"Target: {Mathf.Max(0, match.TargetRuns)}";
            }

            Innings chaseInnings = match.CurrentInnings;
            int target = match.TargetRuns;
            // When no positive target is stored, the target is taken as the first innings total
            // plus one; for example, a total of 150 gives 151.
            if (target <= 0 && match.Innings.Count >= 1)
            {
                int firstInningsRuns = 0;
                IReadOnlyList<Delivery> firstInningsDeliveries = match.Innings[0].Deliveries ?? new List<Delivery>();
                foreach (Delivery delivery in firstInningsDeliveries)
                {
                    if (delivery != null)
                    {
                        firstInningsRuns += delivery.TotalRunsThisBall;
                    }
                }

                target = firstInningsRuns + 1;
            }

            int chaseRuns = 0;
            int chaseLegalBalls = 0;
            IReadOnlyList<Delivery> chaseDeliveries = chaseInnings.Deliveries ?? new List<Delivery>();
            foreach (Delivery delivery in chaseDeliveries)
            {
                if (delivery == null)
                {
                    continue;
                }

                chaseRuns += delivery.TotalRunsThisBall;
                if (delivery.IsLegalDelivery)
                {
                    chaseLegalBalls++;
                }
            }

            int need = Mathf.Max(0, target - chaseRuns);
            // Balls left come from the match's over limit; 20 overs gives 120 balls, so after 80
            // legal balls 40 remain. With 100 scored against a target of 151, the line reads "Need
            // 51 off 40". Both numbers clamp at zero once the target is passed or the overs run
            // out.
            int ballsLeft = Mathf.Max(0, match.LimitedOvers * 6 - chaseLegalBalls);
            return $"Target {target} | Need {need} off {ballsLeft}";
        }
    }
}
