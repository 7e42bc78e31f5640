/*
 * Builds one fixed, partly played limited-overs innings and checks the HTML that the scorecard and
 * summary exporters write to the reports folder, by searching for exact table rows. ReadFlat
 * strips each line break together with the whitespace around it, so a row can be matched as one
 * string whatever the indentation. Both tests share KnownMatch, so changing a delivery changes the
 * expected figures in both.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Regex = System.Text.RegularExpressions.Regex;
using JalriTor.Core.ClubTeam;
using JalriTor.Core.Model;
using MatchType = JalriTor.Core.Model.MatchType;
using JalriTor.Core.Services;
using Xunit;

namespace JalriTor.Tests.Core
{
    public class ExportTests : EngineTest
    {
        // Lions 18/1 in 1.1 overs: extras Wd 1, NB 1, LB 1; Bob bowled by Xan, who bowls the first over.
        private static Match KnownMatch()
        {
            var match = MatchRepository.CreateNewMatch(MatchType.LimitedOvers, "Oval", new DateTime(2025, 6, 1),
                "Lions", new List<string> { "Ann", "Bob", "Cat" }, "Tigers", new List<string> { "Xan", "Yul" }, 20);
            // Team A bats and team B bowls in this innings.
            var inn = new Innings(match.TeamA.Id, match.TeamB.Id);
            match.AddInnings(inn);
            string ann = match.TeamA.Players[0].Id, bob = match.TeamA.Players[1].Id, cat = match.TeamA.Players[2].Id;
            string xan = match.TeamB.Players[0].Id, yul = match.TeamB.Players[1].Id;
            inn.SetOpeners(ann, bob);
            inn.SetBowler(xan);
            inn.AddDelivery(new Delivery(0, 0, ann, bob, xan, 4, ExtrasType.None, 0));
            inn.AddDelivery(new Delivery(0, 1, ann, bob, xan, 1, ExtrasType.None, 0));
            // The wide repeats ball index 2 because it is not a legal ball. Its 1 run goes to
            // extras and to Xan, but Bob does not face a ball.
            inn.AddDelivery(new Delivery(0, 2, bob, ann, xan, 0, ExtrasType.Wide, 1));
            inn.AddDelivery(new Delivery(0, 2, bob, ann, xan, 6, ExtrasType.None, 0));
            // Bob is bowled on the fourth legal ball with the score 4+1+1+6 = 12, which gives the
            // fall-of-wicket entry "12/1 (Bob, 0.4)". Cat comes in as the replacement batter.
            inn.AddDelivery(new Delivery(0, 3, bob, ann, xan, 0, ExtrasType.None, 0, WicketType.Bowled, bob, null, cat));
            inn.AddDelivery(new Delivery(0, 4, cat, ann, xan, 2, ExtrasType.None, 0));
            inn.AddDelivery(new Delivery(0, 5, cat, ann, xan, 0, ExtrasType.None, 0));
            // The 2 off the bat count for Ann and as a ball she faces. Yul is charged 2+1 = 3 for
            // this ball, but it is not legal, so the over is still at ball 0.
            inn.AddDelivery(new Delivery(1, 0, ann, cat, yul, 2, ExtrasType.NoBall, 1));
            // The leg bye is the first legal ball of over 1 (1.1 overs). It is not charged to Yul,
            // who stays on 3, but Ann faces it. Her total is then 4+1+2 = 7 off 4 balls.
            inn.AddDelivery(new Delivery(1, 0, ann, cat, yul, 0, ExtrasType.LegByes, 1));
            // While the match is live, both reports show "In progress" as the result.
            match.MarkLive();
            return match;
        }

        private static string ReadFlat(string path) => Regex.Replace(File.ReadAllText(path), @"\s*\n\s*", "");

        [Fact]
        public void ScorecardShowsTotalsBattingAndBowlingFigures()
        {
            var match = KnownMatch();
            string path = MatchScorecardExporter.ExportHtml(match);
            Assert.Equal(Path.Combine(DataPath, "reports", match.MatchId + "_scorecard.html"), path);
            string html = ReadFlat(path);

            Assert.Contains("<b>Result:</b> In progress", html);
            Assert.Contains("<tr><td>Lions</td><td><b>18/1</b></td><td>1.1</td><td>3 (Wd 1, NB 1, B 0, LB 1, P 0)</td></tr>", html);
            // This is Ann's row: 7 runs off 4 balls, one four, no sixes, and a strike rate of
            // 7/4*100 = 175.0.
            Assert.Contains("<td class='num'><b>7</b></td><td class='num'>4</td><td class='num'>1</td><td class='num'>0</td><td class='num'>175.0</td>", html);
            Assert.Contains("<td>Bob</td><td class='muted'>b Xan</td><td class='num'><b>6</b></td><td class='num'>2</td><td class='num'>0</td><td class='num'>1</td><td class='num'>300.0</td>", html);
            Assert.Contains("<td>Cat</td><td class='muted'>not out</td><td class='num'><b>2</b></td><td class='num'>2</td>", html);
            // Xan bowls 1.0 overs, 0 maidens, 4+1+1+6+0+2+0 = 14 runs, 1 wicket, 1 wide, 0
            // no-balls, and economy 14/1 = 14.00.
            Assert.Contains("<td>Xan</td><td class='num'>1.0</td><td class='num'>0</td><td class='num'>14</td><td class='num'><b>1</b></td><td class='num'>1</td><td class='num'>0</td><td class='num'>14.00</td>", html);
            Assert.Contains("<td>Yul</td><td class='num'>0.1</td><td class='num'>0</td><td class='num'>3</td>", html);
            Assert.Contains("12/1 (Bob, 0.4)", html);
        }

        [Fact]
        public void SummaryShowsTotalsBattingAndBowlingFigures()
        {
            var match = KnownMatch();
            string path = MatchSummaryExporter.ExportHtml(match);
            Assert.Equal(Path.Combine(DataPath, "reports", match.MatchId + "_summary.html"), path);
            string html = ReadFlat(path);

            Assert.Contains("<b>Result:</b> In progress", html);
            // Unlike the scorecard, the summary labels wides as W and leaves out penalty runs.
            Assert.Contains("<tr><td>Lions</td><td>18/1</td><td>1.1</td><td>3 (W 1, NB 1, B 0, LB 1)</td></tr>", html);
            Assert.Contains("<tr><td>Ann</td><td>7</td><td>4</td><td>1</td><td>0</td><td>175.0</td></tr>", html);
            Assert.Contains("<tr><td>Bob</td><td>6</td><td>2</td><td>0</td><td>1</td><td>300.0</td></tr>", html);
            // Cat scores 2 off 2 balls, a strike rate of 100.0.
            Assert.Contains("<tr><td>Cat</td><td>2</td><td>2</td><td>0</td><td>0</td><td>100.0</td></tr>", html);
            Assert.Contains("<tr><td>Xan</td><td>1.0</td><td>14</td><td>1</td><td>14.00</td></tr>", html);
            Assert.Contains("<tr><td>Yul</td><td>0.1</td><td>3</td>", html);

            // Exporting again after completion shows the text passed to MarkCompleted as the
            // result.
            match.MarkCompleted("Lions won");
            Assert.Contains("<b>Result:</b> Lions won", ReadFlat(MatchSummaryExporter.ExportHtml(match)));
        }
    }
}
