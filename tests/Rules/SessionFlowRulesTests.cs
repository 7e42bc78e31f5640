/*
 * Checks the static session-flow service, which records the sport and scene each match was opened
 * with, whether that match's recovery was consumed, and a one-shot request to open a match on the
 * next scene load.
 */
using JalriTor.Core.Services;
using Xunit;

namespace JalriTor.Tests.Rules
{
    public class SessionFlowRulesTests : EngineTest
    {
        /// <summary>
        /// Sport names are expected trimmed, joined and cased, so " road tennis " becomes
        /// "RoadTennis", and an unrecognised "hockey" becomes Cricket. A null or empty scene falls
        /// back to the sport. An untracked match such as m2 returns its fallbacks, with "netball"
        /// cased to "Netball".
        /// </summary>
        [Theory]
        [InlineData(" road tennis ", null, "RoadTennis", "RoadTennis")]
        [InlineData("FOOTBALL", "Pitch", "Football", "Pitch")]
        [InlineData("hockey", "", "Cricket", "Cricket")]
        public void TrackRecordsTheMatchRoute(string sport, string scene, string trackedSport, string trackedScene)
        {
            SessionFlowService.Track("m1", sport, scene);
            Assert.Equal((trackedSport, trackedScene), (SessionFlowService.GetSportForMatch("m1", "Netball"), SessionFlowService.GetSceneForMatch("m1", "Start")));
            Assert.Equal(("Netball", "Start"), (SessionFlowService.GetSportForMatch("m2", "netball"), SessionFlowService.GetSceneForMatch("m2", "Start")));
        }

        [Fact]
        public void RouteUpdatesKeepTheSportAndRecoveryStaysWithItsMatch()
        {
            SessionFlowService.Track("m1", "Netball", null);
            // Updating the route with another sport and no scene leaves m1's sport and scene
            // unchanged.
            SessionFlowService.UpdateRoute("curling", null);
            Assert.Equal(("Netball", "Netball"), (SessionFlowService.GetSportForMatch("m1", null), SessionFlowService.GetSceneForMatch("m1", null)));

            SessionFlowService.ConsumeRecovery("m1");
            SessionFlowService.Track("m1", "Netball", null);
            Assert.True(SessionFlowService.IsRecoveryConsumed("m1"));
            // Tracking m2 with no sport is expected to report Netball, the sport tracked before.
            // Its recovery starts out not consumed, because consumption stays with m1.
            SessionFlowService.Track("m2", null, null);
            Assert.Equal((false, "Netball"), (SessionFlowService.IsRecoveryConsumed("m2"), SessionFlowService.GetSportForMatch("m2", null)));

            // Requesting the open also marks m3 as tracked, and the request is handed out once:
            // the second consume returns false.
            SessionFlowService.RequestOpenMatchOnNextSceneLoad("m3");
            Assert.True(SessionFlowService.IsTrackingMatch("m3"));
            Assert.True(SessionFlowService.ConsumeOpenMatchOnNextSceneLoad(out string id));
            Assert.Equal("m3", id);
            Assert.False(SessionFlowService.ConsumeOpenMatchOnNextSceneLoad(out _));
        }
    }
}
