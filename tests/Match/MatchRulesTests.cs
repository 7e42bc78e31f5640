/*
 * Checks the setup wizard's refusals, every wicket dialog dismissal and the three limited-overs
 * results through the scene, with theories built on the MatchAppTest helpers.
 */
using Xunit;

namespace JalriTor.Tests.Scoring
{
    /// <summary>The wizard's refusals, the wicket dialog's dismissals and the limited-overs result, through the scene.</summary>
    public class MatchRulesTests : MatchAppTest
    {
        [Theory]
        [InlineData("2025-6-1", 11, 1, "Date format must be YYYY-MM-DD (e.g., 2026-02-09).")]
        [InlineData("2025-06-01", 10, 1, "Select exactly 11 players for each team's squad before continuing.")]
        [InlineData("2025-06-01", 11, 0, "Please select two different teams.")]
        public void WizardRefusesIncompleteDetails(string date, int players, int teamB, string message)
        {
            // Step 1 is passed with its default overs.
            Run("click Pages/PageEmptyState/btnNewMatch", $"click {W}/footerNextButton",
                $"type {W}/Step2/venueInput Oval", $"type {W}/Step2/dateInput {date}", $"click {W}/footerNextButton");
            // Only a well-formed date gets the wizard to step 3. A bad date keeps it on step 2
            // with the format message.
            if (date.Length == 10)
            {
                // Index 0 picks the same team as side A, which gives the two-different-teams
                // refusal. Index 1 picks Tigers.
                Run($"pick {W}/Step3/managedTeamsPanel/managedTeamBDropdown {teamB}");
                for (int i = 0; i < 11; i++)
                    Run($"click {W}/Step3/managedTeamsPanel/teamBPlayerCardsRoot/playerCardPrefab(Clone)[{i}]");
                // Side A's cards are clicked only when the teams differ, and 10 leaves the squad
                // one short.
                for (int i = 0; i < players && teamB == 1; i++)
                    Run($"click {W}/Step3/managedTeamsPanel/teamAPlayerCardsRoot/playerCardPrefab(Clone)[{i}]");
                Run($"click {W}/footerNextButton");
            }
            Assert.Equal(message, Text($"{W}/statusText"));
            // Each refusal keeps the wizard off step 4.
            Assert.Null(Text($"{W}/Step4/tossWinnerDropdown"));
        }

        [Theory]
        [InlineData(0, false, "b T01", "0/1", "1")]
        [InlineData(1, true, "c T03 b T01", "0/1", "1")]
        [InlineData(2, false, "lbw b T01", "0/1", "1")]
        [InlineData(3, true, "run out (T03)", "0/1", "0")]
        [InlineData(4, true, "st T03 b T01", "0/1", "1")]
        [InlineData(5, false, "hit wicket b T01", "0/1", "1")]
        [InlineData(6, false, "not out", "0/0", "0")]
        [InlineData(7, false, "obstructing the field", "0/1", "0")]
        [InlineData(8, false, "handled the ball", "0/1", "0")]
        [InlineData(9, false, "timed out", "0/1", "0")]
        [InlineData(-1, true, "run out (T03)", "1/1", "0")]
        public void WicketDialogRecordsEachDismissal(int kind, bool fielder, string dismissal, string score, string bowlerWickets)
        {
            CreateMatch();
            OnField(0, 1, 0);
            // Kind -1 is a no-ball with the dismissal toggle on. Its expected run out and 1/1
            // score count the no-ball run and give the bowler no wicket.
            if (kind < 0)
                Run($"click {S}/btnNb", $"toggle {E}/dismissalToggleRow/dismissalToggle on", $"click {E}/confirmButton");
            else
                Run($"click {S}/btnWkt", $"pick {D}/wicketTypeDropdown {kind}");
            // Fielder index 2 is T03, as the expected dismissal texts show.
            if (fielder) Run($"pick {D}/fielderRow/fielderDropdown 2");
            Run($"click {D}/confirmButton");

            Assert.Equal(("L01", dismissal), (Text($"{S}/battingContent/batsmanRowPrefab(Clone)[0]/nameText"), Text($"{S}/battingContent/batsmanRowPrefab(Clone)[0]/dismissalText")));
            // Run out, obstructing, handled and timed out credit the bowler no wicket. Kind 6, not
            // out, adds no wicket to the score.
            Assert.Equal(("Kent CC -> Lions " + score, bowlerWickets), (Text($"{S}/teamScoreText"), Text($"{S}/bowlingContent/bowlerRowPrefab(Clone)/wText")));
            // In every case L03, the first free batter, is on the field.
            Assert.Contains("L03", Text($"{S}/onFieldCurrentlyText"));
        }

        [Theory]
        [InlineData("W6", "Kent CC -> Tigers won by 9 wickets (with 4 balls remaining)")]
        [InlineData("100000", "Kent CC -> Lions won by 3 runs")]
        [InlineData("400000", "Match tied")]
        public void LimitedOversResultFollowsTheChase(string chase, string result)
        {
            CreateMatch();
            OnField(0, 1, 0);
            Balls("400000");
            Run($"click {S}/nextInningsPanel/startNextInningsButton");
            OnField(0, 1, 0);
            Balls(chase);
            // The modal body holds a literal backslash-n after the result line.
            Assert.StartsWith(result + "\\n", Text($"{S}/confirmMatchCompleteModal/bodyText"));
            Run($"click {S}/confirmMatchCompleteModal/confirmButton");
            Assert.Equal(result, Saved(MatchId).ResultText);
        }
    }
}
