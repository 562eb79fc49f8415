using System.Linq;
using System.Text.RegularExpressions;
using ImmersiveWoodworking;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Xunit;

public class SawhorseTests
{
    // Two complete sawhorses placed from items at 0 1 0 (master) and 0 1 1; the player stands at the north end.
    static World Pair(string config = null)
    {
        var w = new World(config);
        w.Run("setblock game:rock-granite 0 0 0", "setblock game:rock-granite 0 0 1", "give immersivewoodworking:sawhorse 2", "use 0 0 0 up 0.05", "use 0 0 1 up 0.05");
        return w;
    }

    static BlockEntitySawhorse Sawhorse(World w, int x, int y, int z) => (BlockEntitySawhorse)w.Game.Server.World_.GetBlockEntity(new BlockPos(x, y, z));

    static TreeAttribute Tree(World w)
    {
        var tree = new TreeAttribute();
        Sawhorse(w, 0, 1, 0).ToTreeAttributes(tree);
        return tree;
    }

    static int[] Drops(string output, string code) => Regex.Matches(output, $@"drop (\d+)x {code} at").Select(m => int.Parse(m.Groups[1].Value)).ToArray();

    // A stick on a top face builds stage 1, a stick stage 2, rope completes it; it pairs with a neighbour placed
    // complete from an item, and breaking it refunds two sticks and a rope and leaves the neighbour single.
    [Fact]
    public void SticksAndRopeBuildASawhorseThatPairsAndRefundsItsMaterials()
    {
        var w = new World();
        w.Run("setblock game:rock-granite 0 0 0", "setblock game:rock-granite 0 0 1", "give game:stick 3", "give game:rope", "give immersivewoodworking:sawhorse", "use 0 0 0 up 0.05");
        Assert.Equal(SawhorseStage.Stage1, Sawhorse(w, 0, 1, 0).Stage);
        var output = w.Run("use 0 1 0 up 0.05", "select 1", "use 0 1 0 up 0.05", "select 2", "use 0 0 1 up 0.05", "inv");
        Assert.Contains("hotbar 0: 1x game:stick", output);
        Assert.Equal(SawhorseStage.Complete, Sawhorse(w, 0, 1, 1).Stage);
        Assert.True(Sawhorse(w, 0, 1, 0).IsMaster && Sawhorse(w, 0, 1, 1).InPair && !Sawhorse(w, 0, 1, 1).IsMaster);

        output = w.Run("break 0 1 0");
        Assert.Equal(new[] { 1, 1 }, Drops(output, "game:stick"));
        Assert.Equal(new[] { 1 }, Drops(output, "game:rope"));
        Assert.False(Sawhorse(w, 0, 1, 1).InPair);
    }

    // A bark spud held from a side strips the log: the debarked log and the wood's bark drop, the spud wears.
    // Without the bark chain no bark drops.
    [Theory]
    [InlineData(null, 1)]
    [InlineData("{\"EnableBarkChain\":false}", 0)]
    public void BarkSpudStripsALogIntoADebarkedLogAndBark(string config, int barkDrops)
    {
        var w = Pair(config);
        var output = w.Run("give game:log-placed-oak-ud", "give immersivewoodworking:barkspud-iron", "use 0 1 0 up 0.05", "select 1", "tp 2 1 1.5", "use 0 1 0 east 1.5", "inv");
        Assert.Contains("drop 1x game:debarkedlog-oak-ud at", output);
        Assert.Equal(barkDrops, Regex.Matches(output, @"drop 3x immersivewoodworking:bark-(tan-green|generic) at").Count);
        Assert.Contains("durability 479/480", output);
        Assert.False(Sawhorse(w, 0, 1, 0).HasLog);
    }

    // A pit saw held from an end rips a log into 24 planks, four piles a stage; one wear a stage; the next log is
    // restocked from the inventory.
    [Fact]
    public void PitSawRipsALogIntoPlanksByStagesAndRestocksTheNext()
    {
        var w = Pair();
        var output = w.Run("give game:log-placed-oak-ud 2", "give immersivewoodworking:pitsaw-iron", "use 0 1 0 up 0.05", "select 1", "use 0 1 0 north 5.5", "inv");
        var planks = Drops(output, "game:plank-oak");
        Assert.Equal((16, 24), (planks.Length, planks.Sum()));
        Assert.Contains("durability 796/800", output);
        Assert.DoesNotContain("x game:log-placed-oak-ud", output.Substring(output.IndexOf("> inv")));
        Assert.True(Sawhorse(w, 0, 1, 0).HasLog);
    }

    // Ctrl+right-click takes the log back while the work done is below LogRecoverThreshold, and throws it away past it.
    [Theory]
    [InlineData("1", true)]
    [InlineData("1.5", false)]
    public void CtrlTakesTheLogBackBelowTheThresholdAndDiscardsItPast(string sawSeconds, bool taken)
    {
        var w = Pair();
        w.Run("give game:log-placed-oak-ud", "give immersivewoodworking:pitsaw-iron", "use 0 1 0 up 0.05", "select 1", $"use 0 1 0 north {sawSeconds}", "keys ctrl");
        var output = w.Run("use 0 1 1 north 0.05", "inv");
        Assert.False(Sawhorse(w, 0, 1, 0).HasLog);
        Assert.Equal(taken, output.Contains("hotbar 0: 1x game:log-placed-oak-ud"));
        Assert.DoesNotContain("drop 1x game:log-placed-oak-ud", output);
    }

    // The build steps go stick then rope, anything else is refused; breaking refunds what the stage holds.
    [Theory]
    [InlineData("", 1, 0)]
    [InlineData("1", 1, 0)]
    [InlineData("0", 2, 0)]
    public void BuildStepsGoInOrderAndBreakingRefundsTheStage(string slots, int sticks, int ropes)
    {
        var w = new World();
        w.Run("setblock game:rock-granite 0 0 0", "give game:stick 4", "give game:rope", "use 0 0 0 up 0.05");
        foreach (var slot in slots) w.Run($"select {slot}", "use 0 1 0 up 0.05");
        var output = w.Run("break 0 1 0");
        Assert.Equal(sticks, Drops(output, "game:stick").Length);
        Assert.Equal(ropes, Drops(output, "game:rope").Length);
    }

    // A stick builds only on the open top face of a block, not sneaking, and not when sawhorses are crafted.
    [Theory]
    [InlineData(null, "keys shift", "use 0 0 0 up 0.05")]
    [InlineData(null, "", "use 0 0 0 north 0.05")]
    [InlineData(null, "setblock game:rock-granite 0 1 0", "use 0 0 0 up 0.05")]
    [InlineData("{\"CraftableSawhorse\":true}", "", "use 0 0 0 up 0.05")]
    public void AStickBuildsNothingOffAnOpenTopFaceOrWhenSawhorsesAreCrafted(string config, string setup, string use)
    {
        var w = new World(config);
        var output = w.Run("setblock game:rock-granite 0 0 0", "give game:stick", setup, use, "inv");
        var world = w.Game.Server.World_;
        Assert.DoesNotContain(world.BlockIds.Values, id => world.GetBlock(id) is BlockSawhorse);
        Assert.Contains("1x game:stick", output);
    }

    // Pairing: a trestle whose neighbours are taken stays single; breaking the master drops its log, and its partner
    // pairs anew with the free neighbour, the lower cell as master.
    [Fact]
    public void BrokenPairDropsItsLogAndTheLeftTrestlePairsAnew()
    {
        var w = new World();
        w.Run("setblock game:rock-granite 0 0 0", "setblock game:rock-granite 0 0 1", "setblock game:rock-granite 1 0 1", "give immersivewoodworking:sawhorse 3",
            "use 0 0 0 up 0.05", "use 0 0 1 up 0.05", "use 1 0 1 up 0.05");
        Assert.False(Sawhorse(w, 1, 1, 1).InPair);
        var output = w.Run("give game:log-placed-oak-ud", "use 0 1 1 up 0.05", "break 0 1 0", "tick 0.1");
        Assert.Contains("drop 1x game:log-placed-oak-ud at", output);
        Assert.True(Sawhorse(w, 0, 1, 1).IsMaster && Sawhorse(w, 1, 1, 1).InPair);
        Assert.Equal(EnumAxis.X, Sawhorse(w, 0, 1, 1).PairAxis);
    }

    // Which tool works the log from where: saws from an end (pit saw, or others as the config allows), bark tools from
    // a side (spud, axe with a hammer in the offhand, knife when allowed).
    [Theory]
    [InlineData(null, "immersivewoodworking:pitsaw-iron", null, "2 1 1.5", null)]
    [InlineData("{\"AllowVanillaSaw\":false}", "game:saw-iron", null, "0.5 1 -2.5", null)]
    [InlineData("{\"RemovePitSaw\":true,\"AllowVanillaSaw\":false}", "game:saw-iron", null, "0.5 1 -2.5", "sawProgress")]
    [InlineData(null, "immersivewoodworking:barkspud-iron", null, "0.5 1 -2.5", null)]
    [InlineData(null, "game:axe-felling-iron", "game:hammer-iron", "-1 1 1", "barkProgress")]
    [InlineData(null, "game:knife-generic-iron", null, "2 1 1.5", "barkProgress")]
    [InlineData("{\"AllowKnifeDebark\":false}", "game:knife-generic-iron", null, "2 1 1.5", null)]
    public void OnlyTheRightToolFromTheRightPlaceWorksTheLog(string config, string tool, string offhand, string at, string works)
    {
        var w = Pair(config);
        w.Run("give game:log-placed-oak-ud", $"give {tool}", "use 0 1 0 up 0.05", "select 1", "tp " + at, offhand == null ? "" : "offhand " + offhand, "use 0 1 0 up 0.5");
        var tree = Tree(w);
        foreach (var key in new[] { "sawProgress", "barkProgress" }) Assert.Equal(key == works, tree.GetFloat(key) > 0);
    }

    // The cut mode chosen as the saw's tool mode is kept on the stack; auto saws planks from a log and beams from a
    // debarked log.
    [Theory]
    [InlineData("game:debarkedlog-oak-ud", -1, "game:supportbeam-oak")]
    [InlineData("game:log-placed-oak-ud", 2, "game:supportbeam-oak")]
    [InlineData("game:debarkedlog-oak-ud", 1, "game:plank-oak")]
    public void TheSawsCutModeDecidesTheProduct(string log, int mode, string product)
    {
        var w = Pair();
        w.Run($"give {log}", "give immersivewoodworking:pitsaw-iron", "use 0 1 0 up 0.05", "select 1", mode < 0 ? "" : $"toolmode 0 1 0 {mode}");
        var output = w.Run("use 0 1 0 north 1.5", "inv");
        Assert.NotEmpty(Drops(output, product));
        Assert.Empty(Drops(output, product == "game:plank-oak" ? "game:supportbeam-oak" : "game:plank-oak"));
        if (mode >= 0) Assert.Contains($"sawmode={mode}", output);
    }

    // One sawyer per end: a second at a taken end is refused; from the other end both saw and each saw wears.
    [Fact]
    public void ASecondSawyerIsRefusedAtATakenEndAndEverySawyersSawWears()
    {
        var w = Pair();
        w.Run("give game:log-placed-oak-ud", "give immersivewoodworking:pitsaw-iron", "use 0 1 0 up 0.05", "select 1", "hold 0 1 0 north", "tick 1", "player second", "give immersivewoodworking:pitsaw-iron");
        Assert.Contains("error sawendbusy", w.Run("use 0 1 0 north 1"));
        Assert.Contains("durability 799/800", w.Run("tp 0.5 1 4", "use 0 1 0 south 1", "inv"));
        Assert.Contains("durability 798/800", w.Run("player player", "release", "inv"));
    }
}
