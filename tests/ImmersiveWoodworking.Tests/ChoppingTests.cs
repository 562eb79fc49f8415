using System.Linq;
using ImmersiveWoodworking;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Xunit;

public class ChoppingTests
{
    const string Axe = "game:axe-felling-iron", Slab = "immersivewoodworking:halflogslab-oak-barked-";

    static World WithChoppingBlock(string configJson = null)
    {
        var w = new World(configJson);
        w.Run("setblock game:rock-granite 0 0 0", "give immersivewoodworking:choppingblock 1 {\"wood\":\"oak\"}", "select 0", "use 0 0 0 up 0.05");
        return w;
    }

    static string Drops(World w) => string.Join(", ", w.Game.Server.World_.Drops.Select(d => $"{d.Stack.StackSize}x {d.Stack.Collectible.Code.Path}"));

    // The block keeps the stack's wood; a log goes on and comes back by ctrl, an axe sticks in by shift and comes
    // out by ctrl; broken, the block is a stack of its wood.
    [Fact]
    public void ChoppingBlockKeepsItsWoodAndTakesLogsAndAxes()
    {
        var w = WithChoppingBlock();
        var output = w.Run("give game:log-placed-oak-ud", "give " + Axe, "use 0 1 0 up 0.05", "show 0 1 0", "keys ctrl", "use 0 1 0 up 0.05",
            "select 1", "keys shift", "use 0 1 0 up 0.05", "show 0 1 0", "keys ctrl", "use 0 1 0 up 0.05", "inv");
        Assert.Contains("name: Oak Chopping Block", output);
        Assert.Contains("info: Oak log", output);
        Assert.Contains("stuckTool=", output);
        Assert.Contains("hotbar 0: 1x game:log-placed-oak-ud", output);
        Assert.Contains("hotbar 1*: 1x game:axe-felling-iron", output);
        var world = w.Game.Server.World_;
        w.Run("keys", "break 0 1 0");
        Assert.Equal("1x choppingblock", Drops(w));
        Assert.Equal("oak", world.Drops[0].Stack.Attributes.GetString("wood"));
        Assert.Equal("game", world.Drops[0].Stack.Attributes.GetString("woodDomain"));
    }

    // A legacy chopping block becomes the new block with its variant's wood.
    [Fact]
    public void LegacyChoppingBlockTurnsIntoTheNewBlockWithItsWood()
    {
        var output = new World().Run("setblock immersivewoodworking:choppingblock-birch 0 1 0", "tick 0.2", "show 0 1 0");
        Assert.Contains("block immersivewoodworking:choppingblock (BlockChoppingBlock)", output);
        Assert.Contains("name: Birch Chopping Block", output);
    }

    // A log on the block, held right-click with an axe: two half-logs, the axe worn by one of its three points a log.
    [Fact]
    public void AxeChopsLogIntoTwoHalfLogs()
    {
        var w = WithChoppingBlock();
        var output = w.Run("give game:axe-felling-iron", "give game:log-placed-oak-ud", "select 1", "use 0 1 0 up 0.05", "select 0", "use 0 1 0 up 1.5", "inv");
        Assert.Equal(2, System.Text.RegularExpressions.Regex.Matches(output, "drop 1x immersivewoodworking:halflog").Count);
        Assert.Contains("durability 799/800", output);
    }

    // What one chop gives, by workpiece, tool and config, in the piles the config sets.
    [Theory]
    [InlineData("{\"HalfLogChopStage\":false}", Axe, "game:log-placed-oak-ud", "2x firewood, 2x firewood, 2x firewood, 2x firewood")]
    [InlineData("{}", "game:maul-iron", "game:log-placed-oak-ud", "2x firewood, 2x firewood, 2x firewood, 2x firewood")]
    [InlineData("{\"FirewoodPerLog\":5,\"FirewoodDropCount\":3}", Axe, "immersivewoodworking:halflog 1 {\"wood\":\"oak\"}", "2x firewood")]
    [InlineData("{\"SticksPerFirewood\":3}", Axe, "game:firewood", "2x stick, 1x stick")]
    [InlineData("{\"AllowFirewoodToSticks\":false}", Axe, "game:firewood", "")]
    public void ChopResultFollowsWorkpieceToolAndConfig(string config, string tool, string workpiece, string drops)
    {
        var w = WithChoppingBlock(config);
        w.Run("give " + workpiece, "give " + tool, "use 0 1 0 up 0.05", "select 1", "use 0 1 0 up 1.5");
        Assert.Equal(drops, Drops(w));
    }

    // After a chop the next workpiece of the kind comes from the hotbar or backpack, the same wood first; none
    // with AutoRestock off.
    [Theory]
    [InlineData("{}", "game:log-placed-oak-ud", "info: Oak log")]
    [InlineData("{}", "game:firewood", "info: Pine log")]
    [InlineData("{\"AutoRestock\":false}", "game:log-placed-oak-ud", null)]
    public void RestockTakesTheSameWoodFirstThenTheSameKind(string config, string inBackpack, string content)
    {
        var w = WithChoppingBlock(config);
        var output = w.Run("give game:log-placed-oak-ud", "give game:log-placed-pine-ud", "use 0 1 0 up 0.05", "give " + Axe + " 9", "give " + inBackpack,
            "use 0 1 0 up 1.1", "show 0 1 0", "inv");
        Assert.Equal("1x halflog, 1x halflog", Drops(w));
        if (content == null) Assert.DoesNotContain("info:", output);
        else Assert.Contains(content, output);
        Assert.Equal(content != "info: Pine log", output.Contains("hotbar 1: 1x game:log-placed-pine-ud"));
    }

    // Nothing before ChopSeconds; the axe's wear for a workpiece is spread over its strikes (a share of the
    // progress, rounded down, the rest on the last) and the block info shows the progress.
    [Theory]
    [InlineData("game:log-placed-oak-ud", 799, 47, 797)]
    [InlineData("immersivewoodworking:halflog 1 {\"wood\":\"oak\"}", 798, 94, 797)]
    [InlineData("game:firewood", 800, 47, 798)]
    public void AxeWearIsSpreadOverTheStrikes(string workpiece, int afterFirst, int percent, int afterAll)
    {
        var w = WithChoppingBlock("{\"ChopSeconds\":1,\"AxeDurabilityPerLog\":9,\"ChopSpeedMultiplier\":0.28,\"FirewoodChopSpeedMultiplier\":1,\"ChopProgressJitter\":0,\"AutoRestock\":false}");
        var early = w.Run("give " + workpiece, "give " + Axe, "use 0 1 0 up 0.05", "select 1", "use 0 1 0 up 0.95", "show 0 1 0");
        Assert.DoesNotContain("Chopping:", early);
        Assert.Contains($"Chopping: {percent}%", w.Run("use 0 1 0 up 1", "show 0 1 0"));
        Assert.Contains($"durability {afterFirst}/800", w.Run("inv"));
        Assert.Contains($"durability {afterAll}/800", w.Run("use 0 1 0 up 5", "inv"));
    }

    // A second player's hold on a block someone is chopping on is refused; the first chop goes on.
    [Fact]
    public void SecondPlayersHoldOnABusyBlockIsRefused()
    {
        var w = WithChoppingBlock();
        var output = w.Run("give game:log-placed-oak-ud", "give " + Axe, "use 0 1 0 up 0.05", "select 1", "hold 0 1 0 up", "player second",
            "give " + Axe, "use 0 1 0 up 1", "inv", "player player", "release");
        Assert.Contains("error chopbusy: Someone else is chopping here", output);
        Assert.Equal("1x halflog, 1x halflog", Drops(w));
        Assert.Contains("hotbar 0*: 1x game:axe-felling-iron \"Iron axe\" durability 800/800", output);
    }

    // A workpiece another player takes and lays again mid-hold starts from no progress, and the axe wears for that alone.
    [Fact]
    public void WorkpieceLaidAgainMidHoldStartsFresh()
    {
        var w = WithChoppingBlock("{\"ChopSeconds\":1,\"AxeDurabilityPerLog\":9,\"ChopSpeedMultiplier\":0.28,\"ChopProgressJitter\":0,\"AutoRestock\":false}");
        w.Run("give game:log-placed-oak-ud", "give " + Axe, "use 0 1 0 up 0.05", "select 1", "hold 0 1 0 up", "tick 2.5", "player second",
            "keys ctrl", "use 0 1 0 up 0.05", "keys", "use 0 1 0 up 0.05", "player player", "tick 1.5");
        Assert.Equal("", Drops(w));
        Assert.Contains("durability 797/800", w.Run("release", "inv"));
    }

    // A half-log right-clicked on a block face places a slab of its wood and bark; broken it is the half-log again.
    [Fact]
    public void HalfLogPlacesASlabThatGivesTheHalfLogBack()
    {
        var w = new World();
        var output = w.Run("setblock game:rock-granite 0 0 0", "give immersivewoodworking:halflog 1 {\"wood\":\"oak\",\"debarked\":true}", "use 0 0 0 up 0.05", "show 0 1 0", "inv");
        Assert.Contains("block immersivewoodworking:halflogslab-oak-debarked-down-we-split", output);
        Assert.Contains("name: Debarked Oak Half-Log Slab", output);
        Assert.DoesNotContain("hotbar", output);
        w.Run("break 0 1 0");
        var stack = w.Game.Server.World_.Drops.Single().Stack;
        Assert.Equal("halflog", stack.Collectible.Code.Path);
        Assert.Equal("oak", stack.Attributes.GetString("wood"));
        Assert.True(stack.Attributes.GetBool("debarked"));
    }

    // The slab's rot comes from where the face was hit (its middle: the opposite face), its run lies across the
    // player's look, up/down when that is the rot's own axis.
    [Theory]
    [InlineData("up", "0.5,1,0.9", 90, "south-ud-split")]
    [InlineData("north", "0.1,0.5,0", 0, "west-ud-split")]
    [InlineData("east", "1,0.9,0.5", 0, "up-we-split")]
    public void SlabStateFollowsTheHitAndTheYaw(string face, string hit, int yaw, string state)
    {
        var w = new World();
        w.Run("setblock game:rock-granite 0 0 0", "give immersivewoodworking:halflog 1 {\"wood\":\"oak\"}", $"yaw {yaw}", $"use 0 0 0 {face} 0.05 {hit}");
        var world = w.Game.Server.World_;
        Assert.Equal(Slab + state, world.BlockIds.Values.Select(id => world.GetBlock(id)).OfType<BlockHalfLogSlab>().Single().Code.ToString());
    }

    // A half-log of a wood whose log does not burn does not burn either.
    [Fact]
    public void HalfLogOfAWoodThatDoesNotBurnHasNoCombustibleProperties()
    {
        var world = new World().Game.Server.World_;
        var item = world.GetItem(new AssetLocation("immersivewoodworking:halflog"));
        ItemStack Of(string wood) { var s = new ItemStack(item); s.Attributes.SetString("wood", wood); return s; }
        Assert.Null(item.GetCombustibleProperties(world, Of("petrified"), null));
        Assert.NotNull(item.GetCombustibleProperties(world, Of("oak"), null));
    }

    // The wrench flips the split face (right-click), turns the run (left-click) and steps the rot (shift; the run
    // leaves the new rot's axis).
    [Fact]
    public void WrenchFlipsTurnsAndStepsASlab()
    {
        var output = new World().Run("setblock " + Slab + "down-we-split 0 1 0", "give game:wrench-iron", "wrench 0 1 0 up right", "wrench 0 1 0 up left",
            "keys shift", "wrench 0 1 0 up right");
        Assert.Contains($"wrench: {Slab}down-we-bark", output);
        Assert.Contains($"wrench: {Slab}down-ns-bark", output);
        Assert.Contains($"wrench: {Slab}north-ud-bark", output);
    }

    // A schematic turned or mirrored gets the slab state that lies the same way, always a registered one.
    [Theory]
    [InlineData("north-we-split", "90", "east-ns-split")]
    [InlineData("north-ud-split", "180", "south-ud-split")]
    [InlineData("up-we-bark", "270", "up-ns-bark")]
    [InlineData("down-ns-split", "flipy", "up-ns-split")]
    [InlineData("east-ns-split", "flipx", "west-ns-split")]
    [InlineData("east-ns-split", "flipz", "east-ns-split")]
    public void SchematicCodesAreTheTurnedStates(string from, string op, string to)
    {
        var world = new World().Game.Server.World_;
        var block = world.GetBlock(new AssetLocation(Slab + from));
        var code = op switch
        {
            "flipy" => block.GetVerticallyFlippedBlockCode(),
            "flipx" => block.GetHorizontallyFlippedBlockCode(EnumAxis.X),
            "flipz" => block.GetHorizontallyFlippedBlockCode(EnumAxis.Z),
            _ => block.GetRotatedBlockCode(int.Parse(op)),
        };
        Assert.Equal(Slab + to, code.ToString());
        Assert.NotNull(world.GetBlock(code));
    }
}
