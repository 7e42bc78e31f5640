/*
 * Runs the scoring app's jobs on the Cricket scene with the two club elevens set up by
 * MatchAppTest: the new match wizard, setting the players on the field, balls and extras with
 * their save, undo and redo, the innings change and the chase to a result, the scorecard, the HTML
 * reports, leaving with unsaved changes and the recent matches list. Assertions read the texts
 * shown on screen through Text and the saved match files or PlayerPrefs. Several tests start a
 * second match in the same session to check that its state does not carry over.
 */
using System.IO;
using System.Linq;
using JalriTor.Core.Model;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace JalriTor.Tests.Scoring
{
    /// <summary>The match jobs, each from the empty page of the Cricket scene by typed input.</summary>
    public class MatchJobTests : MatchAppTest
    {
        /// <summary>
        /// The recent row path has no index, so it matches only while a single match is listed.
        /// </summary>
        private const string Row = "Pages/PageEmptyState/recentSectionRoot/recentContent/recentRowPrefab(Clone)";

        [Fact]
        public void WizardCreatesSavesAndOpensTheMatch()
        {
            // The second Next on step 2 has no venue yet and is refused, so the wizard stays on
            // step 2.
            Run("click Pages/PageEmptyState/btnNewMatch", $"type {W}/Step1/oversInput 2", $"click {W}/footerNextButton", $"click {W}/footerNextButton");
            Assert.Equal(("Please enter a venue.", "Step 2 / 5"), (Text($"{W}/statusText"), Text($"{W}/stepIndicatorText")));
            Run($"type {W}/Step2/venueInput Oval", $"type {W}/Step2/dateInput 2025-06-01", $"click {W}/footerNextButton");
            foreach (char side in "AB")
                for (int i = 0; i < 11; i++)
                    Run($"click {W}/Step3/managedTeamsPanel/team{side}PlayerCardsRoot/playerCardPrefab(Clone)[{i}]");
            // Toss option 1 is Tigers and decision 1 is Field, as the summary shows.
            Run($"click {W}/footerNextButton", $"pick {W}/Step4/tossWinnerDropdown 1", $"pick {W}/Step4/tossDecisionDropdown 1", $"click {W}/footerNextButton");
            Assert.EndsWith("Toss: Kent CC -> Tigers won and chose to Field.", Text($"{W}/Step5/summaryText"));
            Run($"click {W}/footerStartButton");

            Assert.Equal("Kent CC -> Lions vs Kent CC -> Tigers | Oval | 2025-06-01", Text($"{S}/matchHeaderText"));
            var match = Saved(MatchId);
            Assert.Equal(("Oval", "2025-06-01", 2, SessionStatus.Live), (match.Venue, match.MatchDateIso, match.LimitedOvers, match.SessionStatus));
            // Tigers won the toss and chose to field, so Lions (TeamA) bat first.
            Assert.Equal(match.TeamA.Id, match.CurrentInnings.BattingTeamId);
            // The roster order from the club carries into the match: L01 to L11.
            Assert.Equal(Enumerable.Range(1, 11).Select(i => $"L{i:00}"), match.TeamA.Players.Select(p => p.Name));

            Pause();
            // Pausing shows a prompt to resume; cancelling it leaves the empty page, where a new
            // match restarts the wizard.
            Run("click Modals/ConfirmStop/btnCancel", "click Pages/PageEmptyState/btnNewMatch");
            Assert.Equal("Step 1 / 5", Text($"{W}/stepIndicatorText"));
        }

        [Fact]
        public void OnFieldPlayersAreSetFromTheDropdowns()
        {
            CreateMatch();
            // Scoring a bye before the players are set is refused with a status message.
            Run($"click {S}/btnB");
            Assert.Equal("Set striker, non-striker and bowler first.", Text($"{S}/statusText"));
            OnField(0, 0, 0);
            Assert.Equal("Striker and non-striker cannot be the same player.", Text($"{S}/statusText"));
            OnField(0, 1, 0);
            Assert.Equal("Striker - L01   Non-Striker - L02   Bowler - T01", Text($"{S}/onFieldCurrentlyText"));

            // Index 2 and 3 give L03 and L04, and bowler index 1 gives T02; the single then swaps
            // strike, so L04 is on strike.
            OnField(2, 3, 1);
            Balls("1");
            Assert.Equal("Striker - L04   Non-Striker - L03   Bowler - T02", Text($"{S}/onFieldCurrentlyText"));
            Assert.Equal("L03", Text($"{S}/battingContent/batsmanRowPrefab(Clone)[0]/nameText"));
        }

        [Fact]
        public void BallsUpdateTheScoreRowsAndChipsAndAreSaved()
        {
            CreateMatch(2);
            OnField(0, 1, 0);
            // A single then a four: L01 takes 1 and L02, now on strike, hits 4.
            Balls("14");
            AssertSavedBalls(2);
            // Wide 1; Nb4 is 1 extra plus 4 off the bat; a plain no-ball 1; a bye 1; leg byes 3.
            // Together with 1 and 4 that makes 16 runs over seven deliveries.
            Run($"click {S}/btnWd", $"click {E}/confirmButton",
                $"click {S}/btnNb", $"toggle {E}/includeExtrasToggleRow/includeExtrasToggle on", $"toggle {E}/noBallBatRunsToggleRow/noBallBatRunsToggle on",
                $"pick {E}/extrasCountDropdown 3", $"click {E}/confirmButton",
                $"click {S}/btnNb", $"click {E}/confirmButton",
                $"click {S}/btnB", $"click {E}/confirmButton",
                $"click {S}/btnLb", $"toggle {E}/includeExtrasToggleRow/includeExtrasToggle on", $"pick {E}/extrasCountDropdown 1", $"click {E}/confirmButton");
            AssertSavedBalls(7);
            // L02 is bowled, which ends the six legal balls of T01's over, 1 4 b lb W 6; the new
            // batter's six brings the total to 22.
            Balls("W6");
            // The new over needs another bowler; option 1 gives T03.
            Run($"pick {S}/bowlerDialog/newBowlerDropdown 1", $"click {S}/bowlerDialog/confirmButton");
            Balls("0");
            AssertSavedBalls(10);

            // T01 is charged 22 runs less the bye and the 3 leg byes, which is 18.
            Assert.Equal(("Kent CC -> Lions 22/1", "1.1 ov", "Extras 7 (Wd 1, Nb 2, B 1, Lb 3)", "This Over: 0"),
                (Text($"{S}/teamScoreText"), Text($"{S}/oversText"), Text($"{S}/extrasText"), Text($"{S}/thisOverText")));
            Assert.StartsWith("Over 0: 1 4 Wd Nb4 Nb b lb3 W 6 = 22 (1w)", Text($"{S}/overSummaryText"));
            Assert.Equal("Nb4", Text($"{S}/ballByBallContent/ballChipPrefab(Clone)[3]/Text"));
            string batter = $"{S}/battingContent/batsmanRowPrefab(Clone)[1]/", bowler = $"{S}/bowlingContent/bowlerRowPrefab(Clone)";
            // L02's 8 is the 4 plus the 4 off the bat on the no-ball.
            Assert.Equal(("L02", "b T01", "8"), (Text(batter + "nameText"), Text(batter + "dismissalText"), Text(batter + "rText")));
            Assert.Equal(("T01", "1.0", "18", "1"), (Text(bowler + "[0]/nameText"), Text(bowler + "[0]/oText"), Text(bowler + "[0]/rText"), Text(bowler + "[0]/wText")));
            Assert.Equal(("T03 *", "0.1"), (Text(bowler + "[1]/nameText"), Text(bowler + "[1]/oText")));
        }

        [Fact]
        public void UndoAndRedoStepThroughTheBallsOfThisMatchOnly()
        {
            CreateMatch();
            OnField(0, 1, 0);
            Balls("14");
            // Undo removes the four, leaving 1/0, and the saved file shrinks to one delivery; redo
            // restores both.
            Run($"click {S}/btnUndo");
            Assert.Equal("Kent CC -> Lions 1/0", Text($"{S}/teamScoreText"));
            AssertSavedBalls(1);
            Run($"click {S}/btnRedo");
            Assert.Equal("Kent CC -> Lions 5/0", Text($"{S}/teamScoreText"));
            AssertSavedBalls(2);

            Pause();
            Run("click Modals/ConfirmStop/btnCancel");
            CreateMatch();
            // The undo history belongs to the match: a fresh match starts with undo disabled.
            Assert.Contains($"{S}/btnUndo button (disabled)", Show());
        }

        [Fact]
        public void InningsEndSetsTheTargetAndTheChaseEndsTheMatchWithItsResult()
        {
            CreateMatch();
            OnField(0, 1, 0);
            // Six legal balls make 4, so the chase needs 5.
            Balls("400000");
            Assert.Equal("Innings complete.\\nTarget for chase: 5\\nStart next innings?", Text($"{S}/nextInningsPanel/nextInningsMessageText"));
            // The start and the last ball are undone and the ball is scored again, so the chase starts afresh.
            Run($"click {S}/nextInningsPanel/startNextInningsButton", $"click {S}/btnUndo", $"click {S}/btnUndo");
            Balls("0");
            Run($"click {S}/nextInningsPanel/startNextInningsButton");
            OnField(0, 1, 0);
            Assert.Equal(("Kent CC -> Tigers 0/0", "Chase: 5 to win | Need 5 off 6 balls | CRR 0.00 | RRR 5.00"),
                (Text($"{S}/teamScoreText"), Text($"{S}/chaseInfoText")));
            // A six off the first ball passes 5 with 10 wickets and 5 balls left.
            Balls("6");
            const string result = "Kent CC -> Tigers won by 10 wickets (with 5 balls remaining)";
            Assert.StartsWith(result, Text($"{S}/confirmMatchCompleteModal/bodyText"));
            Run($"click {S}/confirmMatchCompleteModal/confirmButton");
            Assert.Equal("RESULT: " + result, Text($"{S}/resultBannerText"));
            var saved = Saved(MatchId);
            Assert.Equal((SessionStatus.Completed, result), (saved.SessionStatus, saved.ResultText));

            Home();
            CreateMatch();
            // The plain "button" line shows that the set-on-field button is enabled again for the
            // new match.
            Assert.Contains($"{S}/setupOnFieldPanel/setOnFieldButton button\n", Show());
        }

        [Fact]
        public void ScorecardShowsTheCompletedAndTheLiveMatch()
        {
            PlayCompletedMatch();
            Home();
            // Opening the completed match from the recent list shows its scorecard with the second
            // innings selected.
            Run($"click {Row}/openButton");
            const string card = "Pages/PageScorecard";
            Assert.Equal("Oval · 2025-06-01 · 1 overs\\nKent CC -> Tigers won by 10 wickets (with 5 balls remaining)", Text($"{card}/detailText"));
            Assert.Equal(("T01", "6", "Kent CC -> Tigers 6/0 (0.1 ov)"), (Text($"{card}/battingTable/contentParent/rowPrefab(Clone)[0]/Cell0"),
                Text($"{card}/battingTable/contentParent/rowPrefab(Clone)[0]/Cell2"), Text($"{card}/inningsSummaryText")?.Split("\\n")[0]));
            // Innings option 0 shows the first innings, where L01 made the 4.
            Run($"pick {card}/inningsDropdown 0");
            Assert.Equal(("L01", "4"), (Text($"{card}/battingTable/contentParent/rowPrefab(Clone)[0]/Cell0"), Text($"{card}/battingTable/contentParent/rowPrefab(Clone)[0]/Cell2")));
            Run($"click {card}/closeButton");

            CreateMatch();
            OnField(0, 1, 0);
            Balls("2");
            Run($"click {S}/btnScorecard");
            // The scorecard opened from the scoring page shows the live match with T01 on 0.1
            // overs.
            Assert.Equal(("Oval · 2025-06-01 · 1 overs\\nIn progress", "T01", "0.1"), (Text($"{card}/detailText"),
                Text($"{card}/bowlingTable/contentParent/rowPrefab(Clone)/Cell0"), Text($"{card}/bowlingTable/contentParent/rowPrefab(Clone)/Cell1")));
            Run($"click {card}/closeButton");
            // Closing the scorecard returns to the live match with its score intact.
            Assert.Equal("Kent CC -> Lions 2/0", Text($"{S}/teamScoreText"));
        }

        [Fact]
        public void CompletionExportsTheScorecardAndTheButtonTheSummary()
        {
            PlayCompletedMatch();
            string reports = Path.Combine(DataPath, "reports"), id = MatchId;
            // The report escapes "->" as "-&gt;" in its HTML.
            const string result = "<b>Result:</b> Kent CC -&gt; Tigers won by 10 wickets (with 5 balls remaining)";
            Assert.Contains(result, File.ReadAllText(Path.Combine(reports, id + "_scorecard.html")));
            Assert.StartsWith("Match complete.", Text($"{S}/nextInningsPanel/nextInningsMessageText"));
            Run($"click {S}/nextInningsPanel/exportSummaryButton");
            Assert.Equal("Match summary exported ✅", Text($"{S}/statusText"));
            Assert.Contains(result, File.ReadAllText(Path.Combine(reports, id + "_summary.html")));
        }

        [Fact]
        public void LeavingForTheStartSceneAsksFirstWhileTheSectionHasUnsavedChanges()
        {
            const string Prompt = "AppRoot/MenuCanvas/Menu/leavePromptRoot/";
            void Leave(string choice = null)
            {
                // Settle lets pending saves finish before the scene is left.
                Settle();
                Run("click TopBar/HomeButton");
                if (choice != null) Run($"click {Prompt}{choice}");
                // Leaving goes to the Start scene, and the Cricket button loads the scoring scene
                // again before the test continues.
                RunUntil(() => SceneManager.GetActiveScene().name == "Start", 10f, "the start scene");
                Run("click StartScreen/CricketButton");
                RunUntil(() => SceneManager.GetActiveScene().name == "Cricket", 10f, "the Cricket scene");
                RunFrames(3);
            }
            CreateMatch();
            OnField(0, 1, 0);
            Balls("1");
            Run("click TopBar/HomeButton");
            // Scoring a ball leaves unsaved changes, so leaving first asks with this prompt.
            Assert.Equal(("Leave Cricket Scoring?", "Save & Leave"), (Text(Prompt + "leavePromptTitleText"), Text(Prompt + "saveAndLeaveButton/Text")));
            Run($"click {Prompt}cancelLeaveButton");
            RunFrames(3);
            Assert.Equal("Cricket", SceneManager.GetActiveScene().name);

            Leave("leaveWithoutSavingButton");
            // Leaving without saving writes no section save to PlayerPrefs.
            Assert.False(PlayerPrefs.HasKey("jalritor_cricket_section_save"));
            // Nothing has changed since coming back, so no prompt appears and no choice is
            // clicked.
            Leave();
            Run("click Pages/PageEmptyState/btnResumeLast");
            Balls("2");
            string id = MatchId;
            Leave("saveAndLeaveButton");
            // Save and leave stores the resumed match's id under the section key.
            Assert.Contains(id, PlayerPrefs.GetString("jalritor_cricket_section_save", ""));
        }

        [Fact]
        public void RecentMatchesPauseResumeOpenAndDelete()
        {
            CreateMatch();
            OnField(0, 1, 0);
            Balls("1");
            string id = MatchId;
            // The section save stores the match id in PlayerPrefs before any leaving.
            Run($"click {S}/SectionSave/SaveButton");
            Assert.Contains(id, PlayerPrefs.GetString("jalritor_cricket_section_save", ""));

            Pause();
            // After the pause the row shows PAUSED, and a prompt asks whether to resume.
            Assert.Equal(("PAUSED", "Resume previous session?"), (Text($"{Row}/statusText"), Text("Modals/ConfirmStop/titleText")));
            Assert.StartsWith("Paused · Oval · 2025-06-01 · LimitedOvers (1) · Saved ", Text($"{Row}/metaText"));
            // Confirming resumes the paused match at its saved score.
            Run("click Modals/ConfirmStop/btnConfirm");
            Assert.Equal("Kent CC -> Lions 1/0", Text($"{S}/teamScoreText"));

            Home();
            Assert.Equal("IN PROGRESS", Text($"{Row}/statusText"));
            // Opening the in-progress match and pressing resume restores it with a status text and
            // a toast.
            Run($"click {Row}/openButton", $"click {S}/SectionSave/ResumeButton");
            Assert.Equal(("Match resumed.", "Resumed Cricket Scoring"), (Text($"{S}/statusText"), Text("AppRoot/MenuCanvas/Menu/toastRoot/toastText")));

            Home();
            Run($"click {Row}/deleteButton", "click Modals/DeleteMatch/confirmButton");
            Assert.Equal("No saved matches yet. Click 'New Match' to get started.", Text("Pages/PageEmptyState/statusText"));
            // Deleting removes the match file as well as its row.
            Assert.False(File.Exists(Path.Combine(DataPath, "matches", id + ".json")));
        }
    }
}
