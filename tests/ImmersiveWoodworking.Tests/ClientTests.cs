using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using ImmersiveWoodworking;
using Vintagestory.API.MathTools;
using Xunit;

public class ClientTests
{
    // J23: the handbook composed on the client: a source note on a game plank, the mod's own section, the bark rows on a log page, the guide page.
    [Fact]
    public void HandbookShowsComposedTextsBarkRowsAndGuidePage()
    {
        var output = new World().Run("handbook game:plank-oak", "handbook immersivewoodworking:choppingblock", "handbook game:log-placed-birch-ud", "handbook craftinginfo-woodworking");
        Assert.Contains("Woodworking: Planks are sawn from logs on a pair of sawhorses or in a sawmill.", output);
        Assert.Contains("Chopping: Put a log, half-log or firewood on the chopping block and hold right-click with an axe.", output);
        Assert.Contains("Bark spud:\n  [Green Birch Bark] 80%\n  [Bark] 20%", output);
        Assert.Contains("A sawmill driven by mechanical power saws logs into planks or beams.", output);
    }

    // J23: the server's config arrives after LevelFinalize; the handbook is composed again from it, bark rows and texts following its switches.
    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void HandbookFollowsTheSyncedConfig(bool on)
    {
        var w = new World($"{{ \"EnableBarkChain\": {on.ToString().ToLower()}, \"AllowFirewoodToSticks\": {on.ToString().ToLower()} }}");
        var output = w.Run("handbook game:log-placed-oak-ud", "handbook immersivewoodworking:choppingblock", "handbook craftinginfo-woodworking");
        Assert.Equal(on, output.Contains("Bark when debarked"));
        Assert.Equal(on, output.Contains("Firewood splits further into sticks."));
        Assert.Equal(on, output.Contains("Debarking yields bark"));
    }

    // J23: a collectible the server's config gives no note loses the one composed from the client's defaults; the others keep theirs.
    [Fact]
    public void HandbookDropsANoteTheSyncedConfigNoLongerGives()
    {
        var output = new World("{ \"AllowFirewoodToSticks\": false, \"FlotsamSticksLarge\": 0, \"FlotsamSticksNormal\": 0, \"FlotsamSticksSmall\": 0 }").Run("handbook game:stick", "handbook game:plank-oak");
        Assert.DoesNotContain("Woodworking: Sticks", output);
        Assert.Contains("Woodworking: Planks", output);
    }

    // J24: the client's sawmill and chopper initialize and register their renderers (the server's do not); a config sync drops their matrix caches.
    [Fact]
    public void ClientMachinesRegisterRenderersAndDropCachesOnConfigSync()
    {
        var w = new World();
        var output = w.Run("setblock immersivewoodworking:sawmill-frame-north 0 1 0", "setblock immersivewoodworking:chopper-frame-north 10 1 0");
        Assert.DoesNotContain("error", output);
        Assert.Equal(new[] { "ChopperRenderer", "SawmillRenderer" }, w.Game.Client.Renderers.Select(r => r.GetType().Name).Distinct().OrderBy(n => n));
        Assert.Empty(w.Game.Server.Renderers);
        var sawmill = (BlockEntitySawmill)w.Game.Client.World_.GetBlockEntity(new BlockPos(0, 1, 0));
        var chopper = (BlockEntityChopper)w.Game.Client.World_.GetBlockEntity(new BlockPos(10, 1, 0));
        static object Cache(object be) => be.GetType().GetField("matsCachePivots", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(be);
        sawmill.GetPartMatrices(0); chopper.GetPartMatrices(0);
        Assert.NotNull(Cache(sawmill)); Assert.NotNull(Cache(chopper));
        w.Run("player second");
        Assert.Null(Cache(sawmill)); Assert.Null(Cache(chopper));
    }

    // J25: a right-click runs on the client first; its in-game errors (sneak to place, a refused part) show once (the server's side has none), and show prints the client's info and help.
    [Fact]
    public void ClientShowsItsErrorOnceAndTheBlockHelp()
    {
        var w = new World();
        var output = w.Run("setblock game:rock-granite 0 0 0", "give game:log-placed-oak-ud", "give immersivewoodworking:perforatedpot-blue-raw", "select 1", "use 0 0 0 up 0.05",
            "setblock immersivewoodworking:choppingblock 5 1 0", "select 0", "use 5 1 0 up 0.05", "show 5 1 0",
            "setblock immersivewoodworking:sawmill-frame-north 10 1 0", "give immersivewoodworking:sawmillblade-iron", "select 0", "use 10 1 0 up 0.05");
        Assert.Single(Regex.Matches(output, "error onlywhensneaking: Sneak to place this."));
        Assert.Contains("[client] error onlywhensneaking", output);
        Assert.Contains("info: Oak log\nhelp: Chop\nhelp: Take back [ctrl]", output);
        Assert.Single(Regex.Matches(output, "error sawmill-need-sash: Install the sash first"));
    }
}
