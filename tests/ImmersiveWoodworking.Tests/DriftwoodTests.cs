using System.Linq;
using System.Text.RegularExpressions;
using Vintagestory.API.MathTools;
using Xunit;

public class DriftwoodTests
{
    // Shift and an empty hand held on large driftwood for the break time: it breaks into two firewood and two sticks.
    [Fact]
    public void ShiftHoldBreaksPlacedDriftwood()
    {
        var w = new World();
        var output = w.Run("setblock game:flotsam-3 0 1 0", "keys shift", "use 0 1 0 up 1.2");
        Assert.Contains("drop 2x game:firewood", output);
        Assert.Contains("drop 2x game:stick", output);
        Assert.Equal("game:air", w.Game.Server.World_.GetBlock(new BlockPos(0, 1, 0)).Code.ToString());
    }

    // Held in hand, one piece breaks into the configured counts by its size (3 large, 4 small, else normal); let go early, nothing.
    [Theory]
    [InlineData("1", 1.2, 1, 3)]
    [InlineData("4", 1.2, 0, 2)]
    [InlineData("2", 0.5, 0, 0)]
    public void HeldDriftwoodBreaksBySize(string size, double seconds, int firewood, int sticks)
    {
        var w = new World("{ \"FlotsamSticksNormal\": 3 }");
        var output = w.Run($"give game:flotsam-{size} 2", $"useheld {seconds}");
        int Dropped(string code) => Regex.Matches(output, $"drop (\\d+)x game:{code} ").Sum(m => int.Parse(m.Groups[1].Value));
        Assert.Equal(firewood, Dropped("firewood"));
        Assert.Equal(sticks, Dropped("stick"));
        Assert.Equal(firewood + sticks > 0 ? 1 : 2, w.Game.PlayerOf(w.Game.Server).Hotbar[0].Itemstack.StackSize);
    }

    // Held on a block face without shift, driftwood is placed as a block; it breaks only into open air.
    [Fact]
    public void HeldDriftwoodOnABlockFaceIsPlaced()
    {
        var output = new World().Run("setblock game:rock-granite 0 0 0", "give game:flotsam-1 2", "use 0 0 0 up 1.2");
        Assert.Contains("placed game:flotsam-1 at 0, 1, 0", output);
        Assert.DoesNotContain("drop ", output);
    }
}
