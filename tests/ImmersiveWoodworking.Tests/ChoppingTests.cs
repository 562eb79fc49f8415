using Xunit;

public class ChoppingTests
{
    static World WithChoppingBlock()
    {
        var w = new World();
        w.Run("setblock game:rock-granite 0 0 0", "give immersivewoodworking:choppingblock 1 {\"wood\":\"oak\"}", "select 0", "use 0 0 0 up 0.05");
        return w;
    }

    // J6: a log on the block, held right-click with an axe: two half-logs, the axe worn by one of its three points a log.
    [Fact]
    public void AxeChopsLogIntoTwoHalfLogs()
    {
        var w = WithChoppingBlock();
        var output = w.Run("give game:axe-felling-iron", "give game:log-placed-oak-ud", "select 1", "use 0 1 0 up 0.05", "select 0", "use 0 1 0 up 1.5", "inv");
        Assert.Equal(2, System.Text.RegularExpressions.Regex.Matches(output, "drop 1x immersivewoodworking:halflog").Count);
        Assert.Contains("durability 799/800", output);
    }
}
