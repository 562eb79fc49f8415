using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

public class SawmillTests
{
    const string Mod = "immersivewoodworking:";
    static readonly string[] Parts = { "sawmillsash", "sawmillcrankshaft", "sawmilllevers", "sawmillcarriage", "sawmillflywheel", "sawmillblade-iron" };

    // A frame placed on granite at 0 1 0 by a player looking north (so it faces south), and these parts installed in turn.
    static World Sawmill(string config = null, params string[] parts)
    {
        var w = new World(config);
        w.Run("setblock game:rock-granite 0 0 0", $"give {Mod}sawmill-frame-north", "select 0", "use 0 0 0 up 0.05");
        foreach (var p in parts) w.Run($"give {Mod}{p}", "select 0", "use 0 1 0 up 0.05");
        return w;
    }

    // Parts go in through any cell, ctrl+click takes the blade back, breaking a cell breaks all with frame and parts.
    [Fact]
    public void BuildTakeBladeAndBreak()
    {
        var w = Sawmill();
        foreach (var p in Parts) w.Run($"give {Mod}{p}", "select 0", "use 1 2 0 up 0.05");
        Assert.Contains("name: Sawmill\n", w.Run("show 0 1 0"));
        var output = w.Run("keys ctrl", "use 0 1 0 up 0.05", "keys", "inv", "break -1 3 0");
        Assert.Contains($"hotbar 0*: 1x {Mod}sawmillblade-iron", output);
        Assert.Equal(new[] { "sawmill-frame-north", "sawmillsash", "sawmillcrankshaft", "sawmilllevers", "sawmillcarriage", "sawmillflywheel" },
            Regex.Matches(output, @"drop 1x immersivewoodworking:(\S+) at").Select(m => m.Groups[1].Value));
        Assert.Single(w.Game.Server.World_.BlockIds);
    }

    // A log by hand waits without power, then is sawn into planks dropped behind the machine; the blade wears.
    [Fact]
    public void PoweredSawmillSawsLogIntoPlanks()
    {
        var w = Sawmill(null, Parts);
        var output = w.Run("give game:log-placed-oak-ud", "select 0", "use 0 1 0 up 0.05", "tick 5", "show 0 1 0");
        Assert.Contains("No power", output);
        Assert.Contains("sawmillProgress=0,", output);
        output = w.Run("power -1 4 0 10", "tick 125", "show 0 1 0");
        var drops = Regex.Matches(output, @"drop (\d+)x game:plank-oak at \S+ \S+ (\S+)");
        Assert.Equal(new[] { 6, 6, 6, 6 }, drops.Select(m => int.Parse(m.Groups[1].Value)));
        Assert.All(drops, m => Assert.True(double.Parse(m.Groups[2].Value) < -1));
        Assert.Contains("Blade durability: 3199 / 3200", output);
    }

    // Mandatory parts in any order; blades need the sash, the flywheel the crankshaft; nothing twice. A refused part stays in hand.
    [Theory]
    [InlineData("sawmill-need-sash", "sawmillblade-iron")]
    [InlineData("sawmill-need-crankshaft", "sawmillflywheel")]
    [InlineData("sawmill-part-installed", "sawmilllevers", "sawmilllevers")]
    [InlineData("sawmill-flywheel-installed", "sawmillcrankshaft", "sawmillflywheel", "sawmillflywheel")]
    [InlineData("sawmill-blades-installed", "sawmillsash", "sawmillblade-iron", "sawmillblade-iron")]
    public void InstallOrder(string error, params string[] parts)
    {
        var w = Sawmill(null, parts[..^1]);
        var output = w.Run($"give {Mod}{parts[^1]}", "select 0", "use 0 1 0 up 0.05", "inv");
        Assert.Contains("error " + error, output);
        Assert.Contains($"hotbar 0*: 1x {Mod}{parts[^1]}", output);
    }

    // The frame faces the player; its 18 ghost cells turn with it and the power cell is the one that takes power.
    [Fact]
    public void FootprintAndPowerCellTurnWithTheFrame()
    {
        var w = new World();
        var output = w.Run("setblock game:rock-granite 0 0 0", $"give {Mod}sawmill-frame-north", "select 0", "yaw 90", "use 0 0 0 up 0.05", "show 0 4 1");
        Assert.Contains($"placed {Mod}sawmill-frame-east at 0, 1, 0", output);
        Assert.Contains($"block {Mod}sawmill-ghostpower-east", output);
        Assert.Equal(18, w.Game.Server.World_.BlockIds.Values.Count(id => w.Game.Server.World_.GetBlock(id).Code.Path.StartsWith("sawmill-ghost")));
        foreach (var p in Parts) w.Run($"give {Mod}{p}", "select 0", "use 0 1 0 up 0.05");
        Assert.Contains("Speed: 0.50", w.Run("power 0 4 1 0.5", "tick 0.1", "show 0 1 0"));
    }

    // Every footprint cell must be free: a block in the way refuses the frame.
    [Fact]
    public void BlockedFootprintRefusesFrame()
    {
        var w = new World();
        var output = w.Run("setblock game:rock-granite 0 0 0", "setblock game:rock-granite 1 4 0", $"give {Mod}sawmill-frame-north", "select 0", "use 0 0 0 up 0.05", "show 0 1 0");
        Assert.Contains("cannot place: notreplaceable", output);
        Assert.Contains("block game:air", output);
    }

    // The cut mode (shift+click, empty hand: auto, planks, beams) picks the product; auto saws log sections into planks.
    [Theory]
    [InlineData("game:logsection-placed-oak-ne-ud", 0, "6x game:plank-oak")]
    [InlineData("game:log-placed-oak-ud", 2, "3x game:supportbeam-oak")]
    public void ProductByCutMode(string log, int clicks, string drop)
    {
        var w = Sawmill(null, Parts);
        w.Run("select 9", "keys shift");
        for (int i = 0; i < clicks; i++) w.Run("use 0 1 0 up 0.05");
        var output = w.Run("keys", $"give {log}", "select 0", "use 0 1 0 up 0.05", "power -1 4 0 10", "tick 125");
        Assert.Contains("drop " + drop + " at", output);
    }

    // A hopper feeds a complete sawmill from above only.
    [Theory]
    [InlineData("up", true, 1)]
    [InlineData("north", true, 0)]
    [InlineData("up", false, 0)]
    public void HopperFeedsFromAbove(string face, bool complete, int moved)
    {
        var w = complete ? Sawmill(null, Parts) : Sawmill();
        Assert.Contains($"pushed {moved} of 2x", w.Run($"push 1 4 0 {face} game:log-placed-oak-ud 2"));
    }

    // A pass wears the blade by the wear multiplier rounded, at least one; none at zero; a blade worn out is gone.
    [Theory]
    [InlineData("{\"SawmillBladeWearMultiplier\": 0.4}", 10, "Blade durability: 9 / 3200")]
    [InlineData("{\"SawmillBladeWearMultiplier\": 0}", 10, "Blade durability: 10 / 3200")]
    [InlineData(null, 1, "• Blades")]
    public void BladeWear(string config, int durability, string info)
    {
        var w = Sawmill(config, Parts[..^1]);
        w.Run($"give {Mod}sawmillblade-iron 1 {{\"durability\":{durability}}}", "select 0", "use 0 1 0 up 0.05");
        var output = w.Run("give game:log-placed-oak-ud", "select 0", "use 0 1 0 up 0.05", "power -1 4 0 10", "tick 125", "show 0 1 0");
        Assert.Contains("drop 6x game:plank-oak", output);
        Assert.Contains(info, output);
    }
}
