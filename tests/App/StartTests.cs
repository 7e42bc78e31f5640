/*
 * Runs the app from its splash and checks three printouts: one before the splash ends, the start
 * screen with its menu, and the empty-state page opened by the Cricket button.
 */
using Xunit;

namespace JalriTor.Tests.App
{
    public class StartTests
    {
        [Fact]
        public void SplashLeadsToTheStartSceneAndItsCricketEntryOpensTheEmptyStatePage()
        {
            using var app = new AppProcess();
            string output = app.Run(
                "show\n" +
                "wait 6.5\n" +
                "show\n" +
                "click StartScreen/CricketButton\n" +
                "wait 1.5\n" +
                "show\n");
            // Splits the output on lines holding only a dot, so shows[0] to shows[2] are the three
            // show printouts in order. The added leading newline lets such a line at the very
            // start match too.
            string[] shows = ("\n" + output).Split("\n.\n");

            Assert.DoesNotContain("StartScreen/CricketButton", shows[0]);
            Assert.Contains("StartScreen/CricketButton/Text text=\"Cricket\"", shows[1]);
            Assert.Contains("menuDropdown dropdown=[*0:\"Menu\", 1:\"Highlight Manager\", 2:\"Club Manager\", 3:\"Settings\", 4:\"Exit\"]", shows[1]);
            Assert.Contains("Pages/PageEmptyState/statusText text=\"No saved matches yet. Click 'New Match' to get started.\"", shows[2]);
            Assert.DoesNotContain("Exception", app.Errors);
        }
    }
}
