/*
 * Tests that play host commands through Play and check the printed screen for the watch tooltip
 * and a spawned creature's inventory; each test builds its own Play in a using block so the
 * console and save folder are restored afterwards.
 */
using System.Text.RegularExpressions;
using Xunit;

public class WatchAndCreatureTests
{
    const string TimeTip = "Tooltip: The current time is: 07:30 on day 3.";

    [Fact]
    public void W1_HeldWatchShowsTheTimeOnlyWhileAMouseButtonIsDown()
    {
        using (var play = new Play())
        {
            Assert.DoesNotContain("Tooltip", play.Run("time 55500", "item ItemClassWatch", "wait 0.3"));
            Assert.Contains(TimeTip, play.Run("hold Mouse0"));
        }
    }

    [Fact]
    public void W1_WatchShowsTheTimeAtMostOnceEveryFiveSeconds()
    {
        using (var play = new Play())
        {
            play.Run("time 55500", "item ItemClassWatch");
            // Holding the right button, then holding the left for three seconds, must print the
            // tooltip exactly once.
            Assert.Single(Regex.Matches(play.Run("hold Mouse1", "wait 1", "release Mouse1", "hold Mouse0", "wait 3"), Regex.Escape(TimeTip)));
            Assert.Contains(TimeTip, play.Run("wait 1.5"));
        }
    }

    [Fact]
    public void E1_GenericCreatureHoldsOneBareHandAfterEitherInit()
    {
        using (var play = new Play())
        {
            Assert.Contains("Inventory: BareHand x1\n", play.Run("spawn EntityGenericSDX"));
            // The "prefab" argument takes the other init path, which must give the same single
            // bare hand.
            Assert.Contains("Inventory: BareHand x1\n", play.Run("spawn EntityGenericSDX prefab"));
        }
    }
}
