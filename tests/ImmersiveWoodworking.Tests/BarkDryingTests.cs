using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;
using Xunit;

public class BarkDryingTests
{
    const string TenHours = "{ \"BarkDryHours\": 10 }";
    static readonly BlockPos At = new(0, 1, 0);

    // Green bark in a pile dries over game time, twice as fast beside a lit firepit, and turns into dry bark.
    [Fact]
    public void GreenBarkDriesTwiceAsFastBesideAFire()
    {
        var w = new World(TenHours);
        var output = w.Run("pile 0 1 0 immersivewoodworking:bark-birch-green 8", "pile 5 1 0 immersivewoodworking:bark-birch-green 8",
            "setblock game:firepit-lit 6 1 0", "tick 48", "show 0 1 0", "show 5 1 0");
        Assert.Contains("info: Green Birch Bark: 6% dry (drying x1)", output);
        Assert.Contains("info: Green Birch Bark: 12% dry (drying x2)", output);
        output = w.Run("tick 240", "show 0 1 0", "show 5 1 0");
        Assert.Contains("info: Green Birch Bark: 56% dry (drying x1)", output);
        Assert.Contains("info: 8x Dry Birch Bark", output);
    }

    // The pile is sent to clients only when the dried share passes a 5 % step: the client reads 6 % while the server is at 8 %.
    [Fact]
    public void PileResyncsEveryFivePercentDried()
    {
        var w = new World(TenHours);
        w.Run("pile 0 1 0 immersivewoodworking:bark-birch-green 8", "tick 58");
        var server = w.Game.Server.World_;
        Assert.Contains("8% dry", server.GetBlock(At).GetPlacedBlockInfo(server, At, null));
        Assert.Contains("6% dry", w.Run("show 0 1 0"));
        Assert.Contains("10% dry", w.Run("tick 10", "show 0 1 0"));
    }

    // The rate blends from 1 toward 2 by the heat around the pile (full beside a fire, about half two blocks off); after a long
    // gap since the last update only 12 hours of it earn the heat.
    [Theory]
    [InlineData(3, 0, 1.5)]
    [InlineData(1, 48, 1.25)]
    public void HeatBlendsTowardTwiceTheRate(int fireX, double gapHours, double rate)
    {
        var w = new World();
        w.Run("pile 0 1 0 immersivewoodworking:bark-birch-green", $"setblock game:firepit-lit {fireX} 1 0", "tick 10");
        var server = w.Game.Server.World_;
        var state = (ITreeAttribute)((BlockEntityGroundStorage)server.GetBlockEntity(At)).Inventory[0].Itemstack.Attributes["transitionstate"];
        float Done() => ((FloatArrayAttribute)state["transitionedHours"]).value[0];
        double from = server.TotalHours - gapHours, done = Done();
        state.SetDouble("lastUpdatedTotalHours", from);
        w.Run("tick 10");
        Assert.Equal(rate, (Done() - done) / (server.TotalHours - from), 2);
    }
}
