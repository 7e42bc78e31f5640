/*
 * Checks strike rotation, over ends and batter replacement by replaying the innings with
 * InningsResimulator after each ball. The Ball helper records a delivery using the innings' live
 * striker, non-striker and bowler, then copies the replayed ones back. Each call therefore depends
 * on the state the previous call left. StrikeRotationRules is also checked on single deliveries.
 */
using JalriTor.Core.Model;
using JalriTor.Core.Rules;
using Xunit;

namespace JalriTor.Tests.Core
{
    public class ScoringRulesTests
    {
        private const string A = "ann", B = "bob", C = "cat", X = "xan", Y = "yul";

        private static Innings NewInnings()
        {
            var inn = new Innings("lions", "tigers");
            inn.SetOpeners(A, B);
            inn.SetBowler(X);
            return inn;
        }

        // Records a ball from the live state and settles the state by replay, as the scoring page does.
        private static InningsResimulator.Result Ball(Innings inn, int over, int ball, int bat,
            ExtrasType extras = ExtrasType.None, int extrasRuns = 0, WicketType wicket = WicketType.None,
            string outId = null, string replacement = null)
        {
            inn.AddDelivery(new Delivery(over, ball, inn.StrikerId, inn.NonStrikerId, inn.CurrentBowlerId,
                bat, extras, extrasRuns, wicket, outId, null, replacement));
            var r = InningsResimulator.Resimulate(inn);
            // Writing the replay back is what moves strike for the next Ball call. The final
            // asserts still expect the initial striker, non-striker and bowler to stay as first
            // set.
            inn.SetOpeners(r.strikerId, r.nonStrikerId);
            inn.SetBowler(r.bowlerId);
            return r;
        }

        [Fact]
        public void OverOfDeliveriesRotatesStrikeReplacesBatterAndAsksForBowler()
        {
            var inn = NewInnings();
            // Trace: Ann's single swaps Ann and Bob; Bob's two runs keep him on strike; the wide
            // with 1 extra crosses no runs and reuses ball index 2.
            Assert.Equal(B, Ball(inn, 0, 0, 1).strikerId);
            Assert.Equal(B, Ball(inn, 0, 1, 2).strikerId);
            Assert.Equal(B, Ball(inn, 0, 2, 0, ExtrasType.Wide, 1).strikerId);

            // Bob is bowled and Cat comes in on strike at his end, with Ann at the other.
            var r = Ball(inn, 0, 2, 0, wicket: WicketType.Bowled, outId: B, replacement: C);
            Assert.Equal((C, A), (r.strikerId, r.nonStrikerId));

            Ball(inn, 0, 3, 0);
            Ball(inn, 0, 4, 0);
            // After dots on balls 3 and 4, Cat's single on the sixth legal ball puts Ann on
            // strike. The over end then swaps ends again, so Cat faces, Xan is still set, and the
            // result asks for a new bowler.
            r = Ball(inn, 0, 5, 1);
            Assert.Equal((C, A, X, true), (r.strikerId, r.nonStrikerId, r.bowlerId, r.awaitingNewBowler));

            // Setting a bowler and replaying clears the request without any new ball.
            inn.SetBowler(Y);
            r = InningsResimulator.Resimulate(inn);
            Assert.Equal((Y, false), (r.bowlerId, r.awaitingNewBowler));

            // Cat stays on strike after a dot from Yul, who now bowls over 1.
            r = Ball(inn, 1, 0, 0);
            Assert.Equal((C, A, Y, false), (r.strikerId, r.nonStrikerId, r.bowlerId, r.awaitingNewBowler));
            Assert.Equal((A, B, X), (inn.InitialStrikerId, inn.InitialNonStrikerId, inn.InitialBowlerId));
        }

        /// <summary>
        /// Rows trace the runs crossed. 3 bat runs cross 3. A wide with 3 extras crosses 2, because
        /// the 1-run wide penalty is not run. A no-ball with 1 bat run and 1 extra crosses only the
        /// bat run. 1 bye crosses 1. An odd count swaps strike.
        /// </summary>
        [Theory]
        [InlineData(ExtrasType.None, 3, 0, 3)]
        [InlineData(ExtrasType.Wide, 0, 3, 2)]
        [InlineData(ExtrasType.NoBall, 1, 1, 1)]
        [InlineData(ExtrasType.Byes, 0, 1, 1)]
        public void OnlyRunsTheBattersRanDecideStrike(ExtrasType type, int bat, int extras, int crossed)
        {
            var d = new Delivery(0, 0, A, B, X, bat, type, extras);
            Assert.Equal(crossed, StrikeRotationRules.GetCompletedRunsForStrike(d));
            Assert.Equal(crossed % 2 == 1, StrikeRotationRules.ShouldSwapForRuns(d));
        }

        [Theory]
        [InlineData(ExtrasType.Wide)]
        [InlineData(ExtrasType.NoBall)]
        public void IllegalSixthBallDoesNotEndTheOver(ExtrasType type)
        {
            var inn = NewInnings();
            // Five legal dot balls leave the over one ball short, with Ann still on strike.
            for (int i = 0; i < 5; i++) Ball(inn, 0, i, 0);

            // A wide or no-ball at index 5 keeps the over open and Ann on strike. The legal ball
            // that reuses index 5 then ends the over, putting Bob on strike and asking for a
            // bowler.
            var r = Ball(inn, 0, 5, 0, type, 1);
            Assert.Equal((A, false), (r.strikerId, r.awaitingNewBowler));

            r = Ball(inn, 0, 5, 0);
            Assert.Equal((B, true), (r.strikerId, r.awaitingNewBowler));
        }

        [Fact]
        public void NonStrikerRunOutIsReplacedAtHisEnd()
        {
            var inn = NewInnings();
            // Bob is run out at the non-striker's end and Cat replaces him there, so Ann keeps
            // strike.
            var r = Ball(inn, 0, 0, 0, wicket: WicketType.RunOut, outId: B, replacement: C);
            Assert.Equal((A, C), (r.strikerId, r.nonStrikerId));
        }
    }
}
