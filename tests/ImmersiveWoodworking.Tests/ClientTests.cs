using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

public class ClientTests
{
    // The handbook composed on the client: a source note on a game plank, the mod's own section, the bark rows on a log page, the guide page.
    [Fact]
    public void HandbookShowsComposedTextsBarkRowsAndGuidePage()
    {
        var output = new World().Run("handbook game:plank-oak", "handbook immersivewoodworking:choppingblock", "handbook game:log-placed-birch-ud", "handbook craftinginfo-woodworking");
        Assert.Contains("Woodworking: Planks are sawn from logs on a pair of sawhorses or in a sawmill.", output);
        Assert.Contains("Chopping: Put a log, half-log or firewood on the chopping block and hold right-click with an axe.", output);
        Assert.Contains("Bark spud:\n  [Green Birch Bark] 80%\n  [Bark] 20%", output);
        Assert.Contains("A sawmill driven by mechanical power saws logs into planks or beams.", output);
    }

    // The server's config arrives after LevelFinalize; the handbook is composed again from it, bark rows and texts following its switches.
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

    // A collectible the server's config gives no note loses the one composed from the client's defaults; the others keep theirs.
    [Fact]
    public void HandbookDropsANoteTheSyncedConfigNoLongerGives()
    {
        var output = new World("{ \"AllowFirewoodToSticks\": false, \"FlotsamSticksLarge\": 0, \"FlotsamSticksNormal\": 0, \"FlotsamSticksSmall\": 0 }").Run("handbook game:stick", "handbook game:plank-oak");
        Assert.DoesNotContain("Woodworking: Sticks", output);
        Assert.Contains("Woodworking: Planks", output);
    }

    // The client draws at each time step: a sawing sawmill's moving parts and its log (gone after the cut), a tar pot in a pile
    // through its GenMesh, the half-log held in hand, and the player's body shape with the woodworking animations.
    [Fact]
    public void ClientDrawsMachinesPilesHeldItemAndBody()
    {
        var w = new World();
        w.Run("setblock game:rock-granite 0 0 0", "give immersivewoodworking:sawmill-frame-north", "select 0", "use 0 0 0 up 0.05");
        foreach (var p in new[] { "sawmillsash", "sawmillcrankshaft", "sawmilllevers", "sawmillcarriage", "sawmillblade-iron" }) w.Run($"give immersivewoodworking:{p}", "use 0 1 0 up 0.05");
        var output = w.Run("give game:log-placed-oak-ud", "use 0 1 0 up 0.05", "power -1 4 0 10", "tick 20", "show 0 1 0", "tick 105", "show 0 1 0",
            "pile 5 1 0 immersivewoodworking:tarpot-blue-red-sealed", "give immersivewoodworking:halflog 1 {\"wood\":\"oak\"}", "tick 0.05", "show 5 1 0");
        Assert.Contains("drawn: tesselated 1 mesh(es), 4 quad(s); rendered 16 mesh(es), 24 quad(s)", output);
        Assert.Contains("drawn: tesselated 1 mesh(es), 4 quad(s); rendered 15 mesh(es), 15 quad(s)", output);
        Assert.Contains("drawn: tesselated 1 mesh(es), 1 quad(s); rendered nothing", output);
        Assert.NotNull(w.Game.Client.Render_.Held);
        Assert.Equal(12, w.Game.Client.Render_.BodyShapes.Single().Value.Animations.Length);
    }

    // A right-click runs on the client first; its in-game errors (sneak to place, a refused part) show once (the server's side has none), and show prints the client's info and help.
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
