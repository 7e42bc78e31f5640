using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using JalriTor.Core.ClubTeam;
using CricketMatch = JalriTor.Core.Model.Match;
using JalriTor.Core.Services;
using JalriTor.UI.Scoring;
using Xunit;

namespace JalriTor.Tests.Scoring
{
    /// <summary>
    /// The Cricket scene driven by typed input, with a club of two cricket teams of eleven
    /// (Lions L01..L11, where L05 is Jo Smith by name; Tigers T01..T11) in the club database.
    /// </summary>
    public abstract class MatchAppTest : AppTest
    {
        protected const string W = "Pages/PageSetup", S = "Pages/PageScoring", E = S + "/extrasDialog", D = S + "/wicketDialog";
        private readonly string _servicesUrl = SwapServicesUrl("http://127.0.0.1:9");

        protected MatchAppTest()
        {
            var club = ClubTeamRepository.CreateClub("Kent CC", "", "");
            foreach (string team in new[] { "Lions", "Tigers" })
            {
                var drafts = Enumerable.Range(1, 11).Select(i => new PlayerRosterEntryDraft { displayName = $"{team[0]}{i:00}" }).ToList();
                if (team == "Lions") drafts[4] = new PlayerRosterEntryDraft { firstName = "Jo", lastName = "Smith", displayName = "L05" };
                ClubTeamRepository.UpsertTeamRoster(club.id, "", team, "", "Cricket", drafts);
            }
            StartApp("Cricket");
        }

        private static string SwapServicesUrl(string url)
        {
            string old = Environment.GetEnvironmentVariable("JALRITOR_SERVICES_URL");
            Environment.SetEnvironmentVariable("JALRITOR_SERVICES_URL", url);
            return old;
        }

        public override void Dispose()
        {
            base.Dispose();
            SwapServicesUrl(_servicesUrl);
        }

        /// <summary>Runs the typed commands; fails on any the start refuses.</summary>
        protected void Run(params string[] commands)
        {
            foreach (string command in commands)
            {
                string output = Do(command);
                Assert.False(output.StartsWith("!"), command + ": " + output);
            }
        }

        /// <summary>The text `show` prints for the object at the path, or null when it is not shown.</summary>
        protected string Text(string path)
        {
            var m = Regex.Match(Show(), "^" + Regex.Escape(path) + " text=\"(.*)\"$", RegexOptions.Multiline);
            return m.Success ? m.Groups[1].Value : null;
        }

        protected string MatchId => Find<ScoringController>().CurrentMatch.MatchId;

        protected CricketMatch Saved(string id)
        {
            CricketMatch match = null;
            Settle();
            RunUntil(() => SaveService.TryLoadFromPath(Path.Combine(DataPath, "matches", id + ".json"), out match), 5f, "match file");
            return match;
        }

        /// <summary>Waits until the match file holds the given number of deliveries in all.</summary>
        protected void AssertSavedBalls(int count)
        {
            string id = MatchId;
            RunUntil(() => SaveService.TryLoadFromPath(Path.Combine(DataPath, "matches", id + ".json"), out var m)
                && m.Innings.Sum(i => i.Deliveries.Count) == count, 5f, count + " saved deliveries");
        }

        /// <summary>The wizard from the empty page: overs, venue, date, both elevens, Lions win the toss and bat.</summary>
        protected void CreateMatch(int overs = 1, string venue = "Oval", string date = "2025-06-01")
        {
            Run("click Pages/PageEmptyState/btnNewMatch", $"type {W}/Step1/oversInput {overs}", $"click {W}/footerNextButton",
                $"type {W}/Step2/venueInput {venue}", $"type {W}/Step2/dateInput {date}", $"click {W}/footerNextButton");
            foreach (char side in "AB")
                for (int i = 0; i < 11; i++)
                    Run($"click {W}/Step3/managedTeamsPanel/team{side}PlayerCardsRoot/playerCardPrefab(Clone)[{i}]");
            Run($"click {W}/footerNextButton", $"click {W}/footerNextButton", $"click {W}/footerStartButton");
        }

        /// <summary>Picks striker, non-striker and bowler by their dropdown index and sets them.</summary>
        protected void OnField(int striker, int nonStriker, int bowler)
            => Run($"pick {S}/setupOnFieldPanel/strikerDropdown {striker}", $"pick {S}/setupOnFieldPanel/nonStrikerDropdown {nonStriker}",
                $"pick {S}/setupOnFieldPanel/bowlerDropdown {bowler}", $"click {S}/setupOnFieldPanel/setOnFieldButton");

        /// <summary>Digits are runs off the bat; W is the striker bowled, the first free batter in.</summary>
        protected void Balls(string balls)
        {
            foreach (char b in balls)
                Run(b == 'W' ? new[] { $"click {S}/btnWkt", $"click {D}/confirmButton" } : new[] { $"click {S}/btn{b}" });
        }

        protected void Pause()
        {
            Settle();
            Run("click TopBar/TopBarState/btnEndSession", "click Modals/ConfirmStop/btnConfirm");
        }

        protected void Home()
        {
            Settle();
            Run($"click {S}/TopBarHome/btnHome");
        }

        /// <summary>A one-over match: Lions make 4, Tigers chase it with a six and the result is confirmed.</summary>
        protected void PlayCompletedMatch()
        {
            CreateMatch();
            OnField(0, 1, 0);
            Balls("400000");
            Run($"click {S}/nextInningsPanel/startNextInningsButton");
            OnField(0, 1, 0);
            Balls("6");
            Run($"click {S}/confirmMatchCompleteModal/confirmButton");
        }
    }
}
