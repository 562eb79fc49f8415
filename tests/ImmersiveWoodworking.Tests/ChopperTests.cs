using System.Text.RegularExpressions;
using Xunit;

public class ChopperTests
{
    // A chopper placed facing north (the player at yaw 180) on granite at 0 1 0, its power cell at 1 4 1, the centre input cells 0 2 0 and 0 3 0.
    static World Built(string config = null, string head = "immersivewoodworking:chopperhead-iron")
    {
        var w = new World(config);
        w.Run("setblock game:rock-granite 0 0 0", "give immersivewoodworking:chopper-frame-north", "yaw 180", "select 0", "use 0 0 0 up 0.05",
            "give immersivewoodworking:chopperdrive", "give immersivewoodworking:chopperarm", "give immersivewoodworking:choppingblock 1 {\"wood\":\"oak\"}", "give " + head,
            "use 0 1 0 up 0.05", "select 1", "use 0 1 0 up 0.05", "select 2", "use 0 1 0 up 0.05", "select 3", "use 0 1 0 up 0.05", "select 0");
        return w;
    }

    static int Count(string output, string pattern) => Regex.Matches(output, pattern).Count;

    // The frame fills its footprint with ghost cells; drive, arm, bed and head install by right-click; ctrl+click
    // takes the head out; breaking a ghost cell breaks the whole machine and drops the frame and every part.
    [Fact]
    public void FrameTakesItsPartsAndBreaksWhole()
    {
        var w = Built();
        var built = w.Run("show 1 1 0", "show 1 4 1", "show 0 1 0");
        Assert.Contains("block immersivewoodworking:chopper-ghost (BlockChopperGhost) at 1, 1, 0", built);
        Assert.Contains("block immersivewoodworking:chopper-ghostpower-north (BlockChopperGhostPower) at 1, 4, 1", built);
        Assert.Contains("name: Log Chopper\n", built);
        Assert.Contains("Head durability: 3200 / 3200", built);
        Assert.Contains("hotbar 0*: 1x immersivewoodworking:chopperhead-iron", w.Run("keys ctrl", "use 0 2 0 up 0.05", "keys", "inv"));
        var broken = w.Run("use 0 1 0 up 0.05", "break -1 3 0", "show 0 1 0", "show 1 4 1");
        foreach (var part in new[] { "chopper-frame-north", "chopperdrive", "chopperarm", "choppingblock", "chopperhead-iron" })
            Assert.Contains("drop 1x immersivewoodworking:" + part + " at 0.5 1.5 0.5", broken);
        Assert.Contains("block game:air (Block) at 0, 1, 0", broken);
        Assert.Contains("block game:air (Block) at 1, 4, 1", broken);
    }

    // A log given by hand lies still without power; with the power cell turning, the arm's strike splits it into
    // the shared 8 firewood in 4 drops behind the machine (south), and the head wears by a point.
    [Fact]
    public void PoweredChopperSplitsALogIntoFirewoodBehind()
    {
        var w = Built();
        Assert.DoesNotContain("drop", w.Run("give game:log-placed-oak-ud", "use 0 1 0 up 0.05", "tick 100"));
        var output = w.Run("power 1 4 1 1", "tick 90", "show 0 1 0");
        Assert.Equal(4, Count(output, @"drop 2x game:firewood at [\d.]+ 1.8 1.[12]"));
        Assert.Contains("Head durability: 3199 / 3200", output);
    }

    // The head needs the arm; a part, the bed or a head goes in once; the info lists what is missing, the head after the arm.
    [Fact]
    public void PartsInstallInOrderAndOnce()
    {
        var w = new World();
        var output = w.Run("setblock game:rock-granite 0 0 0", "give immersivewoodworking:chopper-frame-north", "yaw 180", "select 0", "use 0 0 0 up 0.05",
            "give immersivewoodworking:chopperhead-iron", "give immersivewoodworking:chopperdrive", "give immersivewoodworking:chopperdrive",
            "give immersivewoodworking:chopperarm", "use 0 1 0 up 0.05", "show 0 1 0", "select 1", "use 0 1 0 up 0.05", "select 2", "use 0 1 0 up 0.05",
            "select 3", "use 0 1 0 up 0.05", "show 0 1 0",
            "select 0", "use 0 1 0 up 0.05", "give immersivewoodworking:chopperhead-copper", "use 0 1 0 up 0.05", "inv");
        Assert.Contains("error chopper-need-arm: Install the arm first", output);
        Assert.Contains("Missing:\n      • Chopper Drive\n      • Chopper Arm\n      • Chopping Block\nhelp", output);
        Assert.Contains("error chopper-part-installed: This part is already installed", output);
        Assert.Contains("Missing:\n      • Chopping Block\n      • Chopper head\nhelp", output);
        Assert.Contains("error chopper-head-installed: A head is already installed", output);
        Assert.Contains("hotbar 0*: 1x immersivewoodworking:chopperhead-copper", output);
    }

    // Strikes come from the drive's angle: ChopperSpeed sets how many strikes split one log and how far the drive turns
    // for each; below the minimum torque nothing strikes.
    [Theory]
    [InlineData(0.5f, 1f, 90, "chopProgress=0.5, chopsCompleted=0")]
    [InlineData(0.5f, 1f, 185, "chopProgress=0, chopsCompleted=1")]
    [InlineData(1f, 0.04f, 400, "chopProgress=0, chopsCompleted=0")]
    public void StrikesFollowTheDrive(float chopperSpeed, float power, int seconds, string expected)
    {
        var w = Built($"{{ \"ChopperSpeed\": {chopperSpeed.ToString(System.Globalization.CultureInfo.InvariantCulture)} }}");
        var output = w.Run("give game:log-placed-oak-ud", "use 0 1 0 up 0.05", $"power 1 4 1 {power.ToString(System.Globalization.CultureInfo.InvariantCulture)}", $"tick {seconds}", "show 0 1 0");
        Assert.Contains(expected, output);
    }

    // What comes out: a log gives firewood, a half-log half of it, firewood gives sticks; the Chopper* values override
    // the shared ones.
    [Theory]
    [InlineData("{}", "immersivewoodworking:halflog 1 {\"wood\":\"oak\"}", "drop 2x game:firewood", 2)]
    [InlineData("{ \"FirewoodPerLog\": 6, \"ChopperFirewoodPerLog\": 5, \"ChopperFirewoodDropCount\": 1 }", "game:log-placed-oak-ud", "drop 5x game:firewood", 1)]
    [InlineData("{ \"ChopperSticksPerFirewood\": 5, \"ChopperSticksDropCount\": 1 }", "game:firewood", "drop 5x game:stick", 1)]
    public void OutputsByInput(string config, string input, string drop, int drops)
    {
        var w = Built(config);
        var output = w.Run("give " + input, "use 0 1 0 up 0.05", "power 1 4 1 1", "tick 90", "drops");
        Assert.Equal(drops, Count(output, drop + " at "));
        Assert.Equal(drops, Count(output, "drop [0-9]+x [^ ]+ at "));
    }

    // A hopper feeds only the two centre cells from the machine's front (north), one choppable piece at a time.
    [Theory]
    [InlineData("{}", 0, 3, 0, "north", "game:firewood", "pushed 1 of 2x")]
    [InlineData("{}", 0, 2, 0, "south", "game:log-placed-oak-ud", "pushed 0 of 2x")]
    [InlineData("{}", 0, 4, 0, "north", "game:log-placed-oak-ud", "pushed 0 of 2x")]
    [InlineData("{ \"AllowFirewoodToSticks\": false }", 0, 2, 0, "north", "game:firewood", "pushed 0 of 2x")]
    public void HopperFeedsTheCentreCellsFromTheFront(string config, int x, int y, int z, string face, string code, string expected)
    {
        var w = Built(config);
        Assert.Contains(expected, w.Run($"push {x} {y} {z} {face} {code} 2"));
    }

    // The head wears by the multiplier rounded (at least a point); a head at its last point is used up, leaving the
    // machine incomplete.
    [Theory]
    [InlineData("{ \"ChopperHeadWearMultiplier\": 0.2 }", "", "Head durability: 3199 / 3200")]
    [InlineData("{ \"ChopperHeadWearMultiplier\": 0 }", "", "Head durability: 3200 / 3200")]
    [InlineData("{}", " 1 {\"durability\":1}", "Missing:\n      • Chopper head")]
    public void HeadWears(string config, string headAttrs, string expected)
    {
        var w = Built(config, "immersivewoodworking:chopperhead-iron" + headAttrs);
        Assert.Contains(expected, w.Run("give game:log-placed-oak-ud", "use 0 1 0 up 0.05", "power 1 4 1 1", "tick 90", "show 0 1 0"));
    }

    // Ctrl+click gives an unstruck log back but throws away one already struck past the recover threshold; breaking the
    // machine drops an unstruck log.
    [Theory]
    [InlineData(0, true)]
    [InlineData(120, false)]
    public void LogBackOrThrownAway(int seconds, bool back)
    {
        var w = Built("{ \"ChopperSpeed\": 0.5 }");
        var output = w.Run("give game:log-placed-oak-ud", "use 0 1 0 up 0.05", "power 1 4 1 1", $"tick {seconds}", "power 1 4 1 0", "tick 1",
            "show 0 1 0", "keys ctrl", "use 0 1 0 up 0.05", "keys", "inv", "show 0 1 0");
        Assert.Equal(back, output.Contains("hotbar 0*: 1x game:log-placed-oak-ud"));
        Assert.Contains("inventory={qslots=1, slots={}}", output.Substring(output.LastIndexOf("> show")));
        Assert.Contains("drop 1x game:log-placed-oak-ud at 0.5 1.6 0.5", Built().Run("give game:log-placed-oak-ud", "use 0 1 0 up 0.05", "break 0 1 0"));
    }

    // The frame is placed only where its whole footprint is free; a frame set without placing (as from a saved world)
    // lays its missing ghost cells itself, leaving other blocks in its footprint alone.
    [Fact]
    public void FootprintIsCheckedAndHealed()
    {
        var w = new World();
        var output = w.Run("setblock game:rock-granite 0 0 0", "setblock game:rock-granite -1 3 0", "give immersivewoodworking:chopper-frame-north",
            "yaw 180", "select 0", "use 0 0 0 up 0.05", "setblock immersivewoodworking:chopper-frame-north 0 1 0", "tick 0.2", "show 1 4 1", "show -1 3 0");
        Assert.Contains("cannot place: notreplaceable", output);
        Assert.Contains("block immersivewoodworking:chopper-ghostpower-north (BlockChopperGhostPower) at 1, 4, 1", output);
        Assert.Contains("block game:rock-granite (Block) at -1, 3, 0", output);
    }
}
